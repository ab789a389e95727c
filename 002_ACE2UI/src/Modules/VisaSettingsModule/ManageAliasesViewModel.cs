/*
 * Drives the alias screen in two modes, adding a new alias or editing the selected one, with
 * IsCreatingNewAlias telling them apart. Two naturally sorted string collections, alias names and
 * usable VISA addresses, are rebuilt from UiModel whenever an alias-change event arrives, while
 * address events add or remove single entries; all handlers run on the UI thread. DoAccept picks
 * add, rename, remap or rename-plus-remap from SelectedAlias, NewAliasName and
 * AliasMappingUpdated, sends the matching ServerRequest call and reports the outcome in
 * NotificationText. The dirty flag gates New, Delete and navigation, so every reset ends with
 * SetClean.
 */
namespace ACE2_UI.Modules.VisaSettingsModule
{
  using ACE2_UI.Infrastructure;
  using ACE2_UI.Infrastructure.Commands;
  using ACE2_UI.Interface_Definitions;
  using ACE2_UI.Model;
  using ACE2_UI.Properties;
  using ACE2_UI.UI;
  using ACE2_UI.Utilities;
  using Microsoft.Practices.Prism.Commands;
  using Microsoft.Practices.Prism.Events;
  using Microsoft.Practices.Unity;
  using System;
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using System.Linq;

  /// <summary>
  /// View model for the Maps tab, allowing aliases to be added.
  /// </summary>
  public class ManageAliasesViewModel : CommonUIViewModelBase, IHelper
  {
    /// <summary>The longest alias name the alias text box accepts.</summary>
    public const int MAX_ALIAS_NAME_LENGTH = 64;

    /// <summary>
    /// Starts empty rather than null. The SelectedAlias setter treats null as "no selection" and
    /// skips its lookup, but any other value is looked up in the model.
    /// </summary>
    private string _selectedAlias = string.Empty;
    private string _visaAddressHeader;
    private string _aliasHeader;
    private string _visaAddressForSelectedAlias;

    private UiModel _model;
    private IEventAggregator _ea;
    private IUnityContainer _container;
    private string _viewHeader;
    /// <summary>
    /// True while the form collects a brand new alias. Cancel, Delete and Go To Instrument all
    /// branch on it.
    /// </summary>
    private bool _isCreatingNewAlias;

    #region Public Methods - Constructors

    /// <summary>
    /// Initializes a new instance of the ManageAliasesViewModel class.
    /// </summary>
    /// <param name="container">dependency injection service container</param>
    /// <param name="model">the data model against which to create this view model.</param>
    /// <param name="ea">the event aggregation service to use</param>
    public ManageAliasesViewModel(
      IUnityContainer container,
      UiModel model,
      IEventAggregator ea)
    {
      this._model = model;
      this._ea = ea;
      this._container = container;

      // Only CanDoAccept reads this flag, and nothing in this class ever sets it to false.
      this.IsInputValid = true;
      this.AliasesCollection = new ObservableCollection<string>();
      this.VisaAddressCollection = new ObservableCollection<string>();
      this.VisaAddressHeader = SR.GetString("HeaderVisaAddress");

      this.ViewHeader = SR.GetString("HeaderAddVisaAlias");
      this.AliasHeader = SR.GetString("LabelAddVisaAlias");
      this.AliasMappingUpdated = false;

      // Event aggregator - register for Alias and  VisaAddress changes - but on the main UI thread since we are the view
      this._ea.GetEvent<ModelVisaAliasChangedEvent>().Subscribe(this.HandleAliasChanges, ThreadOption.UIThread);
      // Address additions and removals only patch VisaAddressCollection one entry at a time. The
      // full resort of both lists happens only on alias-change events.
      this._ea.GetEvent<ModelAddressAddedEvent>().Subscribe(this.AddressAdded, ThreadOption.UIThread);
      this._ea.GetEvent<ModelAddressRemovedEvent>().Subscribe(this.AddressRemoved, ThreadOption.UIThread);

      // CanDoNewAlias is re-queried only when SetDirty or SetClean raise CanExecuteChanged, which
      // both overrides below do.
      this.NewAliasCommand = new DelegateCommand(this.DoNewAlias, this.CanDoNewAlias);
    }

    void DoNewAlias()
    {
      this.ResetToAddNewAliasDefault();
    }

    bool CanDoNewAlias()
    {
      // New is refused while edits are unsaved, because the add reset would overwrite the typed
      // name and address.
      if (this.IsDirty())
      {
        return false;
      }

      return true;
    }

