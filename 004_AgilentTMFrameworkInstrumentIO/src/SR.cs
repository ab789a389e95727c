namespace Agilent.TMFramework.InstrumentIO
{
    using System.Threading;
    using System.Globalization;
    using System.Resources;
    using System;

    internal sealed class SR
    {
        private ResourceManager m_rm;
        private static SR s_loader;

        private SR()
        {
            Type type = GetType();
            string rn = type.Namespace + ".Res";
            m_rm = new ResourceManager(rn, type.Module.Assembly);
        }

        #region Constructor for the resource manager.

        private static SR GetLoader()
        {
            if (s_loader == null)
            {
                bool lockTaken = false;
                Type type = null;
                try
                {
                    Monitor.Enter(type = typeof(SR), ref lockTaken);

                    if (s_loader == null)
                    {
                        s_loader = new SR();
                    }
                }
                finally
                {
                    if (lockTaken) Monitor.Exit(type);
                }
            }

            return s_loader;
        }


        #endregion Constructor for the resource manager.

        #region GetString Member 

        /// <summary> 
        ///     Return the string with a given name from the resource 
        /// </summary> 
        /// <param name="name"> resource name </param> 
        internal static string GetString(string name)
        {
            return GetString(null, name);
        }

        /// <summary> 
        ///     Return the formatted string with a given name from the resource 
        /// </summary> 
        /// <param name="name"> resource name </param> 
        /// <param name="args"> arguments to be substituted in the string </param> 
        internal static string GetString(string name, params object[] args)
        {
            return GetString(null, name, args);
        }


        /// <summary> 
        ///     Gets the resource string with a given name and culture. 
        /// </summary> 
        internal static string GetString(CultureInfo culture, string name)
        {
            SR sys = GetLoader();
            if (sys != null)
            {
                return sys.m_rm.GetString(name, culture);
            }
            return null;
        }

        /// <summary> 
        ///     Gets the resource string with a given name and culture, and 
        ///     formats it with the given arguments. 
        /// </summary> 
        internal static string GetString(CultureInfo culture, string name, params object[] args)
        {
            string resourceStr = GetString(culture, name);

            if (resourceStr != null)
            {
                if ((args != null) && (args.Length > 0))
                {
                    return string.Format(culture, resourceStr, args);
                }
            }
            return resourceStr;
        }

        #endregion GetString Member


        #region GetObject Member

        /// <summary> 
        ///     Return the object with a given name from the resource
        /// </summary> 
        /// <param name="name"> resource name </param> 
        internal static object GetObject(string name)
        {
            return GetObject(null, name);
        }


        /// <summary> 
        ///     Gets the resource object with a given name and culture. 
        /// </summary> 
        internal static object GetObject(CultureInfo culture, string name)
        {
            SR sys = GetLoader();
            if (sys != null)
            {
                return sys.m_rm.GetObject(name, culture);
            }
            return null;
        }

        #endregion GetObject Member

        #region Bingo Resources

        internal const string ControlName = "ControlName";

        internal const string NotConnected = "NotConnected";

        internal const string DeviceClear = "DeviceClear";

        internal const string ReadStatusByte = "ReadStatusByte";

        internal const string InteractiveIoException_MessageFormat = "InteractiveIoException_MessageFormat";

        #endregion Bingo Resources
    }
}
