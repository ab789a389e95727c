using System;
using System.Collections.Generic;
using System.Threading;
using Agilent.TMFramework.Connectivity.MdnsBrowser;

namespace Agilent.ACE2.Shared.IoAgents.IoAgentLan
{
    /// <summary>
    /// Buffers information from multiple mDNS sources.
    /// </summary>
    public class MdnsSource
    {
        List<mDNSRecord> m_handledRecords;
        List<mDNSRecord> m_queuedRecords;
        Timer m_timer;
        ManualResetEvent m_dueEvent;
        int m_millisecondsDelay;
        static readonly Random s_randomDelay = new Random();

        public string Key { get; private set; }

        public bool IsDue { get; private set; }

        public MdnsSource(string key, ManualResetEvent dueEvent) 
        {
            this.Key = key;
            m_handledRecords = new List<mDNSRecord>();
            m_queuedRecords = new List<mDNSRecord>();
            m_timer = null;
            IsDue = false;
            m_dueEvent = dueEvent;
            lock (s_randomDelay)
            {
                m_millisecondsDelay = s_randomDelay.Next(2000, 3000);
            }
        }

        public static string CalculateSourceKey(mDNSRecord record) 
        {
            return record.IpAddress;
        }

        private void ExtendDueTime(bool forceRestart)
        {
            if (m_timer == null && !forceRestart)
            {
                // Just processed an event. Don't extend until a new event is queued.
                return;
            }

            this.SetDueTime(m_millisecondsDelay);
            if (m_millisecondsDelay < 7000)
            {
                m_millisecondsDelay += 200;
            }
        }

        private void MarkDueImmediately()
        {
            this.SetDueTime(0);
        }

        private void SetDueTime(int millisecondsDueTime)
        {
            IsDue = false;

            if (millisecondsDueTime == Timeout.Infinite)
            {
                if (m_timer != null)
                {
                    m_timer.Dispose();
                    m_timer = null;
                }
            }
            else
            {
                if (m_timer == null)
                {
                    m_timer = new Timer(this.OnTimer);
                }

                m_timer.Change(millisecondsDueTime, Timeout.Infinite);
            }
        }

        private void OnTimer(object unusedContext)
        {
            this.IsDue = true;
            m_dueEvent.Set();
        }

        public bool IsZombie()
        {
            // Clean up. The _timer field is null if we have no records.
            if (m_timer != null)
            {
                return false;
            }

            // There should be no pending records. If there are then they must 
            // have been added after and will never be handled. (edge case.)
            if (m_queuedRecords.Count > 0)
            {
                return false;
            }

            // Allow the first scan to pickup up deleted instruments before they 
            // are removed from the list of known instruments.
            foreach (mDNSRecord record in m_handledRecords)
            {
                if (record.IsAdded)
                {
                    // Not zombie because we are managing a live instrument.
                    return false;
                }
            }

            return true;
        }

        public List<mDNSRecord> GetAndResetDueRecords() 
        {
            List<mDNSRecord> runnableRecords = new List<mDNSRecord>();

            if (IsDue)
            {
                foreach (mDNSRecord queuedRecord in m_queuedRecords) 
                {
                    runnableRecords.Add(queuedRecord);

                    // Remove any old recorded instance of this service handled so far.
                    for (int existingIndex = m_handledRecords.Count - 1; existingIndex >= 0; existingIndex--)
                    {
                        if (this.IsSameService(m_handledRecords[existingIndex], queuedRecord))
                        {
                            m_handledRecords.RemoveAt(existingIndex);
                            break;
                        }
                    }

                    // Adds or removals are now both handled.
                    m_handledRecords.Add(queuedRecord);
                }
                m_queuedRecords.Clear();

                // Nothing is queued or due. Put the timer to rest until something happens.
                this.SetDueTime(Timeout.Infinite);
            }

            return runnableRecords;
        }

