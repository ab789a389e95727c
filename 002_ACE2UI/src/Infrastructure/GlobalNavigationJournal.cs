/*
 * Keeps shown screens on a stack: RecordNavigation pushes, GoBack pops the current record and
 * returns the new top, and both raise PropertyChanged named "CanGoBack" so listeners re-query.
 */
using System.Collections.Generic;
using System.ComponentModel;
using ACE2_UI.Interface_Definitions;

namespace ACE2_UI.Infrastructure
{
    // Track the stack of viewmodels we are showing in the main area
    // Each time a new viewmodel is requested it is pushed onto the stack
    // When the back button is pressed the current viewmodel is popped from the stack
    // then the top item of the stack is shown

    // increases memory usage as all viewmodels are retained

    public class GlobalNavigationJournal : IGlobalNavigationJournal, INotifyPropertyChanged
    {
        /// <summary>
        /// The top record is the screen currently shown.
        /// </summary>
        private Stack<NavigationRecord> _stack = new Stack<NavigationRecord>();

        public void RecordNavigation(NavigationRecord nav)
        {
            _stack.Push(nav);
            OnNotifyPropertyChanged("CanGoBack");
        }

        public NavigationRecord GoBack()
        {
            NavigationRecord navToShow = null;
            if (_stack.Count > 0)
            {
                navToShow = _stack.Pop();
            }
            // With records A,B: B is popped and A is peeked and returned, staying on the stack.
            // With only A: A is popped and returned, leaving the stack empty. An empty stack
            // returns null.
            if (_stack.Count > 0)
            {
                navToShow = _stack.Peek();
            }

            OnNotifyPropertyChanged("CanGoBack");
            return navToShow;
        }

        public bool CanGoBack()
        {
            // Needs two records, since the top one is the current screen.
            if (_stack.Count > 1)
                return true;
            return false;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnNotifyPropertyChanged(string name = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
