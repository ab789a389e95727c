/*
 * Marked obsolete as a whole, the class keeps one private test, ReservedLu, that decides whether
 * an integer counts as reserved.
 */
using System;
using Agilent.ACE2.Shared.Discovery;
using Agilent.ACE2.Shared.Interface_Definitions;
using Agilent.ACE2.Shared.Utilities;
using Connectivity.CommonOsAbstractions;

namespace Agilent.ACE2.Shared
{
    [Obsolete]
	public sealed class ConfigUtility
    {
        public ConfigUtility()
        {
        }
      
        [Obsolete]
        private static bool ReservedLu(int lu)
        {
            bool ret = false;

            // Reserved means 0, 14, 15, 17, 18, 199 or any negative number. For example, 16 gives
            // false, -3 gives true and 200 gives false.
            switch (lu)
            {
                case 0:
                case 14:
                case 15:
                case 17:
                case 18:
                case 199:
                    ret = true;
                    break;

                default:
                    if (lu < 0)
                    {
                        ret = true;
                    }
                    else
                    {
                        ret = false;
                    }
                    break;
            }

            return ret;
        }
    }
}
