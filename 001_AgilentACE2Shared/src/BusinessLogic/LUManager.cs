/*
 * Hands out unique integer numbers from a shared pool while skipping a fixed set of reserved
 * values, and lets callers check and release them. Every public method takes the same lock around
 * the assignment list, so two threads never receive the same number. The string overloads parse
 * their input and call the int overloads while still holding that lock; this works because C#
 * locks are re-entrant on the same thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Agilent.ACE2.Shared.BusinessLogic
{
    public class LUManager
    {        
        /// <summary>
        /// Guards _assignments; every read and write of the list happens under this lock.
        /// </summary>
        private object _lockObject;
        /// <summary>
        /// Numbers currently handed out; ReserveLu checks Contains before adding, so each value
        /// appears at most once.
        /// </summary>
        private List<int> _assignments;

        public LUManager()
        {
            this._lockObject = new object();
            this._assignments = new List<int>();
        }

        public int ReserveLu( int requested )
        {
            int result;
            bool check;
            int checkLu;

            lock(this._lockObject)
            {
                result = -1;
                check = false;
                // A zero or negative request starts the search at 1.
                checkLu = requested <= 0 ? 1 : requested;
                
                // Walks upward until a number is neither reserved nor assigned. For example, a
                // request of 14 with 16 already assigned skips 14, 15, 16, 17 and 18 and returns
                // 19.
                while(!check)
                {
                    if(isReserved(checkLu) || this._assignments.Contains(checkLu))
                    {
                        checkLu++;
                    }
                    else
                    {
                        result = checkLu;
                        this._assignments.Add(result);
                        check = true;
                    }
                }
            }
            return result;
        }

        public int ReserveLu( string requestedString )
        {
            // Stays -1 for blank input or text that does not parse.
            int requested = -1;

            if(!string.IsNullOrWhiteSpace(requestedString))
            {
                lock(this._lockObject)
                {
                    bool result = int.TryParse(requestedString, out requested);
                    if(result)
                    {
                        requested = this.ReserveLu(requested);
                    }
                    else
                    {
                        requested = -1;
                    }
                }
            }
            return requested;
        }

        public bool ContainsLu(string requestedString)
        {
            int lu = -1;
            bool contains = false;
            
            if(!string.IsNullOrWhiteSpace(requestedString))
            {
                lock(this._lockObject)
                {
                    bool parsed = int.TryParse(requestedString, out lu);
                    // True only for a parsed number that is currently assigned; a reserved number
                    // that was never handed out gives false.
                    if(parsed && this._assignments.Contains(lu))
                    {
                        contains = true;
                    }
                }
            }
            
            return contains;
        }

        public void ReleaseLu(int lu)
        {
            lock(this._lockObject)
            {
                // Releasing a number that is not assigned does nothing.
                if(this._assignments.Contains(lu))
                {
                    this._assignments.Remove(lu);
                }
            }
        }

        public void ReleaseLu(string luString)
        {
            int lu;

            if(!string.IsNullOrWhiteSpace(luString))
            {
                lock(this._lockObject)
                {
                    bool result = int.TryParse(luString, out lu);
                    if(result)
                    {
                        this.ReleaseLu(lu);
                    }
                }
            }
        }

        private bool isReserved(int lu)
        {
            bool result;

            // ReserveLu never hands out negative values or the numbers listed here.
            switch(lu)
            {
                case 0:
                case 15:
                case 17:
                case 18:
                case 14:
                case 199:
                    {
                        result = true;
                    }
                    break;

                default:
                    {
                        if(lu < 0)
                        {
                            result = true;
                        }
                        else
                        {
                            result = false;
                        }
                    }
                    break;
            }
            
            return result;
        }
    }
}
