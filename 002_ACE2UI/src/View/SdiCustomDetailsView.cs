using System.Windows.Controls;

namespace ACE2_UI.View
{
    /// <summary>
    /// The details panel a custom (SDI) agent contributes for its devices, registered in the container under the
    /// agent's name; the instrument page shows CustomDetailsView.
    /// </summary>
    public class SdiCustomDetailsView
    {
        public UserControl CustomDetailsView { get; set; }
    }
}
