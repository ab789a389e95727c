// Stand-in for Prism 4 (Microsoft.Practices.Prism, not served): navigation queries, observable values,
// active awareness and the bootstrapper base.
namespace Microsoft.Practices.Prism
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows;
    using Microsoft.Practices.Prism.Logging;
    using Microsoft.Practices.Prism.Modularity;
    using Microsoft.Practices.ServiceLocation;

    /// <summary>The query part of a navigation URI: ToString gives "?a=1&amp;b=2".</summary>
    public class UriQuery
    {
        private readonly List<KeyValuePair<string, string>> entries = new List<KeyValuePair<string, string>>();

        public UriQuery() { }

        public UriQuery(string query)
        {
            foreach (string pair in (query ?? string.Empty).TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                string name = eq < 0 ? pair : pair.Substring(0, eq);
                Add(Uri.UnescapeDataString(name), eq < 0 ? string.Empty : Uri.UnescapeDataString(pair.Substring(eq + 1)));
            }
        }

        public string this[string key]
        {
            get { return entries.Where(e => e.Key == key).Select(e => e.Value).FirstOrDefault(); }
        }

        public void Add(string key, string value) { entries.Add(new KeyValuePair<string, string>(key, value)); }

        public override string ToString()
        {
            if (entries.Count == 0) return string.Empty;
            return "?" + string.Join("&", entries.Select(e => Uri.EscapeDataString(e.Key) + "=" + Uri.EscapeDataString(e.Value ?? string.Empty)));
        }
    }

    /// <summary>A bindable holder of one value.</summary>
    public class ObservableObject<T> : FrameworkElement, INotifyPropertyChanged
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(T), typeof(ObservableObject<T>),
            new PropertyMetadata((d, e) => ((ObservableObject<T>)d).OnPropertyChanged("Value")));

        public event PropertyChangedEventHandler PropertyChanged;

        public T Value
        {
            get { return (T)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        private void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>Told by its region whether it is the active view (or the active view's data context).</summary>
    public interface IActiveAware
    {
        bool IsActive { get; set; }
        event EventHandler IsActiveChanged;
    }

    /// <summary>Start-up sequence shared by the MEF and Unity bootstrappers.</summary>
    public abstract class Bootstrapper
    {
        protected ILoggerFacade Logger { get; set; }
        protected ModuleCatalog ModuleCatalog { get; set; }
        protected DependencyObject Shell { get; set; }

        public void Run() { Run(true); }

        public abstract void Run(bool runWithDefaultConfiguration);

        protected virtual void ConfigureModuleCatalog() { }

        protected abstract DependencyObject CreateShell();

        protected virtual void InitializeShell() { }

        /// <summary>Builds each catalogued module through the service locator and initializes it,
        /// dependencies first.</summary>
        protected virtual void InitializeModules()
        {
            foreach (ModuleInfo info in ModuleCatalog.InDependencyOrder())
            {
                IModule module = (IModule)ServiceLocator.Current.GetInstance(info.ModuleType);
                module.Initialize();
                Logger.Log("Module " + info.ModuleName + " initialized", Category.Debug, Priority.Low);
            }
        }

        /// <summary>The common run: logger, modules catalogue, container (by the subclass), shell, modules.</summary>
        protected void RunSequence(Action createAndConfigureContainer)
        {
            Logger = new TextLogger();
            ModuleCatalog = new ModuleCatalog();
            ConfigureModuleCatalog();
            createAndConfigureContainer();
            Shell = CreateShell();
            if (Shell != null) InitializeShell();
            InitializeModules();
        }
    }
}

// Namespaces of Prism that callers import without using a type from them.
namespace Microsoft.Practices.Prism.ViewModel { internal static class NamespaceMarker { } }
namespace Microsoft.Practices.Prism.Interactivity.InteractionRequest { internal static class NamespaceMarker { } }
namespace Microsoft.Practices.Prism.MefExtensions.Modularity { internal static class NamespaceMarker { } }
