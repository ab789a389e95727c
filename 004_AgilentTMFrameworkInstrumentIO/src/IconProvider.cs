/*
 * Lazily loads the tool's icons and caches each one as a static ImageSource. On first use, each
 * getter calls LoadImage with a pack URI into the Images folder of the InteractiveIO assembly. The
 * result is kept in a static field, so later calls reuse the same instance.
 */
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Agilent.TMFramework.InstrumentIO
{
	public class IconProvider
	{
		private static ImageSource mClearDevice;
		public static ImageSource ClearDevice
		{
			get
			{
				// A failed load leaves the field null, so the next access retries the load instead
				// of caching the failure.
				if (mClearDevice == null)
				{
					mClearDevice = LoadImage("/Agilent.TMFramework.InstrumentIO.InteractiveIO;component/Images/DeviceClear.ico");
				}
				return mClearDevice;
			}
		}

		private static ImageSource mClearHistory;
		public static ImageSource ClearHistory
		{
			get
			{
				if (mClearHistory == null)
				{
					mClearHistory = LoadImage("/Agilent.TMFramework.InstrumentIO.InteractiveIO;component/Images/ClearHistory.ico");
				}
				return mClearHistory;
			}
		}

		private static ImageSource mStop;
		public static ImageSource Stop
		{
			get
			{
				if (mStop == null)
				{
					mStop = LoadImage("/Agilent.TMFramework.InstrumentIO.InteractiveIO;component/Images/stop.ico");
				}
				return mStop;
			}
		}

		private static ImageSource mReadStb;
		public static ImageSource ReadStb
		{
			get
			{
				if (mReadStb == null)
				{
					mReadStb = LoadImage("/Agilent.TMFramework.InstrumentIO.InteractiveIO;component/Images/STB.ico");
				}
				return mReadStb;
			}
		}

		private static ImageSource mSysError;
		public static ImageSource SysError
		{
			get
			{
				if (mSysError == null)
				{
					mSysError = LoadImage("/Agilent.TMFramework.InstrumentIO.InteractiveIO;component/Images/SystErr.ico");
				}
				return mSysError;
			}
		}

		private static ImageSource mOptions;
		public static ImageSource Options
		{
			get
			{
				if (mOptions == null)
				{
					mOptions = LoadImage("/Agilent.TMFramework.InstrumentIO.InteractiveIO;component/Images/Options.ico");
				}
				return mOptions;
			}
		}

		private static ImageSource mApplication;
		public static ImageSource Application
		{
			get
			{
				if (mApplication == null)
				{
					// Unlike the others, this is an absolute pack URI. The rest are relative and
					// rely on WPF resolving them against the application's pack base.
					mApplication = LoadImage("pack://application:,,,/Agilent.TMFramework.InstrumentIO.InteractiveIO;component/Images/InteractiveIOIcon.ico");
				}
				return mApplication;
			}
		}

		/// <summary>
		/// Returns null instead of throwing when the URI or the image cannot be created, because
		/// every exception is caught and discarded. Callers must therefore allow for a null icon.
		/// </summary>
		private static ImageSource LoadImage(string path)
		{
			ImageSource result = null;
			try
			{
				BitmapImage myBitmapImage = new BitmapImage();
				myBitmapImage.BeginInit();
				myBitmapImage.UriSource = new Uri(path, UriKind.RelativeOrAbsolute);
				myBitmapImage.EndInit();
				result = myBitmapImage;
			}
			catch (Exception)
			{
			}
			return result;
		}
	}
}