    #endregion Public Methods - Constructors

    #region Public Properties

    public ObservableCollection<string> AliasesCollection { get; private set; }

    /// <summary>
    /// A plain auto-property, so changes reach the UI only through the explicit notification in
    /// ResetToAddNewAliasDefault, where -1 clears the list selection.
    /// </summary>
    public int SelectedIndex { get; set; }

    public string SelectedAlias
    {
      get
      {
        return this._selectedAlias;
      }

      set
      {
        // Returning on an unchanged value stops a repeated binding write from running a reset,
        // which would wipe NewAliasName and the mapping flag.
        if (this._selectedAlias == value)
          return;

        this._selectedAlias = value;


        // Null skips the lookup, so the reset methods can assign null here without re-entering
        // themselves.
        if (this._selectedAlias != null)
        {
          AliasRecord selectedMap = this._model.GetVisaAliasFromName(this._selectedAlias);
          // An unknown name ends in add mode. ResetToAddNewAliasDefault sets the selection back to
          // null, so setting "Scope1" when the model has no such alias leaves SelectedAlias null
          // and a blank add form.
          if (selectedMap == null)
          {
            this.ResetToAddNewAliasDefault();
          }
          else
          {
            // A known name switches to edit mode and loads that alias's target into
            // VisaAddressForSelectedAlias.
            this.ResetToEditAliasDefault();
          }
        }

        this.OnPropertyChanged("SelectedAlias");
      }
    }

    public bool IsCreatingNewAlias
    {
      get
      {
        return this._isCreatingNewAlias;
      }
      set
      {
        if (this._isCreatingNewAlias != value)
        {
          this._isCreatingNewAlias = value;
          this.OnPropertyChanged("IsCreatingNewAlias");
        }
      }
    }

    public ObservableCollection<string> VisaAddressCollection { get; private set; }

    public string VisaAddressHeader
    {
      get
      {
        return this._visaAddressHeader;
      }

      set
      {
        this._visaAddressHeader = value;
        this.OnPropertyChanged("VisaAddressHeader");
      }
    }

    /// <summary>
    /// There is no equality check, so every assignment raises a change, including resets that
    /// assign the same value.
    /// </summary>
    public string VisaAddressForSelectedAlias
    {
      get
      {
        return this._visaAddressForSelectedAlias;
      }

      set
      {
        this._visaAddressForSelectedAlias = value;
        this.OnPropertyChanged("VisaAddressForSelectedAlias");
      }
    }

    public string AliasHeader
    {
      get
      {
        return this._aliasHeader;
      }

      set
      {
        this._aliasHeader = value;
        this.OnPropertyChanged("AliasHeader");
      }
    }

    public string ViewHeader
    {
      get
      {
        return this._viewHeader;
      }
      set
      {
        this._viewHeader = value;
        this.OnPropertyChanged("ViewHeader");
      }
    }

    public DelegateCommand NewAliasCommand { get; private set; }

    public bool IsInputValid { get; set; }

    /// <summary>
    /// This raises no change notification of its own. DoAccept reads it to tell an add or a rename
    /// from a plain remap.
    /// </summary>
    public string NewAliasName { get; set; }

    /// <summary>
    /// Only the resets in this class assign it, and always to false, so any true value is set from
    /// outside this class.
    /// </summary>
    public bool AliasMappingUpdated { get; set; }

    #endregion Public Properties

    #region Methods

    /// <summary>
    /// Branch choice by example: with no selection and the name "Meter", it adds. Selected "DMM",
    /// name "Meter" and flag false renames; selected "DMM", empty name and flag true remaps; name
    /// and flag both set renames and remaps. Selected "DMM" with an empty name and a false flag
    /// matches no branch and does nothing.
    /// </summary>
    public override void DoAccept()
    {
      if (this._model == null)
        return;

      // We want to be able to return to this view - so apply all settings and then remain in this view.

      // If we are adding a new mapping
      if (string.IsNullOrEmpty(this.SelectedAlias) && !string.IsNullOrEmpty(this.NewAliasName))
      {
        // A new alias needs a target address, so the add stops with a prompt instead of sending a
        // request.
        if (string.IsNullOrEmpty(this.VisaAddressForSelectedAlias))
        {
          this.NotificationText = SR.GetString("MessageSelectVisaForNewAlias");
          return;
        }

        this.AddNewAlias();
      }
      // Update Alias From old name to new name. The VISACOM target associated with the alias remains unchanged.
      else if(!string.IsNullOrEmpty(this.SelectedAlias) && !string.IsNullOrEmpty(this.NewAliasName) && !AliasMappingUpdated)
      {
        this.UpdateAliasName(this.SelectedAlias, this.NewAliasName);
      }
      // Update Alias To bind to a new VISACOM target. The humanfriendly name associated with the alias remains unchanged.
      else if (!string.IsNullOrEmpty(this.SelectedAlias) && string.IsNullOrEmpty(this.NewAliasName) && AliasMappingUpdated)
      {
        this.UpdateAliasMapping();
      }
      // Alias From/To has been modified. Alias name change and alias mapping changes to be saved.
      else if (!string.IsNullOrEmpty(this.NewAliasName) && AliasMappingUpdated)
      {
        // The first branch already took the empty-selection case, so here SelectedAlias always
        // holds the name being replaced.
        this.UpdateAliasNameAndMapping(this.SelectedAlias, this.NewAliasName);
      }
    }

