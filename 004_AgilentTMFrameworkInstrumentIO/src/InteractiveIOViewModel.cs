/*
 * The interactive I/O view model. Connect opens the address as a message-based VISA session
 * through the VISA resource manager; the commands write what the user typed (with the line ending
 * of the options appended), read the reply or both, ask for the next system error, clear the
 * device or read its status byte. Everything sent and received goes to MessageWriter; an I/O
 * failure is written there as " ! message". The options' timeout and line ending are applied to
 * the session whenever it opens or the options change.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Ivi.Visa;
using Keysight.Visa;

namespace Agilent.TMFramework.InstrumentIO
{
	public class InteractiveIOViewModel : ViewModel
	{
		private const int DefaultTimeout = 2000;
		private const string SystemErrorQuery = "SYST:ERR?";
		/// <summary>VI_ERROR_NSUP_OPER: the resource does not take messages.</summary>
		private const int NotMessageBasedError = unchecked((int)0xBFFF0067);

		private readonly TextBoxWriter mMessageWriter = new TextBoxWriter();
		private readonly OptionsViewModel mOptions = new OptionsViewModel();
		private readonly ObservableCollection<CommandViewModel> mCommandHistory = new ObservableCollection<CommandViewModel>();

		private ResourceManager mResourceManager;
		private IMessageBasedSession mSession;
		private string mAddress;
		private string mCommandText = "*IDN?";

		private ICommand mWriteCommand;
		private ICommand mReadCommand;
		private ICommand mQueryCommand;
		private ICommand mSystemErrorCommand;
		private ICommand mDeviceClearCommand;
		private ICommand mReadStatusByteCommand;
		private ICommand mClearHistoryCommand;
		private ICommand mOptionsCommand;

		public InteractiveIOViewModel()
		{
			mOptions.Timeout = DefaultTimeout;
			mOptions.EolSequence = "\n";
			mOptions.PropertyChanged += OnOptionsChanged;
		}

		/// <summary>
		/// The connected address, or the not-connected text.
		/// </summary>
		public string Status
		{
			get { return IsConnected() ? mAddress : SR.GetString(SR.NotConnected); }
		}

		public TextBoxWriter MessageWriter
		{
			get { return mMessageWriter; }
		}

		public OptionsViewModel Options
		{
			get { return mOptions; }
		}

		/// <summary>
		/// Commands sent so far, newest first.
		/// </summary>
		public ObservableCollection<CommandViewModel> CommandHistory
		{
			get { return mCommandHistory; }
		}

		public string CommandText
		{
			get { return mCommandText; }
			set
			{
				if (mCommandText != value)
				{
					mCommandText = value;
					OnPropertyChanged("CommandText");
				}
			}
		}

		public TextBoxWriterDisplayFormat DisplayFormat
		{
			get { return mMessageWriter.DisplayFormat; }
			set
			{
				if (mMessageWriter.DisplayFormat != value)
				{
					mMessageWriter.DisplayFormat = value;
					OnPropertyChanged("DisplayFormat");
				}
			}
		}

		public Array DisplayFormats
		{
			get { return Enum.GetValues(typeof(TextBoxWriterDisplayFormat)); }
		}

		public ICommand WriteCommand
		{
			get
			{
				if (mWriteCommand == null)
				{
					mWriteCommand = new RelayCommand(() => RunIo(() => Write(CommandText)), IsConnected);
				}
				return mWriteCommand;
			}
		}

		public ICommand ReadCommand
		{
			get
			{
				if (mReadCommand == null)
				{
					mReadCommand = new RelayCommand(() => RunIo(Read), IsConnected);
				}
				return mReadCommand;
			}
		}

		public ICommand QueryCommand
		{
			get
			{
				if (mQueryCommand == null)
				{
					mQueryCommand = new RelayCommand(() => RunIo(() => { Write(CommandText); Read(); }), IsConnected);
				}
				return mQueryCommand;
			}
		}

		public ICommand SystemErrorCommand
		{
			get
			{
				if (mSystemErrorCommand == null)
				{
					mSystemErrorCommand = new RelayCommand(() => RunIo(() => { Write(SystemErrorQuery); Read(); }), IsConnected);
				}
				return mSystemErrorCommand;
			}
		}

		public ICommand DeviceClearCommand
		{
			get
			{
				if (mDeviceClearCommand == null)
				{
					mDeviceClearCommand = new RelayCommand(() => RunIo(DeviceClear), IsConnected);
				}
				return mDeviceClearCommand;
			}
		}

		public ICommand ReadStatusByteCommand
		{
			get
			{
				if (mReadStatusByteCommand == null)
				{
					mReadStatusByteCommand = new RelayCommand(() => RunIo(ReadStatusByte), IsConnected);
				}
				return mReadStatusByteCommand;
			}
		}

		public ICommand ClearHistoryCommand
		{
			get
			{
				if (mClearHistoryCommand == null)
				{
					mClearHistoryCommand = new RelayCommand(() => mMessageWriter.Clear());
				}
				return mClearHistoryCommand;
			}
		}

		public ICommand OptionsCommand
		{
			get
			{
				if (mOptionsCommand == null)
				{
					mOptionsCommand = new RelayCommand(ShowOptions);
				}
				return mOptionsCommand;
			}
		}

		public bool IsConnected()
		{
			return mSession != null;
		}

		/// <summary>
		/// Opens the address; any failure, including an address that is not message-based, throws
		/// InteractiveIoException carrying the VISA status code where there is one.
		/// </summary>
		public void Connect(string address)
		{
			Disconnect();

			IVisaSession session;
			try
			{
				mResourceManager = new ResourceManager();
				session = mResourceManager.Open(address, AccessModes.None, mOptions.Timeout);
			}
			catch (NativeVisaException ex)
			{
				Disconnect();
				throw new InteractiveIoException(ex.ErrorCode, ex.Message, ex);
			}
			catch (Exception ex)
			{
				Disconnect();
				throw new InteractiveIoException(ex.HResult, ex.Message, ex);
			}

			mSession = session as IMessageBasedSession;
			if (mSession == null)
			{
				session.Dispose();
				Disconnect();
				throw new InteractiveIoException(NotMessageBasedError, address + " is not a message-based resource.");
			}

			mAddress = address;
			ApplyOptions();
			OnPropertyChanged("Status");
		}

		public void Disconnect()
		{
			if (mSession != null)
			{
				mSession.Dispose();
				mSession = null;
			}
			if (mResourceManager != null)
			{
				mResourceManager.Dispose();
				mResourceManager = null;
			}
			OnPropertyChanged("Status");
		}

		private void OnOptionsChanged(object sender, PropertyChangedEventArgs e)
		{
			if (IsConnected())
			{
				RunIo(ApplyOptions);
			}
		}

		/// <summary>
		/// The timeout bounds every read and write; the last character of the line ending ends a
		/// read.
		/// </summary>
		private void ApplyOptions()
		{
			mSession.TimeoutMilliseconds = mOptions.Timeout;
			string eol = mOptions.EolSequence;
			if (!string.IsNullOrEmpty(eol))
			{
				mSession.TerminationCharacter = (byte)eol[eol.Length - 1];
				mSession.TerminationCharacterEnabled = true;
			}
		}

		/// <summary>
		/// Sends the text with the line ending of the options.
		/// </summary>
		private void Write(string text)
		{
			AddToHistory(text);
			string data = text + mOptions.EolSequence;
			mSession.RawIO.Write(data);
			mMessageWriter.WriteData("-> ", data);
		}

		private void Read()
		{
			string reply = mSession.RawIO.ReadString();
			mMessageWriter.WriteData("<- ", reply);
		}

		private void DeviceClear()
		{
			mSession.Clear();
			mMessageWriter.WriteLine("-> " + SR.GetString(SR.DeviceClear));
		}

		private void ReadStatusByte()
		{
			StatusByteFlags statusByte = mSession.ReadStatusByte();
			mMessageWriter.WriteLine("<- " + SR.GetString(SR.ReadStatusByte) + ": " + (int)statusByte);
		}

		private void AddToHistory(string text)
		{
			for (int i = mCommandHistory.Count - 1; i >= 0; i--)
			{
				if (mCommandHistory[i].Name == text)
				{
					mCommandHistory.RemoveAt(i);
				}
			}
			mCommandHistory.Insert(0, new CommandViewModel { Name = text, DisplayName = text });
		}

		private void RunIo(Action action)
		{
			try
			{
				action();
			}
			catch (Exception ex)
			{
				mMessageWriter.WriteLine(" ! " + ex.Message);
			}
		}

		/// <summary>
		/// Edits a copy of the options in the options dialog; OK copies it back.
		/// </summary>
		private void ShowOptions()
		{
			OptionsViewModel edited = new OptionsViewModel();
			edited.Timeout = mOptions.Timeout;
			edited.EolSequence = mOptions.EolSequence;

			OptionsView view = new OptionsView();
			view.DataContext = edited;
			view.Owner = Application.Current.MainWindow;

			if (view.ShowDialog() == true)
			{
				mOptions.Timeout = edited.Timeout;
				mOptions.EolSequence = edited.EolSequence;
			}
		}
	}
}
