/*
 * Hands out unique interface ID strings from one shared set, guarded by a single lock so
 * concurrent callers never receive the same ID. ReserveInterfaceId splits a requested ID into a
 * name and a trailing number with ParseInterfaceId, then counts the number upward until the result
 * is not yet taken. ReleaseInterfaceId returns an ID to the pool, and ContainsInterfaceId checks
 * whether an ID is currently held.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Agilent.ACE2.Shared.BusinessLogic
{
    public class InterfaceIdManager
    {
        private object _lockObject;
        
        // Instrument interface IDs can only be installed in Storage Container once.
        // If this would happen, we'd overwrite previous data content.
        private List<string> _assignments;

        public InterfaceIdManager()
        {
            _lockObject = new object();
            _assignments = new List<string>();
        }

        public string ReserveInterfaceId(string requestedInterfaceId)
        {
            lock (_lockObject)
            {
                if (string.IsNullOrEmpty(requestedInterfaceId))
                {
                    return null;
                }

                // For example, a request for GPIB0 while GPIB0 is held tries GPIB0, then GPIB1,
                // and reserves GPIB1; leading zeros are lost, so a request for GPIB01 is tried as
                // GPIB1.
                Tuple<string, int> parsed = ParseInterfaceId(requestedInterfaceId);
                int i = parsed.Item2;
                string assignedId = string.Empty;

                bool foundFreeId = false;
                while (!foundFreeId)
                {
                    string testId = parsed.Item1 + i.ToString();

                    //If nothing is after parsed.id; item2 is "-1", use parsed.id verbatim
                    if (i == -1)
                    {
                        // A request with no usable trailing number is tried exactly as given
                        // first; if that is taken, i becomes 0 and the following tries append 0,
                        // 1, 2 and so on to the name.
                        testId = parsed.Item1;
                    }

                    //Look up the test id; if not found, assign it
                    if (_assignments.Contains(testId))
                    {
                        // The counter wraps to 0 instead of overflowing past int.MaxValue.
                        if (i == int.MaxValue)
                        {
                            i = 0;
                        }
                        else
                        {
                            i++;
                        }
                    }
                    else
                    {
                        assignedId = testId;
                        _assignments.Add(testId);
                        foundFreeId = true;
                    }
                }
                return assignedId;
            }
        }

        public void ReleaseInterfaceId(string id)
        {
            lock (_lockObject)
            {
                if (string.IsNullOrEmpty(id))
                {
                    return;
                }

                if (_assignments.Contains(id))
                {
                    _assignments.Remove(id);
                }
            }
        }

        public bool ContainsInterfaceId(string id)
        {
            lock (_lockObject)
            {
                if (string.IsNullOrEmpty(id))
                {
                    return false;
                }

                if (_assignments.Contains(id))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Parse Interface Id to return <string>Common-Name</string>, <int>Number</int>
        /// </summary>
        public Tuple<string, int> ParseInterfaceId(string id)
        {
            string numbers = "0123456789";
            string commonName = id;
            int itemNbrInt = -1;
            char[] digit = numbers.ToCharArray();
            // Everything from the first digit onward must parse as an int. A digit in the first
            // position, a tail that is too large for an int, or text such as A1B2 whose tail 1B2
            // is not numeric, leaves the whole ID as the name with number -1.
            int digitLoc = id.IndexOfAny(digit);
            if (digitLoc > 0)
            {
                string numericString = id.Substring(digitLoc);
                if (!(int.TryParse(numericString, out itemNbrInt)))
                {
                    itemNbrInt = -1;
                }
                else
                {
                    commonName = id.Substring(0, digitLoc);
                }
            }
            return new Tuple<string, int>(commonName, itemNbrInt);
        }
    }
}