        public bool QueueRecord(mDNSRecord record)
        {
            bool hasRemovedExistingLxi = false;
            switch (record.ServiceType)
            {
                case LxiMdnsServiceType.LxiDevice:
                    {
                        hasRemovedExistingLxi = this.QueueLxiRecord(record);
                        break;
                    }
                case LxiMdnsServiceType.RawScpi:
                case LxiMdnsServiceType.VXI11Instrument:
                case LxiMdnsServiceType.HiSLIPInstrument:
                    {
                        hasRemovedExistingLxi = this.QueueConnectionRecord(record);
                        break;
                    }
                default:
                    {
                        return false;   // does not qualify
                    }
            }

            return hasRemovedExistingLxi;
        }

        private bool QueueLxiRecord(mDNSRecord record)
        {
            if (record.IsAdded)
            {
                foreach (mDNSRecord addedRecord in m_handledRecords)
                {
                    if (addedRecord.IsAdded)   // The LXI service on this IP was unchanged.
                    {
                        this.ExtendDueTime(false);
                        return false;
                    }
                }

                foreach (mDNSRecord addedRecord in m_queuedRecords)
                {
                    if (addedRecord.IsAdded)   // The LXI service on this IP was unchanged.
                    {
                        // Wait a bit before delivering because the instrument might be 
                        // somewhere in between a reboot.
                        this.ExtendDueTime(false);
                        return false;
                    }
                }

                // Add to the queue.
                m_queuedRecords.Add(record);
            }
            else
            {
                // Remove and superseded LXI items queued.
                for (int index = m_queuedRecords.Count - 1; index >= 0; index--)
                {
                    mDNSRecord queued = m_queuedRecords[index];
                    if (queued.ServiceType == LxiMdnsServiceType.LxiDevice)
                    {
                        m_queuedRecords.RemoveAt(index);
                    }
                }

                // Add to the queue
                m_queuedRecords.Add(record);
            }

            // Wait a bit before delivering because the instrument might be going
            // into some sort of reboot. Force this timer to start because this
            // add might come to us very quickly after a remove.
            this.ExtendDueTime(true);

            return true;
        }

        private bool QueueConnectionRecord(mDNSRecord record)
        {
            bool hasRemovedExistingLxi = false;

            // Remove and superseded LXI items queued.
            for (int index = m_queuedRecords.Count - 1; index >= 0; index--)
            {
                mDNSRecord queued = m_queuedRecords[index];
                if (queued.ServiceType == LxiMdnsServiceType.LxiDevice)
                {
                    m_queuedRecords.RemoveAt(index);
                }
                else
                {
                    if (this.IsSameService(queued, record))
                    {
                        hasRemovedExistingLxi = true;
                        m_queuedRecords.RemoveAt(index);
                    }
                }
            }

            // Handle redundant addition without waiting.
            if (!hasRemovedExistingLxi)
            {
                foreach (mDNSRecord handled in m_handledRecords)
                {
                    if ((handled.IsAdded == record.IsAdded) && this.IsSameService(handled, record))
                    {
                        this.ExtendDueTime(false);
                        return false;
                    }
                }
            }

            m_queuedRecords.Add(record);

            // Do not hold off this processing (except that we know they would be 
            // in an LXI reboot case, so normally a few seconds away). Reactivate 
            // the timer if the add or removal was truly significant.
            if (record.IsAdded && !hasRemovedExistingLxi)
            {
                this.MarkDueImmediately();
            }
            else
            {
                this.ExtendDueTime(true);
            }

            return true;
        }

        private bool IsSameService(mDNSRecord left, mDNSRecord right)
        {
            if (left.ServiceType != right.ServiceType)
            {
                return false;
            }

            bool answer = false;
            switch (left.ServiceType)
            {
                case LxiMdnsServiceType.LxiDevice:
                    {
                        answer = true;
                        break;
                    }
                case LxiMdnsServiceType.VXI11Instrument:
                    {
                        answer = true;
                        break;
                    }
                case LxiMdnsServiceType.RawScpi:
                    {
                        answer = (left.PortScpiRaw == right.PortScpiRaw);
                        break;
                    }
                case LxiMdnsServiceType.HiSLIPInstrument:
                    {
                        answer = (left.PortHiSlip == right.PortHiSlip);
                        break;
                    }
                default:
                    {
                        answer = true;  // even if should not occur
                        break;
                    }
            }

            return answer;
        }
    }
}
