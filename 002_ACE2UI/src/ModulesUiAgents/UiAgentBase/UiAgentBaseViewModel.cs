using Agilent.Ccl.Ui_Client;
using Agilent.Tlo.Kf.Comm;
using ACE2_UI.Interface_Definitions.UiAgent;
using ACE2_UI.Services;
using ACE2_UI.UI;
using ACE2_UI.Utilities;
using ACE2_UI.Modules.MainNavBarModule;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows.Input;
using ACE2_UI.Properties;
using System.Threading;
using Agilent.ACE2.SharedNames;
using System.Windows;
using Microsoft.Practices.Prism;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Regions;
using Microsoft.Practices.Prism.Logging;
using Microsoft.Practices.Unity;
using Microsoft.Practices.Prism.Events;
using ACE2_UI.Model;
using ACE2_UI.Infrastructure.Commands;
using ACE2_UI.Infrastructure;

namespace ACE2_UI.ModulesUiAgents.UiAgentBase
{
    public class UiAgentBaseViewModel : CommonUIViewModelBase, IUiEditFormViewModel
    {
        //Variables 

        #region Variables

        #region Instance Data Variables

        protected IUnityContainer _container;
        protected Ace2ApiServiceModule _api;
        protected ILoggerFacade _log;
        private IEventAggregator _eventAggregator;

        private string _deviceName = string.Empty;
        protected string _agentName = string.Empty;
        private string _submitVisaAddress;
        protected ACE2_UI.Utilities.EditableProperties _editData = new ACE2_UI.Utilities.EditableProperties();
        private bool _initialized;
        private bool mHasInputError;
        private Action _navigateBackAction;
        private string _testMessage = string.Empty;
        private string _testIdentity = string.Empty;
        #endregion

        #region UI Data Variables

        private string _generatedVisaAddress = string.Empty;
        private string _header = string.Empty;
        private ObservableCollection<string> _availableVisaIds = new ObservableCollection<string>();
        private ObservableCollection<string> _availableSiclIds = new ObservableCollection<string>();
        private ObservableCollection<string> _availableLus = new ObservableCollection<string>();

        #endregion

        #endregion
        //Properties 

        #region Properties

        #region Instance Data Properties

        public object FooterContent
        { 
            get 
            { 
                return IsEdit() ? 
                    Application.Current.TryFindResource("Ace.GotoDeleteAcceptCancel.ConfirmBar") : 
                        Application.Current.TryFindResource("Accl.Extensible.AcceptCancel.ConfirmBar"); 
            } 
        }

        public ICommand TestInstrumentCommand { get; protected set; }

        public virtual bool HasInputError { 
            get 
            { 
                return mHasInputError; 
            } 
            set 
            { 
                if (mHasInputError != value)
                {
                    mHasInputError = value;
                    this.AcceptCommand.RaiseCanExecuteChanged();
                    OnPropertyChanged("HasInputError");
                }
            } }

        #endregion

        #region UI Data Properties

        public bool IsEditMode { get { return IsEdit(); } }

        public string TestMessage
        {
            get
            {
                return _testMessage;
            }

            protected set
            {
                _testMessage = value;
                this.OnPropertyChanged("TestMessage");
            }
        }

        public string TestIdentity
        {
            get
            {
                return _testIdentity;
            }

            protected set
            {
                _testIdentity = value;
                this.OnPropertyChanged("TestIdentity");
            }
        }

        public string GeneratedVisaAddress
        {
            get
            {
                return _generatedVisaAddress;
            }

            protected set
            {
                _generatedVisaAddress = value;
                this.OnPropertyChanged("GeneratedVisaAddress");
            }
        }

        public string VisaInterfaceId
        {
            get
            {
                return _editData.GetString("VisaName");
            }

            set
            {
                if (value == null)
                {
                    return;
                }

                _editData.SetString("VisaName", value);
                this.SetDirty();
                this.OnPropertyChanged("VisaInterfaceId");

                // update
                this.GeneratedVisaAddress = this.GenerateVisaAddress();
                this.ResetTestMessage();
                this.UpdateTestStatus();
            }
        }

