using System;
using System.Collections.Generic;
using System.Linq;
using Agilent.ACE2.CommonUtilities;

namespace Agilent.ACE2.Shared
{
    /// <summary>
    /// This class is a limited version of the AceModel class.  This class is used to synchronize the IO User Model 
    /// among processes
    /// </summary>
    public class AceModelRestricted
    {
        protected List<ModelElement> _allElementList = new List<ModelElement>();
        protected object _lock = new object();
        protected bool _remotelyShared = false;

        /// <summary>
        /// Init a new instance of AceModelRestricted
        /// </summary>
        public AceModelRestricted()
        {
        }
        /// <summary>
        /// Gets a value indicating if the local model has dirty model elements, which means they are out of sync wth the remote model
        /// </summary>
        public bool DirtyResources
        {
            get
            {
                lock (_lock)
                {
                    bool dirty = false;
                    IEnumerable<ModelElement> dirtyResources = _allElementList.Where(v => v.Dirty);
                    if (dirtyResources.Count() > 0)
                    {
                        dirty = true;
                    }
                    return dirty;
                }
            }
        }

        public bool NewResources
        {
            get
            {
                lock (_lock)
                {
                    IEnumerable<ModelElement> newResources = _allElementList.Where(v => v.New);
                    if (newResources.Count() == 0)
                    {
                        return false;
                    }
                    return true;
                }
            }
        }
        /// <summary>
        /// Gets the count of the total number of elements in the user model
        /// </summary>
        public int Count
        {
            get
            {
                lock (_lock)
                {
                    int count = _allElementList.Count;
                    return count;
                }
            }
        }
        /// <summary>
        /// Gets a list of selected model components registered with the Io User Model
        /// </summary>
        public ModelSystem[] SystemElement
        {
            get
            {
                lock (_lock)
                {
                    return (from s in _allElementList
                            where s is ModelSystem
                            select (ModelSystem)s).ToArray();
                }
            }
            set
            {
                lock (_lock)
                {
                    if (value != null)
                    {
                        foreach (ModelSystem system in value)
                        {
                            this.AddElement(system);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Used to indicate that this model is connected to a shared remote user model
        /// This will affect how some commands are processed.  Such as Add(Modelelement) or SetDirty
        /// </summary>
        public bool RemotelyShared
        {
            get { return _remotelyShared; }
            set
            {
                _remotelyShared = value;
                foreach (var m in GetInterfaces())
                {
                }
            }
        }

        public bool ContainsElement(ModelElement element)
        {
            if (element == null)
            {
                return false;
            }
            var matchedElement = this.FindElement(element);
            if (matchedElement != null) { return true; }
            return false;
        }

        public bool ContainsEquivalentElement(ModelElement element)
        {
            if (element == null)
            {
                return false;
            }
            var matchedElement = this.FindEquivalentElement(element);
            if (matchedElement != null) { return true; }
            return false;
        }
        public bool ContainsVisaName(string key)
        {
            lock (_lock)
            {
                {
                    if (string.IsNullOrEmpty(key))
                    {
                        return false;
                    }
                    int count = _allElementList.Where(f => f.VisaNameMatches(key)).Count();
                    return (count > 0) ? true : false;
                }
            }
        }
        /// <summary>
        /// Find a model element based on it's Visa Name
        /// <param name="key">Visa Name  </param>
        /// </summary>
        public ModelElement FindElementByVisaName(string key)
        {
            lock (_lock)
            {
                if (string.IsNullOrEmpty(key))
                {
                    return null;
                }
                ModelElement result = null;

                var foundElement = _allElementList.Where(e => (e.VisaNameMatches(key)));
                result = foundElement.FirstOrDefault();
                return result;
            }
        }
        /// <summary>
        /// Find a model element based on it's PersistentId
        /// <param name="key">Persistent Id  </param>
        /// </summary>
        public ModelElement FindElementById(string key)
        {
            lock (_lock)
            {
                if (string.IsNullOrEmpty(key))
                {
                    return null;
                }
                ModelElement result = null;

                var foundElement = _allElementList.Where(e => (e.PersistentId == key));
                result = foundElement.FirstOrDefault();
                return result;
            }
        }
        /// <summary>
        /// Find a model element based on it's PersistentId
        /// <param name="element">Element whose PersistentId is looked up  </param>
        /// </summary>
        public ModelElement FindElement(ModelElement element)
        {
            lock (_lock)
            {
                if (element == null)
                {
                    return null;
                }
                // Search by persistent id
                if (!string.IsNullOrEmpty(element.PersistentId))
                {
                    return FindElementById(element.PersistentId);
                }
                return null;
            }

        }
        public List<ModelElement> FindAllMatchingElements(ModelElement element)
        {
            lock (_lock)
            {
                List<ModelElement> result = _allElementList.Where(e => (e.Equals(element))).ToList<ModelElement>();

                return result;
            }
        }
        public ModelElement FindEquivalentElement(ModelElement element)
        {
            lock (_lock)
            {
                if (element == null)
                {
                    return null;
                }
                
                var equivElement = _allElementList.Where(e => (e.IsEquivalent(element)));
                ModelElement result = equivElement.FirstOrDefault();
                return result;
            }

        }
        /// <summary>
        /// Add an element to the user model. This will automatically replace existing instances
        /// </summary>
        protected void AddElement(ModelElement element)
        {
            if (element == null)
            {
                return;
            }
            try
            {
                lock (_lock)
                {
                    // Is there an identical element alreay in the user model.
                    ModelElement otherElement = FindEquivalentElement(element);
                    if (otherElement != null)
                    {
                        // Yes, remove it.
                        DeleteElement(element, null);
                    }

                    // Add the element.
                    _allElementList.Add(element);
                }
            }
            catch (Exception e)
            {
                throw new ApplicationException(string.Format("Error adding element with key: {0}", element.VisaName), e);
            }
        }
        /// <summary>
        /// Delete an element from the IO User Model
        /// </summary>
        /// <param name="element"></param>
        protected void DeleteElement(ModelElement element, AceModelRestricted removedModel)
        {
            lock (_lock)
            {
                if (element == null)
                {
                    return;
                }
                ModelElement lookupElement = FindEquivalentElement(element);
                if (lookupElement == null)
                {
                    return;
                }
                this.DeleteElementAndChildren(lookupElement, removedModel);
            }
        }
        protected List<ModelElement> BindParentLinks()
        {
            List<ModelElement> orphans = new List<ModelElement>();
            foreach (ModelElement element in this.GetAllElements())
            {
                if (element.Parent == null && !string.IsNullOrEmpty(element.ParentId))
                {
                    element.Parent = GetParent(element);
                    if (element.Parent == null)
                        orphans.Add(element);
                }
            }
            return orphans;
        }
        /// <summary>
        /// Get an array of children for a particular element in an individaul agent's resource table
        /// </summary>
        /// <param name="element">Element to to get the elements for</param>
        /// <returns>The requested ModelElements</returns>
        public ModelElement[] GetChildren(ModelElement element)
        {
            lock (_lock)
            {
                if (element == null)
                {
                    return new ModelElement[0];
                }
                var childElement = this.GetAllElements().Where(e => element.ElementIsMyChild(e));
                ModelElement[] childrenArray = childElement.ToArray();
                return childrenArray;
            }
        }
        protected void ReplaceElement(ModelElement newElement)
        {
            lock (_lock)
            {
                if (_allElementList.Contains(newElement))
                {
                    _allElementList.Remove(newElement);
                    _allElementList.Add(newElement);
                }
            }
        }

        public ModelElement GetParent(ModelElement element)
        {
            return GetParent(element.ParentId);
        }
        public ModelElement GetParent(string parentId)
        {
            if (string.IsNullOrEmpty(parentId))
            {
                return null;
            }
            var linqOnAllElementsInApp = GetAllElements();
            var parent = linqOnAllElementsInApp.Where(e => e.PersistentId.Equals(parentId, StringComparison.InvariantCultureIgnoreCase));
            ModelElement parentElement = parent.FirstOrDefault();
            return parentElement;
        }
        /// <summary>
        /// Get a list of all ModelElements (which normally correspond to Resource Table rows in a user .io file)
        /// </summary>
        /// <returns>A list of ModelElements in the User Model</returns>
        public ModelElement[] GetAllElements()
        {
            lock (_lock)
            {
                return _allElementList.ToArray();
            }
        }
        /// <summary>
        /// Get a list of all Interface Elements registered with the ACE2 Agent 
        /// </summary>
        /// <returns>A list of IO Technology/LAN .. etc containers</returns>
        public ModelElement[] GetInterfaces()
        {
            lock (_lock)
            {
                return AllMatchingElementTypes("Interface");
            }
        }
        /// <summary>
        /// Returns a list of all ModeElements in the current user model that represent instruments
        /// </summary>
        /// <returns>A list of all instruments in the user model</returns>
        public ModelElement[] GetDevices()
        {
            lock (_lock)
            {
                return AllMatchingElementTypes("Instrument");
            }
        }
        /// <summary>
        /// Returns a list of all ModeElements in the current user model that represent chassis
        /// </summary>
        /// <returns>A list of all chassis in the user model</returns>
        public ModelElement[] GetChassis()
        {
            lock (_lock)
            {
                return AllMatchingElementTypes("Chassis");
            }
        }
        /// <summary>
        /// Returns a list of all ModeElements in the current user model that represent lxi or otherwise non traditional devices
        /// </summary>
        /// <returns>A list of lxi devices in the user model</returns>
        public ModelElement[] GetNonTraditionalDevices()
        {
            lock (_lock)
            {
                return AllMatchingElementTypes("SDI");
            }
        }

        /// <summary>
        /// Gets the list of all Elements registered with the IO user model of a specified interface type
        /// </summary>
        /// <returns>A list of elements of the specified type</returns>
        public ModelElement[] GetInterfacesOfVisaType(VisaInterfaceType interfaceType)
        {
            lock (_lock)
            {
                return GetInterfacesOfVisaType(VisaInfo.GetVisaInterfaceTypeString(interfaceType));
            }
        }

        /// <summary>
        /// Gets the list of all Elements registered with the IO user model of a specified interface type
        /// </summary>
        /// <returns>A list of elements of the specified type</returns>
        public ModelElement[] GetInterfacesOfVisaType(string interfaceName)
        {
            lock (_lock)
            {
                var allOfType = from d in GetInterfaces()
                                where (d.VisaName.StartsWith(interfaceName, StringComparison.InvariantCultureIgnoreCase))
                                select d;
                return allOfType.ToArray<ModelElement>();
            }
        }

        /// <summary>
        /// Returns all ModeElements in the IO elements model of some Visa Type (i.e us GPIB, us HisLan..etc)
        /// </summary>
        /// <returns>A List of elements of the parent type requested</returns>
        public ModelElement[] GetDevicesOfVisaType(VisaInterfaceType parentType)
        {
            lock (_lock)
            {
                string typeCode = parentType.ToString();
                var allOfType = from d in GetDevices()
                                where (d.VisaName.StartsWith(typeCode, StringComparison.InvariantCultureIgnoreCase))
                                select d;
                return allOfType.ToArray<ModelElement>();
            }
        }
        /// <summary>
        /// Returns a sub model containing the element's descendants
        /// </summary>
        /// <param name="element">The element to look for</param>
        /// <returns>A new IO user model containing all of the elements descendants</returns>
        protected AceModelRestricted GetSubmodel(ModelElement element)
        {
            lock (_lock)
            {
                AceModelRestricted submodel = new AceModelRestricted();
                submodel.RemotelyShared = this.RemotelyShared;
                if (element == null)
                {
                    return submodel;
                }
                this.GetSubModel(element, submodel);
                return submodel;
            }
        }
        /// <summary>
        /// Get a list of the elements that have no parent. These are the root level elements
        /// </summary>
        /// <returns></returns>
        public ModelElement[] GetRootElements()
        {
            lock (_lock)
            {
                var rootElements = from v in _allElementList
                                   where string.IsNullOrEmpty(v.ParentId)
                                   select v;
                ModelElement[] testArray = rootElements.ToArray<ModelElement>();
                return testArray;

            }
        }
        /// <summary>
        /// Return an array of ModelElements that this agent has added for the specified agent
        /// </summary>
        /// <param name="agentName"></param>
        /// <returns></returns>
        public ModelElement[] GetElementsForAgent(string agentName)
        {
            lock (_lock)
            {
                var oneAgentElements = _allElementList.Where(i => i.AgentName == agentName).ToArray<ModelElement>();
                return oneAgentElements;
            }
        }
        /// <summary>
        /// This function exists to return an array of ModelElements of a particular type.
        /// This exists to avoid lock callback recursion
        /// </summary>
        /// <param name="elementType"></param>
        /// <returns></returns>
        private ModelElement[] AllMatchingElementTypes(string elementType)
        {
            lock (_lock)
            {
                var list = from i in _allElementList
                           where i.ElementType == elementType
                           select i;
                ModelElement[] newModelElement = list.ToArray<ModelElement>();
                return newModelElement;
                }
        }
        /// <summary>
        /// This function removes an element from the current agents model build
        /// </summary>
        /// <param name="element">element to delete</param>
        /// <param name="modelDeleted">The model object where the element should now be placed</param>
        protected void DeleteElementAndChildren(ModelElement element, AceModelRestricted modelDeleted)
        {
            lock (_lock)
            {
                if (element == null)
                {
                    return;
                }
                ModelElement lookupElement = FindEquivalentElement(element);
                if (lookupElement == null)
                {
                    return;
                }
                try
                {
                    // Get the children elements and delete them.
                    ModelElement[] childElements = GetChildren(lookupElement);
                    foreach (ModelElement child in childElements)
                    {
                        DeleteElementAndChildren(child, modelDeleted);
                    }
                    // Do another lookup here because it's posible that the element has been
                    // deleted by other swimlanes... possible but not expected.
                    lookupElement = FindEquivalentElement(element);
                    if (lookupElement == null)
                    {
                        return;
                    }
                    ModelElement oldElement = lookupElement;
                    // Remove the element.
                    _allElementList.Remove(lookupElement);
                    if (modelDeleted != null)
                    {
                        modelDeleted.AddElement(oldElement);
                    }
                }
                catch (Exception ex)
                {
                    string message = ex.Message;
                }
            }
        }
        /// <summary>
        /// This function gets a sub-model that contains a model element and all child elements
        /// </summary>
        /// <param name="element">The element to be included</param>
        /// <param name="model"></param>
        protected void GetSubModel(ModelElement element, AceModelRestricted model)
        {
            if (this.ContainsElement(element))
            {
                ModelElement copiedElement = this.FindEquivalentElement(element);
                model.AddElement(copiedElement);
                IEnumerable<ModelElement> childelements = GetChildrenByVisaNameEnumerable(element);
                foreach (var v in childelements)
                {
                    GetSubModel(v, model);
                }

            }
        }
        protected IEnumerable<ModelElement> GetChildrenByVisaNameEnumerable(ModelElement element)
        {
            string key = element.VisaName;
            IEnumerable<ModelElement> childelements = _allElementList.Where(v => element.ElementIsMyChild(v));
            return childelements;

        }
    }
}