    public override bool CanDoAccept()
    {
      // Accept needs a name, either typed or selected, plus an address. With "DMM" selected and
      // its address loaded it is enabled; a blank add form with no address keeps it disabled.
      if (base.CanDoAccept() && this.IsInputValid)
      {
        return (!string.IsNullOrEmpty(this.NewAliasName) || !string.IsNullOrEmpty(this.SelectedAlias)) &&
          !string.IsNullOrEmpty(this.VisaAddressForSelectedAlias);
      }

      return false;
    }

    public override void DoCancel()
    {
      // In edit mode, Cancel reloads the selected alias's stored address and discards edits. In
      // add mode, the form is blanked again instead.
      if (this._isCreatingNewAlias == false)
      {
        this.ResetToEditAliasDefault();
      }
      else
      {
        OnPropertyChanged("SelectedAlias");
        this.ResetToAddNewAliasDefault();
      }

      // The base cancel runs after the reset, which has already called SetClean.
      base.DoCancel();
    }

    public override bool CanDoCancel()
    {
      return (base.CanDoCancel());
    }

    public override void DoDelete()
    {
      // The edit reset then looks the selection up again. If the model no longer has that name,
      // the selection and address are cleared.
      this.DeleteAlias();
      this.ResetToEditAliasDefault();
    }

    public override bool CanDoDelete()
    {
      // Delete is offered only for a saved, selected alias. Unsaved edits or add mode disable it.
      if (this.IsDirty())
      {
        return false;
      }

      if (this._isCreatingNewAlias)
      {
        return false;
      }

      return true;
    }

    public override void DoGotoInstrument()
    {
      // The guard is repeated here so a direct call to DoGotoInstrument still honours the same
      // conditions as the button.
      if (this.CanDoGotoInstrument() == false)
        return;

      // The global command receives the address string, not the alias name.
      GlobalCommands.GotoInstrumentCommand.Execute(this.VisaAddressForSelectedAlias);
    }

    public override bool CanDoGotoInstrument()
    {
      if (base.CanDoGotoInstrument() == false)
        return false;

      // Disabled in add mode; otherwise the global command decides from the address.
      if (this._isCreatingNewAlias)
        return false;

      return (GlobalCommands.GotoInstrumentCommand.CanExecute(this.VisaAddressForSelectedAlias));
    }

    public override void SetDirty()
    {
      base.SetDirty();
      // Re-querying after every dirty change keeps the New button in step with CanDoNewAlias.
      this.NewAliasCommand.RaiseCanExecuteChanged();
    }

    public override void SetClean()
    {
      base.SetClean();
      this.NewAliasCommand.RaiseCanExecuteChanged();
    }

    #endregion Methods

    public override bool CanNavigate()
    {
      // Leaving the view is blocked while edits are unsaved. ShowNavigationMessage puts any
      // resulting message into NotificationText.
      return (!this.IsDirty());
    }

    public override string GetNavigateMessage()
    {
      return this.FormatAcceptCancelMessage();
    }

    public override void ShowNavigationMessage(string message)
    {
      this.NotificationText = message;
    }

    #region Public Methods

