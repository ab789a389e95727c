/*
 * Gives the assembly lazy, shared access to its embedded string and object resources.
 * InitResourceManager creates a single ResourceManager on first use, for the resource set named
 * after this namespace plus ".Res". Every accessor checks for it first, so callers never need to
 * initialize anything.
 */
using System.Resources;
using System.Globalization;


namespace Agilent.TMToolkit.Apps
{
    sealed class ResMgr
    {
        private static volatile ResourceManager s_rm;

        private ResMgr() { }

        internal static ResourceManager ResourceManager {
            get {
                if (s_rm == null) {
                    InitResourceManager();
                }

                return s_rm;
            }
        }

        static ResourceManager InitResourceManager() {
            if (s_rm == null) {
                var type = typeof(ResMgr);

                // Double-checked creation: the field is volatile and is tested again inside the
                // lock, so two threads racing on first use build only one manager.
                lock (type) {
                    if (s_rm == null) {
                        string resourceFile = type.Namespace + ".Res";

                        s_rm = new ResourceManager(resourceFile, type.Module.Assembly);
                    }
                }
            }

            return s_rm;
        }

        internal static string GetString(string name) {
            if (s_rm == null) {
                InitResourceManager();
            }

            // ResourceManager returns null for a name that is not in the resource set.
            return s_rm.GetString(name);
        }

        internal static string GetString(string name, CultureInfo culture) {
            if (s_rm == null) {
                InitResourceManager();
            }

            return s_rm.GetString(name, culture);
        }

        internal static object GetObject(string name) {
            if (s_rm == null) {
                InitResourceManager();
            }

            return s_rm.GetObject(name);
        }

        internal static object GetObject(string name, CultureInfo culture) {
            if (s_rm == null) {
                InitResourceManager();
            }

            return s_rm.GetObject(name, culture);
        }
    }
}