        public string SiclInterfaceId
        {
            get
            {
                return _editData.GetString("Name");
            }

            set
            {
                if (value == null)
                {
                    return;
                }

                _editData.SetString("Name", value);
                this.SetDirty();
                this.OnPropertyChanged("SiclInterfaceId");
            }
        }

        public string LogicalUnit
        {
            get
            {
                return _editData.GetString("LU");
            }

            set
            {
                if (value == null)
                {
                    return;
                }

                _editData.SetString("LU", value);
                this.SetDirty();
                this.OnPropertyChanged("LogicalUnit");
            }
        }

        public string Header
        {
            get
            {
                return _header;
            }

            set
            {
                if (_header != value)
                {
                    _header = value;
                    OnPropertyChanged("Header");
                }
            }
        }

        public bool Initialized
        {
            get
            {
                return _initialized;
            }

            set
            {
                if (_initialized != value)
                {
                    _initialized = value;
                    OnPropertyChanged("Initialized");
                }
            }
        }

        public ObservableCollection<string> AvailableVisaIds
        {
            get
            {
                return _availableVisaIds;
            }

            protected set
            {
                _availableVisaIds = value;
                this.OnPropertyChanged("AvailableVisaIds");
            }
        }

        public ObservableCollection<string> AvailableSiclIds
        {
            get
            {
                return _availableSiclIds;
            }

            protected set
            {
                _availableSiclIds = value;
                this.OnPropertyChanged("AvailableSiclIds");
            }
        }

        public ObservableCollection<string> AvailableLus
        {
            get
            {
                return _availableLus;
            }

            protected set
            {
                _availableLus = value;
                this.OnPropertyChanged("AvailableLus");
            }
        }

        #endregion

        #endregion
        //Constructor 

        #region Init
        public UiAgentBaseViewModel(IUnityContainer container, Ace2ApiServiceModule api, ILoggerFacade log, IEventAggregator eventAggregator)
        {
            _container = container;
            _api = api;
            _log = log;
            _eventAggregator = eventAggregator;
            this.CreateBaseCommands();
        }

        #endregion
        //Public Methods 

        #region Properties

        public ACE2_UI.Services.Ace2ApiServiceModule Api
        {
            get { return _api; }
        }

        public IEventAggregator EventAggregator
        {
            get { return _eventAggregator; }
        }
        public ACE2_UI.Utilities.EditableProperties EditData
        {
            get { return _editData; }
        }

        public ILoggerFacade Log
        {
            get { return _log; }
        }
        #endregion

        #region public Methods

        public virtual void LocalInit()
        {
            Initialized = false;
            ResetTestMessage();
            Initialized = true;
            OnPropertyChanged("");
        }

        #endregion

        #region Virtual Methods

        public virtual string GenerateVisaAddress()
        {
            string temp = string.Empty;
            return temp;
        }

        /// <summary>
        /// Determine whether we're adding (state==false) or editing (state==true)
        /// </summary>
        /// <returns>the determined state</returns>
        public virtual bool IsEdit()
        {
            bool what = _deviceName.Contains("::");
            return what;
        }

        /// <summary>
        /// Perform the test instrument command
        /// </summary>
        public virtual void DoTestInstrument()
        {
            TestDevice();
        }

        /// <summary>
        /// Detemine if the DoTestInstrument command can be executed
        /// </summary>
        /// <returns>true if DoTestInstrument can execute</returns>
        public virtual bool CanTestInstrument()
        {
            return true;
        }

        public override void DoCancel()
        {
            base.DoCancel();
            ClearForm();
            GetData();
            // dirty may be on after cancel due to data template coming back up, so need to silence it.
            this.SetClean();
        }

        public override void DoAccept()
        {
            _submitVisaAddress = GenerateVisaAddress();
            if (SaveData())
            {
                MarkStartInNotificationWindow(_submitVisaAddress);
                base.DoAccept();
                GetData();
            }
            else
            {
                _submitVisaAddress = null;
                if (AcceptState == AcceptStates.Failed && AcceptMessage.Length > 0)
                    NotificationText = AcceptMessage;
                SetClean();
            }
        }

        public override bool CanDoAccept()
        {
            return base.CanDoAccept() && !HasInputError;
        }

        public override void DoGotoInstrument()
        {
            string addr = GetPropertyDataString("VisaAddress");
            GlobalCommands.GotoInstrumentCommand.Execute(addr);
        }

