/*
 * Asks the I/O service controller to begin an Agilent PXI enumeration and logs any failure instead
 * of throwing it.
 */
using System;
using System.Reflection;
using Connectivity.CommonOsAbstractions;

namespace Agilent.ACE2.Shared.Utilities
{
    public class RestartAgilentPxiResourceManager
    {
        private IAceLog _log;
        public RestartAgilentPxiResourceManager(IAceLog log)
        {
            _log = log;
        }

        /// <summary>
        /// If CreateInstance returns null, no command is sent. Every exception is caught and logged
        /// only when a log was supplied, so the caller cannot tell success from failure.
        /// </summary>
        public void RequestEnumeration()
        {
            IoServiceController ioController = null;
            try
            {
                ioController = IoServiceController.CreateInstance();
                if (ioController != null)
                {
                    ioController.ExecuteCustomCommand(IoServiceController.Command.BeginAgilentPxiEnumeration);
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                // UnauthorizedAccessException gets its own message. Its catch must come before the
                // general Exception catch, because C# rejects a specific catch placed after a
                // general one.
                var tmp = string.Format("Security Exception trying to open PXIRM global event handle\n{0}", ex.Message);
                if (_log != null)
                {
                    _log.Error(tmp, MethodBase.GetCurrentMethod().Name);
                }
            }
            catch (Exception ex)
            {
                var tmp = string.Format("Error trapped restarting the Agilent PXIRM\n{0}", ex.Message);
                if (_log != null)
                {
                    _log.Error(tmp, MethodBase.GetCurrentMethod().Name);
                }
            }
            finally
            {
                // The finally block disposes the controller whether the command succeeded or
                // threw, and a null controller is skipped.
                if (ioController != null)
                {
                    ioController.Dispose();
                }
            }
        }
    }


}
