// Namespaces that files of the core folders (top-level, ACEModel, BusinessLogic, DataStore, RemoteAPI) import
// although they use nothing from them. They hold no types; declaring them lets those using directives resolve.
namespace Agilent.ACE2.Branding { }
namespace Agilent.ACE2.Common { }
namespace Agilent.ACE2.Logger.Interface { }
namespace Agilent.ACE2.CommonUtilities.Settings { }
namespace Agilent.ACE2.CommonUtilities.AceConfigSettings_Definitions { }
namespace Agilent.ACE2.Shared.ContextManagement { }
namespace Agilent.ACE2.Shared.Definitions { }
namespace Agilent.ACE2.Shared.Io { }
namespace Agilent.ACE2.Shared.MergedDmModel { }
namespace Agilent.ACE2.Shared.PersistentStorage { }
namespace Agilent.USF.TDD.CommonUtilities { }
namespace Agilent.USF.TDD.CoreServerFramework.CoreServerComponents { }