    /// <summary>
    /// Called to specify which alias should be active.
    /// </summary>
    /// <param name="name">the alias name</param>
    public void SelectByAliasName(string name)
    {
      // Lookup order: an alias name is selected directly, and an address that has aliases selects
      // the first alias the model lists for it. A bare known address opens the add form with that
      // address preset. Anything else falls back to the first alias, or to null when there are
      // none.
      if (this.AliasesCollection.Contains(name))
      {
        this.SelectedAlias = name;
        return;
      }

      // If we don't recognize the name as an alias, check if it's a visa address and if so, find an alias for it.
      if (_model.GetVisaAliasesForAddress(name).Any())
      {
        var addrName = _model.GetVisaAliasesForAddress(name).FirstOrDefault();
        this.SelectedAlias = addrName;
        return;
      }
      
      // If still not found, it should be a visa address by itself, and we should allow an alias to be created for it
      if (this.VisaAddressCollection.Contains(name))
      {
        // The add reset clears the address, so the preset must come after it. SetClean then keeps
        // the preset from counting as an unsaved edit.
        this.NewAliasCommand.Execute();
        this.VisaAddressForSelectedAlias = name;
        this.SetClean();
        return;
      }
      
      // When all else fails, shoot in the dark and select something.
      this.SelectedAlias = this.AliasesCollection.FirstOrDefault();
    }

    public string GetHelpLink()
    {
      // Relative path of the help topic, returned through IHelper.
      return @"Contextual_Topics\ManageAliases.htm";
    }
    #endregion

    #region Private Methods - Event Aggregator

    private void AddressRemoved(Address obj)
    {
      if (obj == null || VisaAddressCollection == null)
      {
        return;
      }

      // An address that is still the target of an alias stays in the list, so that alias keeps a
      // selectable target after its address is removed.
      if (this._model.VisaAddressHasAlias(obj.VisaAddress))
      {
        return;
      }

      // Remove it.
      this.VisaAddressCollection.Remove(obj.VisaAddress);
      this.OnPropertyChanged("VisaAddressCollection");
    }

    private void AddressAdded(Address obj)
    {
      if (obj == null || VisaAddressCollection == null)
      {
        return;
      }

      // Add it to the Visa Address collection
      this.VisaAddressCollection.Add(obj.VisaAddress);
      // The new entry sits at the end, unsorted and not checked for duplicates, until the next
      // alias-change resync rebuilds the list in natural order.
      this.OnPropertyChanged("VisaAddressCollection");
    }

    /// <summary>
    /// This makes sure that the all potential visa addresses that can be used to make an alias is updated
    /// </summary>
    private void ResyncAllPotentialVisaAddressesThatCanBeUsedForAliases()
    {
      if (this.VisaAddressCollection == null || this._model == null)
      {
        return;
      }

      // The list starts from every address the model knows, then adds any alias targets missing
      // from it, so an alias pointing at an absent address still shows its target. For example,
      // addresses A and B plus an alias on C give A, B, C.
      List<string> runningList = this._model.AllVisaAddressNames;

      // Make sure that the list of all visa addreses that are being used with this dialog has been created correctly
      // Go through the list of alias records to ensure the visa addresses collection 
      List<AliasRecord> aliasRecords = this._model.GetAllVisaAliases();
      foreach (AliasRecord aliasRecord in aliasRecords)
      {
        if (!runningList.Contains(aliasRecord.Target))
        {
          runningList.Add(aliasRecord.Target);
        }
      }

      // The collection is cleared and refilled in place, since its setter is private and the UI is
      // bound to this same instance.
      this.VisaAddressCollection.Clear();
      foreach (var sortedAlias in runningList.OrderBy(x => x, new NaturalStringComparer()))
      {
        this.VisaAddressCollection.Add(sortedAlias);
      }
    }

    /// <summary>
    /// Resync all of our aliases so it reflects the current model
    /// </summary>
    private void ResyncAllAliases()
    {
      if (this.AliasesCollection == null || this._model == null)
      {
        return;
      }

      var runningList = new List<string>();

      // Rebuilt entirely from the model's alias records on every call, then ordered with
      // NaturalStringComparer.
      List<AliasRecord> aliasRecords = this._model.GetAllVisaAliases();
      foreach (AliasRecord alias in aliasRecords)
      {
        runningList.Add(alias.Alias);
      }

      this.AliasesCollection.Clear();
      foreach (var sortedAlias in runningList.OrderBy(x => x, new NaturalStringComparer()))
      {
        this.AliasesCollection.Add(sortedAlias);
      }
    }

