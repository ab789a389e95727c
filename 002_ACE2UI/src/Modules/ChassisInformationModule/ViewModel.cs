using Agilent.Ccl.Wsl.UI;

namespace ACE2_UI.Modules.ChassisInformationModule
{
    /// <summary>Base of the trigger grid's column and row view models.</summary>
    public abstract class ViewModel : ViewModelBase
    {
    }
}
