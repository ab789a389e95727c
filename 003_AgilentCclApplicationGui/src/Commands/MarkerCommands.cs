/*
 * Provides localized RoutedUICommand instances for marker actions on a trace display, each created
 * on first access of its property and then reused. A property passes its CommandId to GetCommand,
 * which under a lock builds the command once from two resource lookups, GetUIText for the display
 * text and GetPropertyName for the name, and stores it in an array indexed by the id. Because
 * every later access returns that same instance, command bindings and input gestures that compare
 * commands by reference keep matching.
 */
using System.Windows.Input;
using System.Diagnostics;
using Agilent.Ccl.Application.Properties;

namespace Agilent.Ccl.Application.Gui.Commands
{
    internal static class MarkerCommands
    {
        /// <summary>
        /// The Band command.
        /// </summary>
        public static RoutedUICommand Band
        {
            get
            {
                // Each access goes through the lock in GetCommand, but the returned instance is
                // the same every time.
                return GetCommand(CommandId.MarkerBand);
            }
        }

        /// <summary>
        /// Like Band, resolves through GetCommand; the order of these properties does not have to
        /// follow the enum order.
        /// </summary>
        public static RoutedUICommand Delta
        {
            get
            {
                return GetCommand(CommandId.MarkerDelta);
            }
        }

        public static RoutedUICommand Fixed
        {
            get
            {
                return GetCommand(CommandId.MarkerFixed);
            }
        }

        public static RoutedUICommand Gate
        {
            get
            {
                return GetCommand(CommandId.MarkerGate);
            }
        }

        public static RoutedUICommand NextHigherPeak
        {
            get
            {
                return GetCommand(CommandId.MarkerMoveNextHigherPeak);
            }
        }

        public static RoutedUICommand NextLowerPeak
        {
            get
            {
                return GetCommand(CommandId.MarkerMoveNextLowerPeak);
            }
        }

        public static RoutedUICommand NextPeakLeft
        {
            get
            {
                return GetCommand(CommandId.MarkerMoveNextPeakLeft);
            }
        }

        public static RoutedUICommand NextPeakRight
        {
            get
            {
                return GetCommand(CommandId.MarkerMoveNextPeakRight);
            }
        }

        public static RoutedUICommand Normal
        {
            get
            {
                return GetCommand(CommandId.MarkerNormal);
            }
        }

        public static RoutedUICommand MoveToMinimum
        {
            get
            {
                return GetCommand(CommandId.MarkerMoveToMinimum);
            }
        }

        public static RoutedUICommand MoveToPeak
        {
            get
            {
                return GetCommand(CommandId.MarkerMoveToPeak);
            }
        }

        // cache for the commands
        private static RoutedUICommand[] _internalCommands = new RoutedUICommand[(int)CommandId.Last];

        #region private types

        /// <summary>
        /// The underlying byte value of each member indexes the command cache, and Last, equal to
        /// 14, sizes it; a new command needs a member before Last, a case in both resource switches
        /// and a public property.
        /// </summary>
        private enum CommandId : byte
        {
            MarkerBand,
            MarkerDelta,
            MarkerFixed,
            MarkerGate,
            MarkerMoveNextPeakRight,
            MarkerMoveNextPeakLeft,
            MarkerMoveNextLowerPeak,
            MarkerMoveNextHigherPeak,
            MarkerMoveToPeak,
            MarkerMoveToMinimum,
            MarkerNormal,
            MarkerOff,
            MarkerPointer,
            MarkerScale,
            Last
        }

        #endregion

        #region private methods

