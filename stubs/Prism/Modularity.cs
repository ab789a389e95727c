// Stand-in for Prism 4 (Microsoft.Practices.Prism, not served): modularity.
namespace Microsoft.Practices.Prism.Modularity
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>A module the host initializes once after loading it.</summary>
    public interface IModule
    {
        void Initialize();
    }

    /// <summary>Names a module; without it the module's name is its type name.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ModuleAttribute : Attribute
    {
        public string ModuleName { get; set; }
    }

    /// <summary>A module that must be initialized before the marked one.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ModuleDependencyAttribute : Attribute
    {
        public ModuleDependencyAttribute(string moduleName) { ModuleName = moduleName; }
        public string ModuleName { get; private set; }
    }

    public class ModuleInfo
    {
        public string ModuleName { get; set; }
        public Type ModuleType { get; set; }
        public List<string> DependsOn { get; private set; } = new List<string>();
    }

    /// <summary>The modules a bootstrapper loads, in the order their dependencies allow.</summary>
    public class ModuleCatalog
    {
        private readonly List<ModuleInfo> modules = new List<ModuleInfo>();

        public ModuleCatalog AddModule(Type moduleType)
        {
            ModuleAttribute named = (ModuleAttribute)Attribute.GetCustomAttribute(moduleType, typeof(ModuleAttribute));
            ModuleInfo info = new ModuleInfo { ModuleName = named != null && named.ModuleName != null ? named.ModuleName : moduleType.Name, ModuleType = moduleType };
            info.DependsOn.AddRange(moduleType.GetCustomAttributes(typeof(ModuleDependencyAttribute), false).Cast<ModuleDependencyAttribute>().Select(a => a.ModuleName));
            modules.Add(info);
            return this;
        }

        /// <summary>Every module after the modules it depends on; a missing or circular dependency throws.</summary>
        public IEnumerable<ModuleInfo> InDependencyOrder()
        {
            List<ModuleInfo> ordered = new List<ModuleInfo>();
            foreach (ModuleInfo m in modules) Visit(m, ordered, new HashSet<string>());
            return ordered;
        }

        private void Visit(ModuleInfo m, List<ModuleInfo> ordered, HashSet<string> path)
        {
            if (ordered.Contains(m)) return;
            if (!path.Add(m.ModuleName)) throw new InvalidOperationException("Circular module dependency at " + m.ModuleName);
            foreach (string name in m.DependsOn)
            {
                ModuleInfo dep = modules.FirstOrDefault(x => x.ModuleName == name);
                if (dep == null) throw new InvalidOperationException("Module " + m.ModuleName + " depends on missing module " + name);
                Visit(dep, ordered, path);
            }
            ordered.Add(m);
        }
    }
}
