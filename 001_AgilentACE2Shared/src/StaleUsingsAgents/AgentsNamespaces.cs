// Namespaces that files of the agents' folders (IoAgents, Discovery, OtherAgents, Sdi) import although they
// use nothing from them. They hold no types; declaring them lets those using directives resolve.
namespace Agilent.ACE2.Acelib { }
namespace Agilent.ACE2.Agents.Ubiquitous { }
namespace Agilent.ACE2.Common.LX_IO_Browse { }
namespace Agilent.ACE2.Modular.IoAgentKingfisher { }
namespace Agilent.ACE2.Utilities { }
namespace Agilent.ACE2.Shared.ACEAgentInterfaces { }
namespace Agilent.ACE2.Shared.ACEHardwareManagement { }
namespace Agilent.ACE2.Shared.Common_Resources { }
namespace Agilent.ACE2.Shared.ConfigDllInterfaces { }
namespace Agilent.ACE2.Shared.Configurator { }
namespace Agilent.ACE2.Shared.Constants { }
namespace Agilent.ACE2.Shared.Core_Models { }
namespace Agilent.ACE2.Shared.CrmBasic { }
namespace Agilent.ACE2.Shared.DataBaseAccess { }
namespace Agilent.ACE2.Shared.Events { }
namespace Agilent.ACE2.Shared.Framework.Initialization { }
namespace Agilent.ACE2.Shared.Interface_Definitions.Agilent.ACE2.Shared.Interface_Definitions { }
namespace Agilent.ACE2.Shared.IoAgents.IoAgentLan.IO.SICL { }
namespace Agilent.ACE2.Shared.IoAgents.Vxi11LxiApi { }
namespace Agilent.ACE2.Shared.MessageTypes { }
namespace Agilent.ACE2.Shared.Messaging { }
namespace Agilent.ACE2.Shared.ModelInterfaces { }
namespace Agilent.ACE2.Shared.MultiDevHwConfig { }
namespace Agilent.ACE2.Shared.SessionManager { }
namespace Agilent.ACE2.Shared.Settings { }
namespace Agilent.ACE2.Shared.Tulip { }
namespace Agilent.ACE2.Shared.VerifyBackgroundService { }
namespace Agilent.TMFramework.Connectivity.MdnsBrowser.LximDnsBrowser { }
namespace Agilent.TMFramework.Connectivity.MdnsBrowser.Services { }
namespace Connectivity.IoRegistry.InterfaceCommon { }
namespace Connectivity.LximDnsBrowser { }
namespace SchemaTypeAlias { }

// Namespaces of outside libraries (the message bus, Prism) that these files import without using anything from them.
namespace Agilent.Tlo.Common.Utilities { }
namespace Agilent.Tlo.KF.CommException { }
namespace Agilent.Tlo.Kf.Agent { }
namespace Microsoft.Practices.Prism.Commands { }
namespace Microsoft.Practices.Prism.Events { }
namespace Microsoft.Practices.Prism.Logging { }
namespace Microsoft.Practices.Prism.Regions { }
namespace Microsoft.Practices.Prism.ViewModel { }

namespace Agilent.ACE2.Shared.DataModels
{
    /// <summary>Imported with 'using static' (IoAgentModuleUsbRemote.cs); none of its members is used.</summary>
    internal static class ModelElementProperties { }
}
