using ACE2_UI.Interface_Definitions;
using ACE2_UI.Utilities;

namespace ACE2_UI.ModulesUiAgents
{
    /// <summary>
    /// The settings of a custom (SDI) device read from the parameters its agent reports; a missing setting reads as
    /// an empty string.
    /// </summary>
    public class CustomDeviceProperties : ICustomDeviceProperties
    {
        private readonly EditableProperties _properties;

        public CustomDeviceProperties(EditableProperties properties, object customDevice)
        {
            _properties = properties ?? new EditableProperties();
        }

        public string GetCustomProperty(string name)
        {
            return _properties.GetString(name) ?? string.Empty;
        }
    }
}
