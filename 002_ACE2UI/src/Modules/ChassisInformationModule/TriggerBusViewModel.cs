/*
 * Wraps one trigger bus record for display. It builds a TriggerState for each entry in the
 * record's reserved-line flags and exposes them as Values. It marks the bus dirty as soon as any
 * state's IsSelected changes. Clean detaches those handlers, and IsDirty changes only through its
 * own setter.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Collections.ObjectModel;
using ACE2_UI.Model;
using Agilent.Ccl.Wsl.UI;
using ACE2_UI.Infrastructure;

namespace ACE2_UI.Modules.ChassisInformationModule
{
    public class TriggerBusViewModel : ViewModelBase
    {
        private readonly TriggerBusRecord mRecord;
        /// <summary>
        /// One entry per element of ReservedLines, in the same order. This keeps a state's position
        /// equal to its trigger line.
        /// </summary>
        private readonly ObservableCollection<TriggerState> mValues;
        private bool mIsDirty;
        public TriggerBusViewModel(TriggerBusRecord record)
        {
            if (record == null)
            {
                throw new ArgumentNullException("record");
            }
            mRecord = record;
            
            // IsSelected is set in the initializer before the handler is attached, so loading the
            // initial values never marks the bus dirty. Example: flags [true, false] give two
            // states, and toggling either one sets IsDirty.
            mValues = new ObservableCollection<TriggerState>(mRecord.ReservedLines.Select(x =>
            {
                var ts = new TriggerState
                {
                    IsSelected = x,
                };
                ts.PropertyChanged += TriggerStateChanged;
                return ts;
            }));
        }

        public bool IsDirty
        {
            get
            {
                return mIsDirty;
            }
            set
            {
                // Notifies only on an actual change.
                if (mIsDirty != value)
                {
                    mIsDirty = value;
                    OnPropertyChanged("IsDirty");
                }
            }
        }

        public int BusNumber
        {
            get
            {
                return mRecord.BusNumber;
            }
        }

        public TriggerBusRecord Record
        {
            get
            {
                return mRecord;
            }
        }

        public string Header
        {
            get
            {
                return string.Format("Bus {0}", mRecord.BusNumber);
            }
        }

        public ObservableCollection<TriggerState> Values
        {
            get
            {
                return mValues;
            }
        }

        /// <summary>
        /// Only IsSelected changes count. Other property notifications from a state leave IsDirty
        /// alone.
        /// </summary>
        private void TriggerStateChanged(object send, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsSelected")
            {
                IsDirty = true;
            }
        }

        /// <summary>
        /// Unsubscribes from every state, after which toggles no longer set IsDirty. The collection
        /// and the IsDirty value are kept.
        /// </summary>
        public void Clean()
        {
            foreach(var value in Values)
            {
                value.PropertyChanged -= TriggerStateChanged;
            }
        }
    }
}