        private static RoutedUICommand GetCommand(CommandId commandId)
        {
            // A value cast from outside the declared members, such as (CommandId)20, returns null
            // instead of indexing past the array.
            if ((int)commandId < 0 || (int)commandId >= (int)CommandId.Last)
            {
                return null;
            }

            // An array's SyncRoot is the array itself, so this lock serializes creation across all
            // ids and keeps two threads from storing different instances for one id.
            lock (_internalCommands.SyncRoot)
            {
                if (null == _internalCommands[(int)commandId])
                {
                    // Both lookups read the same resource string for a given id, so the command's
                    // Text and Name end up equal and localized.
                    var key = GetUIText(commandId);
                    var friendlyName = GetPropertyName(commandId);
                    // RoutedUICommand takes the display text first and the name second, with this
                    // class as the owner type.
                    var newCommand = new RoutedUICommand(key, friendlyName, typeof(MarkerCommands));
                    _internalCommands[(int)commandId] = newCommand;
                }
            }
            // Read outside the lock: the slot was filled above and is never cleared, so this
            // returns the stored instance.
            return _internalCommands[(int)commandId];
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "MarkerCommands")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "CommandId")]
        private static string GetPropertyName( CommandId commandId)
        {
            // Maps each id to its localized string from Resources; an id with no case is written
            // to the trace output and yields an empty string.
            switch (commandId)
            {
                case CommandId.MarkerBand:
                    return Resources.MarkerBandCmdText;
                case CommandId.MarkerDelta:
                    return Resources.MarkerDeltaCmdText;
                case CommandId.MarkerFixed:
                    return Resources.MarkerFixedCmdText;
                case CommandId.MarkerGate:
                    return Resources.MarkerGateCmdText;
                case CommandId.MarkerMoveNextHigherPeak:
                    return Resources.MarkerNextHigherPeakCmdText;
                case CommandId.MarkerMoveNextLowerPeak:
                    return Resources.MarkerNextLowerPeakCmdText;
                case CommandId.MarkerMoveNextPeakLeft:
                    return Resources.MarkerNextPeakLeftCmdText;
                case CommandId.MarkerMoveNextPeakRight:
                    return Resources.MarkerNextPeakRightCmdText;
                case CommandId.MarkerMoveToMinimum:
                    return Resources.MarkerToMinimumCmdText;
                case CommandId.MarkerMoveToPeak:
                    return Resources.MarkerToPeakCmdText;
                case CommandId.MarkerNormal:
                    return Resources.MarkerNormalCmdText;
                case CommandId.MarkerOff:
                    return Resources.MarkerOffCmdText;
                case CommandId.MarkerPointer:
                    return Resources.MarkerPointerCmdText;
                case CommandId.MarkerScale:
                    return Resources.MarkerScaleCmdText;

                default:
                    {
                        var message = string.Format("MarkerCommands.CommandId {0} is not recognized", commandId);
                        Trace.WriteLine(message);
                        return string.Empty;
                    }
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "MarkerCommands")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "CommandId")]
        private static string GetUIText(CommandId commandId)
        {
            // Mirrors GetPropertyName case for case, so both must be changed together when an id
            // is added or its text changes.
            switch (commandId)
            {
                case CommandId.MarkerBand:
                    return Resources.MarkerBandCmdText;
                case CommandId.MarkerDelta:
                    return Resources.MarkerDeltaCmdText;
                case CommandId.MarkerFixed:
                    return Resources.MarkerFixedCmdText;
                case CommandId.MarkerGate:
                    return Resources.MarkerGateCmdText;
                case CommandId.MarkerMoveNextHigherPeak:
                    return Resources.MarkerNextHigherPeakCmdText;
                case CommandId.MarkerMoveNextLowerPeak:
                    return Resources.MarkerNextLowerPeakCmdText;
                case CommandId.MarkerMoveNextPeakLeft:
                    return Resources.MarkerNextPeakLeftCmdText;
                case CommandId.MarkerMoveNextPeakRight:
                    return Resources.MarkerNextPeakRightCmdText;
                case CommandId.MarkerMoveToMinimum:
                    return Resources.MarkerToMinimumCmdText;
                case CommandId.MarkerMoveToPeak:
                    return Resources.MarkerToPeakCmdText;
                case CommandId.MarkerNormal:
                    return Resources.MarkerNormalCmdText;
                case CommandId.MarkerOff:
                    return Resources.MarkerOffCmdText;
                case CommandId.MarkerPointer:
                    return Resources.MarkerPointerCmdText;
                case CommandId.MarkerScale:
                    return Resources.MarkerScaleCmdText;
                default:
                    {
                        var message = string.Format("MarkerCommands.CommandId {0} is not recognized", commandId);
                        Trace.WriteLine(message);
                        return string.Empty;
                    }
            }
        }

        #endregion
    }
}
