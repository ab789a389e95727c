/*
 * Groups incoming mDNSRecords into MdnsSource buffers keyed by MdnsSource.CalculateSourceKey.
 * Sources are held in two maps: active sources awaiting delivery, and inactive ones kept after
 * delivery for their handled history. AddRecord routes each record to its source, creating one if
 * none exists. An inactive source is reactivated when QueueRecord reports a significant change.
 * GetAndResetDueRecords drains due active sources, parks the ones that are not zombies, and drops
 * the rest. All map access goes through one lock because records arrive and are drained on
 * different tasks.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Agilent.TMFramework.Connectivity.MdnsBrowser;

namespace Agilent.ACE2.Shared.IoAgents.IoAgentLan
{
    /// <summary>
    /// Aggregates information from multiple mDNS sources.
    /// </summary>
    public class MdnsAggregator
    {
        private Object m_lock;
        /// <summary>
        /// Handed to every source; their timers set it to wake the consumer.
        /// </summary>
        private ManualResetEvent m_dueEvent;
        Dictionary<string, MdnsSource> m_activeInstruments;
        Dictionary<string, MdnsSource> m_inactiveInstruments;

        public MdnsAggregator(ManualResetEvent dueEvent) 
        {
            m_lock = new Object();
            m_dueEvent = dueEvent;

            m_activeInstruments = new Dictionary<string, MdnsSource>();
            m_inactiveInstruments = new Dictionary<string, MdnsSource>();
        }

        public void AddRecord(mDNSRecord record) 
        {
            string sourceKey = MdnsSource.CalculateSourceKey(record);

            lock (m_lock)
            {
                MdnsSource isActive = null;

                if (m_activeInstruments.ContainsKey(sourceKey))
                {
                    isActive = m_activeInstruments[sourceKey];
                    // Already active, so QueueRecord's result does not matter here.
                    isActive.QueueRecord(record);
                }
                else if (m_inactiveInstruments.ContainsKey(sourceKey))
                {
                    isActive = m_inactiveInstruments[sourceKey];
                    // A false result means a redundant record, and the source stays parked.
                    bool nowActive = isActive.QueueRecord(record);
                    if (nowActive)
                    {
                        m_activeInstruments[sourceKey] = isActive;
                        m_inactiveInstruments.Remove(sourceKey);
                    }
                }
                else
                {
                    // A new source is active at once, even when QueueRecord ignores an unsupported
                    // service type.
                    isActive = new MdnsSource(sourceKey, m_dueEvent);
                    m_activeInstruments[sourceKey] = isActive;
                    isActive.QueueRecord(record);
                }
            }
        }

        public List<mDNSRecord> GetAndResetDueRecords() 
        {
            List<mDNSRecord> allDueRecords = new List<mDNSRecord>();

            lock (m_lock)
            {
                List<string> dead = new List<string>();

                // Collect all the records from sources that are due.
                foreach (string key in m_activeInstruments.Keys)
                {
                    MdnsSource current = m_activeInstruments[key];
                    if (current.IsDue)
                    {
                        allDueRecords.AddRange(current.GetAndResetDueRecords());
                        // Zombie sources are in neither map afterwards, so their history is
                        // forgotten.
                        if (!current.IsZombie())
                        {
                            m_inactiveInstruments[key] = current;
                        }
                        // Keys are removed after the loop because changing the dictionary while
                        // enumerating its keys throws.
                        dead.Add(key);
                    }
                }

                // Take the sources out of contention.
                foreach (string key in dead)
                {
                    m_activeInstruments.Remove(key);
                }
            }

            return allDueRecords;
        }

        public void Clear() 
        {
            // Dump the rest.
            lock (m_lock)
            {
                // All history is dropped, so after a restart every record is treated as new.
                m_activeInstruments.Clear();
                m_inactiveInstruments.Clear();
            }
        }
    }
}
