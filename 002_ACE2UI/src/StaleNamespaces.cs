// Namespaces that files of part 002 import although they use nothing from them; declaring them lets those
// using directives resolve.
namespace ACE2_UI.Adapters { }
namespace ACE2_UI.Annotations { }
namespace ACE2_UI.UiAgentCommonClasses { }
namespace ACE2_UI.Modules.UUTSettingsModule { }
namespace ACE2_UI.Modules.DiscoverChassisModule { }
namespace ACE2_Common.Utils { }
namespace AgtKfLib.CustomAgent { }
// ACE2_UI.Resources hides ACE2_UI.Properties.Resources from the names of ACE2_UI, so files that read
// Resources.X alias it inside their namespace.
namespace ACE2_UI.Resources { }
