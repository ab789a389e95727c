/*
 * Loads custom I/O agents from DLLs in a folder and starts one SDI agent module for each. Each DLL
 * in the folder is loaded and its types are scanned. For each non-interface type assignable to
 * ICustomIoAgent, an instance is built with its parameterless constructor. An IoAgentModuleSdi is
 * then resolved from the Unity container, customized with that instance and initialized. Load or
 * initialization failures are logged, when a log is available, and skipped.
 */
namespace Agilent.ACE2.Shared.IoAgents.IoAgentSdi
{
    using System;
    using System.IO;
    using System.Reflection;
    using Agilent.ACE2.Public;
    using Connectivity.CommonOsAbstractions;
    using Microsoft.Practices.Unity;

    /// <summary>   
    /// Load and Init CustomIoAgents 
    /// </summary>
    public static class IoAgentSdiLoader
    {
        /// <summary>
        /// Relative path, so it is resolved against the process's current working directory.
        /// </summary>
        private static string _customAgentDirPath = @"CustomIoAgents";

        public static void LoadAndInitCustomAgents(IUnityContainer container)
        {
            var basedType = typeof(ICustomIoAgent);
            var log = container.Resolve<IAceLog>();
            // With no folder there are no custom agents, and the method returns without logging.
            if (!Directory.Exists(_customAgentDirPath))
            {
                return;
            }

            var dlls = Directory.GetFiles(_customAgentDirPath, "*.dll");

            foreach (var dll in dlls)
            {
                Type[] types;
                try
                {
                    var dynamicAssembly = Assembly.LoadFrom(dll);
                    types = dynamicAssembly.GetTypes();
                }
                catch (ReflectionTypeLoadException rt)
                {
                    // A DLL whose types cannot all be loaded is skipped entirely; each loader
                    // exception is logged on its own indented line.
                    var errMsg = string.Format("Custom agent load failure for {0}. Error\r\n{1}", dll, rt.Message);
                    if (log != null)
                    {
                        log.Message(errMsg, "CustomIoAgent");
                    }

                    foreach (var e in rt.LoaderExceptions)
                    {
                        var msg = string.Format("  {0}", e.Message);
                        if (log != null)
                        {
                            log.Message(msg, "CustomIoAgent");
                        }
                    }

                    continue;
                }
                catch (Exception ex)
                {
                    if (log != null)
                    {
                        log.Message(string.Format("Custom agent load failure for {0}. Error\r\n{1}", dll, ex.Message), "IoAgentSdiLoader.LoadAndInitCustomAgents");
                    }

                    continue;
                }

                foreach (var type in types)
                {
                    // Interfaces are excluded because they cannot be instantiated.
                    if (basedType.IsAssignableFrom(type) && !type.IsInterface)
                    {
                        try
                        {
                            // With no parameterless constructor, GetConstructor returns null and
                            // Invoke throws, which the catch below logs.
                            var customIoAgent = type.GetConstructor(new Type[0]).Invoke(null) as ICustomIoAgent;
                            var ioAgent = container.Resolve<IoAgentModuleSdi>();
                            ioAgent.Customize(customIoAgent);
                            ioAgent.Initialize();
                        }
                        catch (Exception ex)
                        {
                            // One type's failure does not stop the remaining types or DLLs.
                            if (log != null)
                            {
                                log.Message(string.Format("Custom agent Initialize failure for {0}. Error\r\n{1}", type.Name, ex.Message), "IoAgentSdiLoader.LoadAndInitCustomAgents");
                            }
                        }
                    }
                }
            }
        }
    }
}