    /// <summary>
    /// The string argument is not used; every alias change triggers a full rebuild of both lists.
    /// </summary>
    private void HandleAliasChanges(string s)
    {
      // Remember the currently selected alias so it can be re-selected.
      string oldTargetAlias = this.SelectedAlias;

      // disable the binding of alias and recreate it to effectively force binding to refresh to avoid potential crash bug with binding
      this.SelectedAlias = null;

      // Update the collections that are bound to the UI for us ...
      this.ResyncAllAliases();
      this.ResyncAllPotentialVisaAddressesThatCanBeUsedForAliases();

      // Restoring goes through the setter and always reruns a reset, because the value differs
      // from null. A surviving name reloads in edit mode; a vanished one drops to add mode with a
      // null selection. Either way, unsaved typing is discarded.
      this.SelectedAlias = oldTargetAlias;

      // No selected alias or the alias that was selected is currently missing, select a new alias
      if (string.IsNullOrEmpty(this.SelectedAlias) || this._model.GetVisaAliasFromName(this.SelectedAlias) == null)
      {
        // Falls back to the first alias in natural order, or to null when the list is empty. For
        // example, after "DMM" is renamed to "Meter", "DMM" is missing and the first name in the
        // list becomes selected.
        this.SelectedAlias = this.AliasesCollection.FirstOrDefault();
      }      
    }
    #endregion Private Methods - Event Aggregator

    /// <summary>
    /// Method which adds a new alias.
    /// </summary>
    private void AddNewAlias()
    {
      // Ensure we have our model to store our aliases into
      if (this._model == null)
      {
        return;
      }

      // and need an alias to add
      if (String.IsNullOrEmpty(this.NewAliasName))
      {
        return;
      }

      // Check if we already have the alias filled in
      if (this._model.GetVisaAliasFromName(this.NewAliasName) != null)
      {
        // A duplicate name stops the add before any request is sent.
        this.NotificationText = String.Format(SR.GetString("MessageAliasAlreadyExists"), this.NewAliasName);
        return;
      }

      this._model.ServerRequest_AddAlias(this.NewAliasName, this.VisaAddressForSelectedAlias, String.Empty);

      // make our current item the one we just added
      this._selectedAlias = this.NewAliasName;
      
      // The field was set directly above, bypassing the setter, so no reset or notification runs
      // now. When the alias-change event arrives, HandleAliasChanges restores this name and shows
      // it in edit mode if the model has it.
      this.NotificationText = String.Format(SR.GetString("MessageNewAliasAdded"), this.NewAliasName);
    }

    /// <summary>
    /// Method which modifies the old alias name with the new user supplied name  while            
    /// maintaining the existing visa address  mapping.
    /// </summary>
    private void UpdateAliasName(string oldAliasName, string newAliasName)
    {
      // Ensure we have our model to store our aliases into
      if (this._model == null)
      {
        return;
      }

      // and need an alias to add
      if (String.IsNullOrEmpty(this.NewAliasName))
      {
        return;
      }

      // Check if we already have the alias filled in
      if (this._model.GetVisaAliasFromName(this.NewAliasName) != null)
      {
        this.NotificationText = String.Format(SR.GetString("MessageAliasAlreadyExists"), this.NewAliasName);
        return;
      }

      if (oldAliasName == newAliasName)
      {
        return;
      }

      // On success the form returns to edit mode. On failure it keeps the typed values and shows
      // an error message built from both names.
      bool aliasNameUpdate = this._model.ServerRequest_UpdateAliasName(oldAliasName, newAliasName);
      string message = string.Empty;
      if (aliasNameUpdate)
      {
        message = String.Format(Properties.Resources.FormatUpdateAliasNameMap, oldAliasName, newAliasName);
        this.ResetToEditAliasDefault();
      }
      else
      {
        message = String.Format(Properties.Resources.FormatUpdateAliasNameMapError, oldAliasName, this.NewAliasName);
      }

      this.NotificationText = message;
    }

    /// <summary>
    /// Method which modifies the old alias name with the new user supplied alias name and alias mapping.
    /// </summary>
    private void UpdateAliasNameAndMapping(string oldAliasName, string newAliasName)
    {
      // Ensure we have our model to store our aliases into
      if (this._model == null)
      {
        return;
      }

      // and need an alias to add
      if (String.IsNullOrEmpty(this.NewAliasName))
      {
        return;
      }

      // check if the user supplied name is not an existing alias
      if (this._model.GetVisaAliasFromName(this.NewAliasName) != null)
      {
        // This is the same guard as the add path: the new name must not already exist, so a
        // combined rename and remap never takes another alias's name.
        this.NotificationText = String.Format(SR.GetString("MessageAliasAlreadyExists"), this.NewAliasName);
        return;
      }      

      // update the alias name and alias mapping
      this._model.ServerRequest_UpdateAliasNameAndMapping(oldAliasName, newAliasName, this.VisaAddressForSelectedAlias, String.Empty);

      // Notify the Notification Area of what changed
      this.NotificationText = String.Format(
        SR.GetString("FormatChangeAliasNameMapping"),
        oldAliasName,
        this.NewAliasName,
        this.VisaAddressForSelectedAlias);

      // Refresh to the Edit page
      this.ResetToEditAliasDefault();
    }

