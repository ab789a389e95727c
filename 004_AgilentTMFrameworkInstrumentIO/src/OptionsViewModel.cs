/*
 * Holds the I/O timeout and the line-ending choice. Eols maps each real sequence to its escaped
 * display text. EolSequence and SelectedEol are two views of the same choice, and each setter
 * updates the other's backing field.
 */
using System.Collections.Generic;

namespace Agilent.TMFramework.InstrumentIO
{
	public class OptionsViewModel : ViewModel
	{
		private readonly Dictionary<string, string> mEols = new Dictionary<string, string>();
		public OptionsViewModel()
		{
			mEols.Add("\n", "\\n");
			mEols.Add("\r", "\\r");
			mEols.Add("\r\n", "\\r\\n");
			mEols.Add("\n\r", "\\n\\r");
		}

		private int mTimeout;
		public int Timeout
		{
			get { return mTimeout; }
			set
			{
				if (mTimeout != value)
				{
					mTimeout = value;
					OnPropertyChanged("Timeout");
				}
			}
		}

		private string mEolSequence;
		public string EolSequence
		{
			get { return mEolSequence; }
			set
			{
				if (mEolSequence != value)
				{
					mEolSequence = value;
					// Setting carriage return plus line feed selects that table pair. A sequence
					// not in the table leaves SelectedEol on its previous pair.
					if (mEols.ContainsKey(mEolSequence))
					{
						mSelectedEol = new KeyValuePair<string, string>(mEolSequence, mEols[mEolSequence]);
					}
					OnPropertyChanged("EolSequence");
				}
			}
		}
		private KeyValuePair<string, string> mSelectedEol;
		public KeyValuePair<string, string> SelectedEol
		{
			get { return mSelectedEol; }
			set
			{
				mSelectedEol = value;
				// Writes the field directly, so no EolSequence notification is raised here.
				mEolSequence = mSelectedEol.Key;
				OnPropertyChanged("SelectedEol");
			}
		}

		public Dictionary<string, string> Eols
		{
			get
			{
				return mEols;
			}
		}
	}
}
