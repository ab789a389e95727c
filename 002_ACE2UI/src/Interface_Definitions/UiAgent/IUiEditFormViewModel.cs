using System;

namespace ACE2_UI.Interface_Definitions.UiAgent
{
    /// <summary>
    /// An add/edit form of an interface agent: the host sets DeviceName and AgentName, then GetData fills the form.
    /// </summary>
    public interface IUiEditFormViewModel
    {
        string DeviceName { get; set; }
        string AgentName { get; set; }
        bool DataIsModified();
        void GetData();
        bool SaveData();
        void Cancel();
        void ClearForm();
        void NavigateBack(Action action);
    }
}