    /// <summary>
    /// Method which modifies the old visa address mapping with the user supplied visa address mapping        
    /// while maintaining the alias name same as before.
    /// </summary>
    private void UpdateAliasMapping()
    {
      // Changes only the target of SelectedAlias and leaves its name alone. Success reloads the
      // edit form from the model; failure keeps the chosen address on screen with an error
      // message.
      bool aliasVisaMapUpdate = this._model.ServerRequest_UpdateAliasMapping(this.SelectedAlias, this.VisaAddressForSelectedAlias, String.Empty);
      
      string message = string.Empty;
      if(aliasVisaMapUpdate)
      {
        message = String.Format(Properties.Resources.FormatUpdateAliasForVisa, this.SelectedAlias, this.VisaAddressForSelectedAlias);
        this.ResetToEditAliasDefault();
      }
      else
      {
        message = String.Format(Properties.Resources.FormatUpdateAliasNameMapError, this.SelectedAlias, this.VisaAddressForSelectedAlias);
      }

      this.NotificationText = message;
    }


    /// <summary>
    /// Delete the given alias from the model.
    /// </summary>
    private void DeleteAlias()
    {
      // No alias
      if (string.IsNullOrEmpty(this.SelectedAlias))
      {
        return;
      }

      // Delete our alias
      bool deletedAlias = true;
      string message = string.Empty;
      // Sends the delete for the current selection, and the notification names that alias.
      deletedAlias = this._model.ServerRequest_DeleteAlias(this.SelectedAlias);

      // and notify the Notification Area of the change
      if (deletedAlias)
      {
        message = String.Format(Properties.Resources.FormatDeleteAliasForVisa, this.SelectedAlias);
      }
      else
      {
        message = String.Format("Alias {0} could not be deleted.", this.SelectedAlias);
      }

      this.NotificationText = message;
    }

    /// <summary>
    /// This makes us ready to accept data about a new alias, it
    /// is called after add finishes, cancel is hit, or on the initial start.
    /// </summary>
    private void ResetToAddNewAliasDefault()
    {
      this.IsCreatingNewAlias = true;
      // The notification is raised by hand because SelectedIndex is an auto-property.
      this.SelectedIndex = -1;
      OnPropertyChanged("SelectedIndex");
      this.VisaAddressForSelectedAlias = null;
      this.NewAliasName = null;
      // Null passes the setter without a lookup, so this reset does not call itself again.
      this.SelectedAlias = null;
      this.AliasMappingUpdated = false;      
      this.ViewHeader = SR.GetString("HeaderAddVisaAlias");
      this.AliasHeader = SR.GetString("LabelAddVisaAlias");

      // Clearing dirty state last keeps the blanked fields from counting as edits and lets New and
      // Delete re-query.
      this.SetClean();
    }

    /// <summary>
    /// This resets the form to the edit  alias state, updating values to reflect the selected alias.
    /// </summary>
    private void ResetToEditAliasDefault()
    {
      // The mode flag is cleared even when the model is missing and the rest of the method is
      // skipped.
      this.IsCreatingNewAlias = false;
      if (this._model == null)
      {
        return;
      }

      // And finally update our new alias/visa address TextBox values
      AliasRecord selectedTarget = this._model.GetVisaAliasFromName(this.SelectedAlias);
      if (selectedTarget != null)
      {
        this.VisaAddressForSelectedAlias = selectedTarget.Target;

        // Raised so bindings on SelectedAlias re-read it, although the value itself is unchanged.
        OnPropertyChanged("SelectedAlias");

      }
      else
      {
        this.VisaAddressForSelectedAlias = string.Empty;
        // Assigning an empty string re-enters the setter. If the model has no alias by that name,
        // it switches to add mode and nulls the selection before this method goes on to set the
        // edit headers.
        this.SelectedAlias = string.Empty;
      }

      this.NewAliasName = string.Empty;
      this.AliasMappingUpdated = false;
      
      this.ViewHeader = SR.GetString("HeaderEditVisaAlias");
      this.AliasHeader = SR.GetString("LabelEditVisaAlias");

      // SetClean also refreshes the New command through the override above.
      this.SetClean();
    }
  }
}
