/*
 * The message output of the InteractiveIO view: a TextWriter whose text a text box shows. Plain
 * writes are appended as they are; instrument data goes through WriteData, which shows it as text
 * or, in Hex format, as one two-digit hex value per byte.
 */
using System.ComponentModel;
using System.IO;
using System.Text;

namespace Agilent.TMFramework.InstrumentIO
{
	public class TextBoxWriter : TextWriter, INotifyPropertyChanged
	{
		private static readonly Encoding sByteEncoding = Encoding.GetEncoding(28591);
		private readonly StringBuilder mText = new StringBuilder();

		public event PropertyChangedEventHandler PropertyChanged;

		public override Encoding Encoding
		{
			get { return Encoding.Unicode; }
		}

		private TextBoxWriterDisplayFormat mDisplayFormat = TextBoxWriterDisplayFormat.String;
		public TextBoxWriterDisplayFormat DisplayFormat
		{
			get { return mDisplayFormat; }
			set
			{
				if (mDisplayFormat != value)
				{
					mDisplayFormat = value;
					OnPropertyChanged("DisplayFormat");
				}
			}
		}

		/// <summary>
		/// Everything written so far.
		/// </summary>
		public string Text
		{
			get { return mText.ToString(); }
		}

		public override void Write(char value)
		{
			mText.Append(value);
			OnPropertyChanged("Text");
		}

		public override void Write(char[] buffer, int index, int count)
		{
			mText.Append(buffer, index, count);
			OnPropertyChanged("Text");
		}

		public override void Write(string value)
		{
			mText.Append(value);
			OnPropertyChanged("Text");
		}

		/// <summary>
		/// Writes one line of instrument data after the prefix, in the current display format. As
		/// text, a trailing line ending is dropped so the line ends once.
		/// </summary>
		public void WriteData(string prefix, string data)
		{
			if (mDisplayFormat == TextBoxWriterDisplayFormat.Hex)
			{
				StringBuilder hex = new StringBuilder();
				foreach (byte b in sByteEncoding.GetBytes(data))
				{
					if (hex.Length > 0)
					{
						hex.Append(' ');
					}
					hex.Append(b.ToString("X2"));
				}
				WriteLine(prefix + hex);
			}
			else
			{
				WriteLine(prefix + data.TrimEnd('\r', '\n'));
			}
		}

		/// <summary>
		/// Empties the output.
		/// </summary>
		public void Clear()
		{
			mText.Length = 0;
			OnPropertyChanged("Text");
		}

		private void OnPropertyChanged(string propertyName)
		{
			PropertyChangedEventHandler handler = PropertyChanged;
			if (handler != null)
			{
				handler(this, new PropertyChangedEventArgs(propertyName));
			}
		}
	}
}
