/*
 * Turns a flat list of chassis into a tree of bindable nodes, and navigates ChassisDetailRegion
 * when a node is selected. HierarchicalChassisTree first builds all nodes keyed by chassis number,
 * then attaches each one to its parent or to the root list. On selection, a node reads the static
 * ChassisNavBarViewModel.SelectedDetailView, so the page shown is whichever one the side bar chose
 * last. A caller can ask for a particular instrument through SelectContext, which is used by the
 * next navigation only.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using ACE2_UI.Model;
using ACE2_UI.Modules.ChassisNavBarModule;
using Microsoft.Practices.Prism;
using Microsoft.Practices.Prism.Regions;
using Microsoft.Practices.ServiceLocation;

namespace ACE2_UI.Modules.ChassisModule
{
    /// <summary>What a chassis selection asks the detail page to show: the chassis, and the instrument in it if any.</summary>
    public class ChassisSelectedContext
    {
        public int ChassisNumber { get; set; }
        public string InstrumentId { get; set; }
    }

    /// <summary>
    /// One node of the chassis tree. Selecting it shows the detail page chosen in the chassis side bar for this
    /// chassis in ChassisDetailRegion.
    /// </summary>
    public class HierarchicalChassis : INotifyPropertyChanged
    {
        private bool _isSelected;

        /// <summary>
        /// The chassis values are copied into the node once; later changes to the Chassis object do
        /// not reach this node.
        /// </summary>
        public HierarchicalChassis(Chassis chassis)
        {
            ChassisNumber = chassis.ChassisNumber;
            Manufacturer = chassis.Manufacturer;
            Model = chassis.Model;
            SerialNumber = chassis.SerialNumber;
            PciBusNumberList = chassis.PciBusNumberList;
            Children = new ObservableCollection<HierarchicalChassis>();
        }

        public int ChassisNumber { get; private set; }
        public string Manufacturer { get; private set; }
        public string Model { get; private set; }
        public string SerialNumber { get; private set; }
        public string PciBusNumberList { get; private set; }
        public ObservableCollection<HierarchicalChassis> Children { get; private set; }
        public ChassisSelectedContext SelectContext { get; set; }

        public string DisplayName
        {
            // For example, chassis 2 of maker M, model X shows as "2: M X".
            get { return string.Format("{0}: {1} {2}", ChassisNumber, Manufacturer, Model); }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                // Re-selecting an already selected node still navigates when a SelectContext is
                // pending, so a request for a specific instrument is honoured without a selection
                // change. Without a context, the repeated set does nothing and raises no event.
                if (_isSelected == value)
                {
                    if (value && SelectContext != null)
                    {
                        ShowDetail();
                    }
                    return;
                }
                _isSelected = value;
                OnPropertyChanged("IsSelected");
                if (value)
                {
                    ShowDetail();
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void ShowDetail()
        {
            var query = new UriQuery();
            query.Add("ChassisNumber", ChassisNumber.ToString());
            if (SelectContext != null && !string.IsNullOrEmpty(SelectContext.InstrumentId))
            {
                query.Add("InstrumentId", SelectContext.InstrumentId);
            }
            // The context is cleared before navigating so that it applies to one navigation only;
            // a later plain selection shows the chassis without the instrument.
            SelectContext = null;
            // The query is appended to the page's full type name, e.g. the chosen page name
            // followed by "?ChassisNumber=3&InstrumentId=...". The region uses that name to find
            // the registered page.
            var uri = new Uri(ChassisNavBarViewModel.SelectedDetailView + query, UriKind.Relative);
            ServiceLocator.Current.GetInstance<IRegionManager>().RequestNavigate("ChassisDetailRegion", uri);
        }

        private void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
    }

    /// <summary>
    /// The chassis as a forest: a chassis whose ParentNumber names another chassis of the list is that chassis's
    /// child; the others are roots. Children are ordered by chassis number.
    /// </summary>
    public class HierarchicalChassisTree
    {
        public HierarchicalChassisTree(ReadOnlyCollection<Chassis> chassis)
        {
            // Nodes are keyed by chassis number, so ToDictionary throws if the list holds the same
            // number twice. Each number must appear only once.
            var nodes = chassis.OrderBy(c => c.ChassisNumber).ToDictionary(c => c.ChassisNumber, c => new HierarchicalChassis(c));
            var roots = new List<HierarchicalChassis>();
            foreach (Chassis c in chassis.OrderBy(c => c.ChassisNumber))
            {
                HierarchicalChassis parent;
                // A chassis becomes a root when its parent number is its own or names no chassis
                // in the list. For example, chassis 1 with parent 1 and chassis 2 with parent 1
                // give root 1 with child 2. The loop runs in number order, so every children list
                // is in number order too.
                if (c.ParentNumber != c.ChassisNumber && nodes.TryGetValue(c.ParentNumber, out parent))
                {
                    parent.Children.Add(nodes[c.ChassisNumber]);
                }
                else
                {
                    roots.Add(nodes[c.ChassisNumber]);
                }
            }
            ChassisTree = roots;
        }

        public List<HierarchicalChassis> ChassisTree { get; private set; }
    }
}
