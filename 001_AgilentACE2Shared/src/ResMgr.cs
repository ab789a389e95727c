/*
 * Lazily creates one shared ResourceManager over the resources named after this class's namespace
 * plus ".Res" in its own assembly. All static lookups of strings, formatted strings and objects go
 * through that instance. The constants are the resource key names callers pass to GetString.
 */
using System;
using System.Resources;
using System.Globalization;
using System.Reflection;


namespace Agilent.ACE2.Shared
{
	internal sealed class ResMgr
	{
        internal const string Interface_Warnings_RebootRequired = "Interface_Warnings_RebootRequired";

        internal const string IoAgent_Usb_InterfaceSelectonName = "IoAgent_Usb_InterfaceSelectonName";
        internal const string IoAgent_Usb_InterfaceSelectionDescription = "IoAgent_Usb_InterfaceSelectionDescription";

        internal const string UsbInstrument_DefaultAliasBase = "UsbInstrument_DefaultAliasBase";

        private ResourceManager	_rm;
		private static ResMgr s_loader;

		// Constructors

		private ResMgr() 
		{
			Type t = GetType();
			// For namespace Agilent.ACE2.Shared this gives the base name Agilent.ACE2.Shared.Res.
			string resourceFile = t.Namespace + ".Res";
            _rm = new ResourceManager(resourceFile, t.Module.Assembly);
		}


		private static ResMgr GetLoader()
		{
			// The outer test skips the lock once the instance exists. The inner test stops two
			// threads that both saw null from each creating one.
			if (s_loader == null)
			{
				lock (typeof(ResMgr))
				{
					if (s_loader == null)
					{
						s_loader = new ResMgr();
					}
				}
			}
			return s_loader;
		}

		// Public methods

		public static string GetString(string name)
		{
			return GetString(null, name);
		}

		public static string GetString(string name, params object[] args)
		{
			return GetString(null, name, args);
		}

		public static string GetString(CultureInfo culture, string name)
		{
            // "?" is returned when no loader exists and "??" when the key is missing, so an absent
            // resource shows up in displayed text instead of as null.
            string s = "?";
			ResMgr rm = ResMgr.GetLoader();

			if (rm != null)
			{
				// A null culture makes ResourceManager use the current UI culture.
				s = rm._rm.GetString(name, culture);
                if (s == null)
                {
                    s = "??";
                }
			}
			return s;
		}

		public static string GetString(CultureInfo culture, string name, params object[] args)
		{
            string s = GetString(culture, name);
			if( s == null )
			{
				return null;
			}

			// Formatting runs only when arguments are given, so text containing braces passes
			// through unchanged when no arguments are passed. A null culture formats with the
			// current culture.
			if( args != null && args.Length > 0 )
			{
				s = String.Format(culture, s, args);
			}

			return s;
		}

        public static object GetObject(string name)
        {
            return GetObject(null, name);
        }

        public static object GetObject(CultureInfo culture, string name)
        {
            ResMgr rm = ResMgr.GetLoader();
            if (rm == null)
            {
                return null;
            }
            // Returns whatever ResourceManager finds for the key, which may be any resource type.
            return rm._rm.GetObject(name, culture);
        }
    }
}