        public override bool CanDoGotoInstrument()
        {
            if (!base.CanDoGotoInstrument())
            {
                return false;
            }
            string addr = GetPropertyDataString("VisaAddress");
            return GlobalCommands.GotoInstrumentCommand.CanExecute(addr);
        }

        protected override void OnHideNotification()
        {
            if (!string.IsNullOrEmpty(_submitVisaAddress) && !IsEdit())
            {
                UiModel uiModel = _container.Resolve<UiModel>();
                if (uiModel != null)
                {
                    string deviceId = _submitVisaAddress;
                    Address newAddr = uiModel.GetAddress(_submitVisaAddress);
                    // Ensure that it only happens once
                    _submitVisaAddress = null;

                    IRegionManager regionManager = _container.Resolve<IRegionManager>();
                    // default uri: Instruments level selected, but no instrument address
                    UriQuery uriQuery = new UriQuery();
                    uriQuery.Add("Level1", "Instruments");
                    // since the update is successful, the device should  be now in the UiModel's cache
                    uriQuery.Add("Item", newAddr == null ? deviceId : newAddr.Id);
                    Uri uri = new Uri(typeof(MainNavBarView).FullName + uriQuery.ToString(), UriKind.Relative);
                    regionManager.RequestNavigate("NavBarRegion", uri);
                }
            }
        }

        public virtual void DoNavigateBack()
        {
            if (_navigateBackAction != null)
                _navigateBackAction();
        }

        public virtual void UpdateTestStatus()
        {
            if (TestInstrumentCommand as DelegateCommand != null)
            {
                (TestInstrumentCommand as DelegateCommand).RaiseCanExecuteChanged();
            }
        }

        public override void SetClean()
        {
            base.SetClean();
            UpdateTestStatus();
        }

        public override void SetDirty()
        {
            base.SetDirty();
            UpdateTestStatus();
        }
        #endregion

        #region Interface EditView Methods

        /// <summary>
        /// Gets and Sets the enode name for the device we will be adding or modifying depending on the mode
        /// </summary>
        public string DeviceName
        {
            get
            {
                return _deviceName;
            }
            set
            {
                _deviceName = value;
                OnPropertyChanged("DeviceName");
            }
        }
        /// <summary>
        /// Gets and Sets the enode name for the agent to which we're performing add or modify
        /// </summary>
        public string AgentName
        {
            get
            {
                return _agentName;
            }
            set
            {
                _agentName = value;
                OnPropertyChanged("AgentName");
            }
        }

        /// <summary>
        /// Determines where the user has changed the data in the UI
        /// </summary>
        /// <returns>True if the user has modified data, false otherwise</returns>
        public bool DataIsModified()
        {
            return IsDirty();
        }

        /// <summary>
        /// Resets the private data structures to new instances and obtains new data from the Agent main Module.
        /// </summary>
        public void GetData()
        {
            if (string.IsNullOrEmpty(DeviceName))
            {
                var warning = string.Format("GetData skipped in UiAgentBaseViewModel because DeviceName is empty, Agent: {0}", AgentName);
                if (_log != null)
                    _log.Log(warning, Category.Exception, Priority.Medium);
                ClearForm();
                return;
            }

            try
            {
                ArgMap results = null;
                if (IsEdit())
                {
                    results = FetchManualEditParameters();
                }
                else
                {
                    results = FetchManualAddParameters();
                }

                // Verify the the result came from agent
                if (results != null)
                {
                    _editData = new ACE2_UI.Utilities.EditableProperties(results);
                    this.LocalInit();
                    this.SetClean();
                }
                else
                {
                    ClearForm();
                }

            }
            catch (Exception ex)
            {
                ClearForm();
                var warning = string.Format("Exception trapped in UiAgentBaseViewModel.GetData, Agent: {0}, Device: {1}\n{2}", AgentName, DeviceName, ex.Message);
                if (_log != null)
                    _log.Log(warning, Category.Exception, Priority.Medium);
                return;
            }
        }

