/*
 * Runs pending dispatcher work on the calling thread. DoEvents queues a Background-priority
 * callback that ends a nested frame, then pushes that frame, so all queued work of higher priority
 * is processed before the call returns.
 */
using System.Security.Permissions;
using System.Windows.Threading;

namespace Agilent.TMFramework.InstrumentIO
{
	public class DispatcherExtensions
	{
		[SecurityPermissionAttribute(SecurityAction.Demand, Flags = SecurityPermissionFlag.UnmanagedCode)]
		public static void DoEvents()
		{
			var frame = new DispatcherFrame();
			Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new DispatcherOperationCallback(ExitFrame), frame);
			Dispatcher.PushFrame(frame);
		}

		private static object ExitFrame(object frame)
		{
			((DispatcherFrame)frame).Continue = false;
			return null;
		}
	}
}
