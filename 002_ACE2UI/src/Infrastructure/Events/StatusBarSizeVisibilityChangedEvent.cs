/*
 * Prism event carrying a StatusBarSettings payload. A new settings object starts with Height 150
 * and IsExpanded true.
 */
using Microsoft.Practices.Prism.Events;

namespace ACE2_UI.Infrastructure.Events
{
    public class StatusBarConfigurationEvent : CompositePresentationEvent<StatusBarSettings>
    {
    }

    public class StatusBarSettings
    {
        public StatusBarSettings()
        {
            Height = 150;
            IsExpanded = true;
        }
        
        public double Height { get; set; }
        public bool IsExpanded { get; set; }
    }
}