        /// <summary>
        /// Takes the data collected in the private local arg map and passes to the Agent Main Via API COmmands
        /// </summary>
        public bool SaveData()
        {
            if (string.IsNullOrEmpty(DeviceName))
                return false;

            // Always re-do this, just in case the user's saved the page in the case of multiple interface ids being used by the views
            GeneratedVisaAddress = GenerateVisaAddress();
            _editData.PropertiesAsArgMap["VisaAddress"] = GeneratedVisaAddress;

            var success = true;
            try
            {
                if (_log != null)
                    _log.Log(string.Format("Doing AddOrUpdateManualDevice of {0}", GeneratedVisaAddress), Category.Debug, Priority.Low);
                object results = _api.AddOrUpdateManualDevice(_agentName, _deviceName, _editData.PropertiesAsArgMap); ;
                if (results is ArgMap)
                {
                    if (_log != null)
                        _log.Log(string.Format("AddOrUpdateManualDevice of {0} completed successfully", GeneratedVisaAddress), Category.Debug, Priority.Low);
                    AcceptState = AcceptStates.Success;
                }
                else
                {
                    if (_log != null)
                        _log.Log(string.Format("AddOrUpdateManualDevice of {0} returned error code {1}", GeneratedVisaAddress, results.ToString()), Category.Debug, Priority.Low);
                    AcceptState = AcceptStates.Failed;
                    success = false;
                    string errStr = results as string;
                    if (!string.IsNullOrEmpty(errStr))
                    {
                        // well known error strings go here
                        if (errStr == "The required host interface is missing")
                        {
                            AcceptMessage = Properties.Resources.Error_ManualAddRemoteInterfaceIdMissing;   
                        }
                        else
                        {
                            AcceptMessage = Properties.Resources.Error_ManualAddError;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AcceptState = AcceptStates.Failed;
                success = false;
                AcceptMessage = Properties.Resources.Error_ExceptionOnSave;
                if (_log != null)
                {
                    string errMsg = string.Format(SR.GetString("ErrorSaveDataFormat"), _agentName, DeviceName, ex.Message);
                    _log.Log(errMsg, Category.Exception, Priority.Medium);
                }
            }
            return success;
        }

        /// <summary>
        /// Called when the Cancel button is pushed on the uic, do Cancel specific commands
        /// </summary>
        public void Cancel()
        {
            DoCancel();
        }

        /// <summary>
        /// Resets the edit data and the displayed test results
        /// </summary>
        public void ClearForm()
        {
            _editData = new ACE2_UI.Utilities.EditableProperties();
            GeneratedVisaAddress = string.Empty;
            ResetTestMessage();
            SetClean();
            OnPropertyChanged("");
        }

        /// <summary>
        /// Stores the action that allows us to move back between pages.
        /// </summary>
        /// <param name="action">The action used to move back between pages</param>
        public void NavigateBack(Action action)
        {
            _navigateBackAction = action;
        }

        #endregion

        #region Data Access Methods

        /// <summary>
        /// Fetch the parameters for manual add from the agent
        /// </summary>
        /// <returns>An arg map of edit parameters</returns>
        public ArgMap FetchManualAddParameters()
        {
            object results = _api.GetManualAddParameters(_agentName, _deviceName);
            if (results is ArgMap)
            {
                return results as ArgMap;
            }
            else
            {
                if (_log != null)
                {
                    string errMsg = results as string;
                    if (!string.IsNullOrEmpty(errMsg))
                    {
                        _log.Log(string.Format(SR.GetString("ErrorCannotObtainDataFormat"), _deviceName, errMsg), Category.Warn, Priority.Low);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Invoke the API to attempt to retrieve the manual edit data.
        /// </summary>
        /// <returns>An arg map of edit parameters</returns>
        public ArgMap FetchManualEditParameters()
        {
            object results = _api.GetManualEditParameters(_agentName, _deviceName);
            if (results is ArgMap)
            {
                return results as ArgMap;
            }
            else
            {
                if (_log != null)
                {
                    string errMsg = results as string;
                    if (!string.IsNullOrEmpty(errMsg))
                    {
                        _log.Log(string.Format(SR.GetString("ErrorCannotObtainDataFormat"), _deviceName, errMsg), Category.Warn, Priority.Low);
                    }
                }
            }
            return null;
        }


        public void TestDevice()
        {
            if (string.IsNullOrEmpty(DeviceName))
                return;

            try
            {
                TestMessage = ACE2_UI.Properties.Resources.LabelTestStatus_Testing;
                TestIdentity = string.Empty;

                Thread.Sleep(50);
                _api.VerifyDeviceManuallyAsync(_agentName, _deviceName, _editData.PropertiesAsArgMap,
                (ArgMap arg) =>
                {
                    if (arg != null)
                    {
                        if (arg.GetString("VerifyStatus", null).Equals(Agilent.ACE2.SharedNames.Ace2ApiConstants.DisplayState_Failed))
                        {
                            string msg = arg.GetString("VerifyDetails", null);
                            TestMessage = string.Format(ACE2_UI.Properties.Resources.LabelTestStatus_Failed, msg);
                            TestIdentity = string.Empty;
                        }
                        else
                        {
                            TestMessage = ACE2_UI.Properties.Resources.LabelTestStatus_Verified;
                            TestIdentity = arg.GetString("VerifyIdentity", null);
                        }
                    }
                },
                (string msg) =>
                {
                    if (msg.ToUpperInvariant().Contains("TIMEOUT"))
                    {
                        TestMessage = ACE2_UI.Properties.Resources.LabelTestStatus_Timeout;
                    }
                    else
                    {
                        TestMessage = string.Format(ACE2_UI.Properties.Resources.LabelTestStatus_Failed, msg);
                    }
                    TestIdentity = string.Empty;
                });
            }
            catch (Exception ex)
            {
                if (_log != null)
                {
                    string errMsg = string.Format(SR.GetString("ErrorGetDeviceDataFormat"), AgentName, DeviceName, ex.Message);
                    _log.Log(errMsg, Category.Exception, Priority.Medium);
                }
                TestMessage = string.Format(ACE2_UI.Properties.Resources.LabelTestStatus_Failed, ex.Message);
                TestIdentity = string.Empty;
            }
        }

        #endregion

        #region Private Methods

        public void UpdateErrorState()
        {
            AcceptCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Given the data, and the general interface type of "GPIB", search the passed in argmap to extract 
        /// from the "VisaInterfaceIds" array all items containing the filter (e.g. the ones that are "GPIB").
        /// Then extract the corresponding SICL Interface Ids from the "SiclInterfaceIds" array.
        /// </summary>
        /// <param name="data">A reference to the Def argmap of an agent discovered instrument</param>
        /// <param name="visaTypeFilter">The type of interface to filter for from the "VisaInterfaceIds" array</param>
        /// <returns>A list of names that match the filter in the VisaInterfaceIds</returns>
        protected Tuple<List<string>, List<string>> ExtractUsedInterfaceIdsFromArgMap(ArgMap data, string visaTypeFilter)
        {
            List<string> usedVisaIds = new List<string>();
            List<string> usedSiclIds = new List<string>();
            Tuple<List<string>, List<string>> results = new Tuple<List<string>, List<string>>(usedVisaIds, usedSiclIds);
            if (data == null)
                return results;
            // Containing a "VisaInterfaceIds" array of names
            ArgList visaIds = data.GetArgList("VisaInterfaceIds", null);
            // And containing a "SiclInterfaceIds" array of names
            ArgList siclIds = data.GetArgList("SiclInterfaceIds", null);
            if (visaIds == null || siclIds == null)
                return results;

            // For each "interfaceName" in the VisaInterfaceIds that match the type filter ("GPIB" for example), add the interface name and sicl name to our list of used interface ids
            for (int i = 0; i < visaIds.Count; i++)
            {
                string visaId = visaIds[i].ToString();
                if (visaId.StartsWith(visaTypeFilter, StringComparison.InvariantCultureIgnoreCase))
                {
                    usedVisaIds.Add(visaId);
                    usedSiclIds.Add(siclIds[i].ToString());
                }
            }
            return results;
        }

        /// <summary>
        /// Given an interface name, for example, "GPIB", a start integer, and a count, generate a collection of strings
        /// that have the start number modified with each successive count.  Do not add any names which are already in the 
        /// used list.
        /// </summary>
        /// <param name="baseInterfaceName">The basename, such as GPIB, USB, LAN, to generate</param>
        /// <param name="min">The start value, for example 3 in GPIB3</param>
        /// <param name="count">The number of interfaces to generate</param>
        /// <param name="used">The list of interfaces already used.  These strings will not be generated as a result of this call.</param>
        /// <param name="currentInterfaceId">The current interfaceid, must be displayed regardless of the fact that it may be "used"</param>
        /// <returns>An observable collection of interface id names (for example: GPIB5, GPIB6)</returns>
        protected ObservableCollection<string> GenerateAvailableInterfaceList(string baseInterfaceName, int min, int count, List<string> used, string currentInterfaceId)
        {
            var candidates = from id in Enumerable.Range(min, count)
                             let name = string.Format("{0}{1}", baseInterfaceName, id.ToString())
                             where name.Equals(currentInterfaceId) || !used.Contains(name)
                             select name;

            return new ObservableCollection<string>(candidates);
        }

        /// <summary>
        /// Given the Logical UNit Usage ids argment, generate a list of LU values that are currently free for use
        /// </summary>
        /// <param name="min">The Logical Unit lower range start value, usually restricted to 1</param>
        /// <param name="count">The number of logical units to generate</param>
        /// <param name="usedLus">An arg list of logical unit usage ids which are currently taken</param>
        /// <param name="currentLu">The current logical unit for this device, which will display as 'free for use' even if it's in the used list.</param>
        /// <returns></returns>
        protected ObservableCollection<string> GenerateAvailableLuList(int min, int count, ArgList usedLus, string currentLu)
        {
            var candidates = from id in Enumerable.Range(min, count)
                             let name = string.Format("{0}", id.ToString())
                             where name.Equals(currentLu) || !usedLus.Contains(id)
                             select name;

            return new ObservableCollection<string>(candidates);
        }

        protected string GetPropertyDataString(string key)
        {
            if (string.IsNullOrEmpty(key))
                return string.Empty;
            try
            {
                string data = _editData.GetString(key);
                if (string.IsNullOrEmpty(data))
                    return string.Empty;
                return data;
            }
            catch
            {
                return string.Empty;
            }
        }

        protected int GetPropertyDataInt(string key)
        {
            if (string.IsNullOrEmpty(key))
                return -1;
            try
            {
                int data = _editData.GetInt(key);
                return data;
            }
            catch
            {
                return -1;
            }
        }

        protected bool GetPropertyDataBool(string key)
        {
            if (string.IsNullOrEmpty(key))
                return false;
            try
            {
                bool data = _editData.GetBool(key);
                return data;
            }
            catch
            {
                return false;
            }
        }

        protected void SetPropertyDataString(string key, string value)
        {
            if (string.IsNullOrEmpty(key))
                return;
            try
            {
                _editData.SetString(key, value);
            }
            catch
            { }
        }

        protected void SetPropertyDataInt(string key, int value)
        {
            if (string.IsNullOrEmpty(key))
                return;
            try
            {
                _editData.SetInt(key, value);
            }
            catch
            { }
        }

        protected void SetPropertyDataBool(string key, bool value)
        {
            if (string.IsNullOrEmpty(key))
                return;
            try
            {
                _editData.SetBool(key, value);
            }
            catch
            { }
        }

        protected void ResetTestMessage()
        {
            TestMessage = null;
            TestIdentity = null;
        }

        private void CreateBaseCommands()
        {
            TestInstrumentCommand = new DelegateCommand(DoTestInstrument, CanTestInstrument);
        }

        private void MarkStartInNotificationWindow(string deviceId)
        {
            try
            {
                if (string.IsNullOrEmpty(deviceId))
                {
                    return;
                }
                string formatString = Properties.Resources.FormatUpdatingInstrument;
                if (string.IsNullOrEmpty(formatString))
                {
                    return;
                }
                string message = string.Format(formatString, deviceId);
                if (string.IsNullOrEmpty(message))
                {
                    return;
                }
                _eventAggregator.GetEvent<StatusBarMessageEvent>().Publish(new NotificationMessage(message, NotificationMessageType.Normal));
            }
            catch (Exception ex)
            {
                if (_log != null)
                {
                    _log.Log(string.Format("Exception caught formatting a start message for a manual add or update. Exception is\n{0}", ex.Message), Category.Exception, Priority.Medium);
                }
            }
        }


        #endregion                

    }
            
}
