// Stand-in for Prism 4 (Microsoft.Practices.Prism, not served): regions and navigation.
namespace Microsoft.Practices.Prism.Regions
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using Microsoft.Practices.ServiceLocation;

    public interface IRegionManager
    {
        IRegionCollection Regions { get; }
        IRegionManager RegisterViewWithRegion(string regionName, Type viewType);
        void RequestNavigate(string regionName, Uri source);
        void RequestNavigate(string regionName, Uri source, Action<NavigationResult> navigationCallback);
    }

    public interface IRegionCollection : IEnumerable<IRegion>
    {
        IRegion this[string regionName] { get; }
        bool ContainsRegionWithName(string regionName);
        void Add(IRegion region);
        bool Remove(string regionName);
    }

    public interface IViewsCollection : IEnumerable<object>, INotifyCollectionChanged
    {
        bool Contains(object value);
    }

    public interface IRegion
    {
        string Name { get; }
        IViewsCollection Views { get; }
        IViewsCollection ActiveViews { get; }
        /// <summary>
        /// Prism 4's IRegion also removes views and adds them under a name; in this stub a view
        /// leaves a region only when it is deactivated while a part of it has KeepAlive false.
        /// </summary>
        IRegionManager Add(object view);
        void Activate(object view);
        void Deactivate(object view);
        void RequestNavigate(Uri target, Action<NavigationResult> navigationCallback);
    }

    public interface INavigationAware
    {
        bool IsNavigationTarget(NavigationContext navigationContext);
        void OnNavigatedTo(NavigationContext navigationContext);
        void OnNavigatedFrom(NavigationContext navigationContext);
    }

    public interface IConfirmNavigationRequest : INavigationAware
    {
        void ConfirmNavigationRequest(NavigationContext navigationContext, Action<bool> continuationCallback);
    }

    /// <summary>A view (or its data context) whose KeepAlive is false leaves the region when deactivated.</summary>
    public interface IRegionMemberLifetime
    {
        bool KeepAlive { get; }
    }

    /// <summary>The target URI of a navigation and the parameters of its query.</summary>
    public class NavigationContext
    {
        /// <summary>
        /// Prism 4's navigation context also carries the region's navigation service with its
        /// journal; this one holds only the URI and its query parameters.
        /// </summary>
        public NavigationContext(Uri uri)
        {
            Uri = uri;
            string s = uri == null ? string.Empty : uri.OriginalString;
            int q = s.IndexOf('?');
            Parameters = new UriQuery(q < 0 ? string.Empty : s.Substring(q));
        }

        public Uri Uri { get; private set; }
        public UriQuery Parameters { get; private set; }

        /// <summary>The URI without its query: the view's type name.</summary>
        internal string Target
        {
            get { string s = Uri.OriginalString; int q = s.IndexOf('?'); return q < 0 ? s : s.Substring(0, q); }
        }
    }

    public class NavigationResult
    {
        public NavigationResult(NavigationContext context, bool? result) { Context = context; Result = result; }
        public NavigationResult(NavigationContext context, Exception error) { Context = context; Error = error; Result = false; }

        public NavigationContext Context { get; private set; }
        public bool? Result { get; private set; }
        public Exception Error { get; private set; }
    }

    /// <summary>Regions by name. A control names its region with the attached RegionName; the region is
    /// given to the region manager the service locator holds.</summary>
    public class RegionManager : IRegionManager
    {
        public static readonly DependencyProperty RegionNameProperty = DependencyProperty.RegisterAttached(
            "RegionName", typeof(string), typeof(RegionManager), new PropertyMetadata(null, OnRegionNameChanged));

        private readonly RegionCollection regions;
        private readonly Dictionary<string, List<Type>> registeredViews = new Dictionary<string, List<Type>>();

        public RegionManager() { regions = new RegionCollection(this); }

        public static void SetRegionName(DependencyObject element, string value) { element.SetValue(RegionNameProperty, value); }

        public static string GetRegionName(DependencyObject element) { return (string)element.GetValue(RegionNameProperty); }

        public IRegionCollection Regions { get { return regions; } }

        /// <summary>The view type is built (through the service locator) into the region when the region
        /// exists, at once if it already does.</summary>
        public IRegionManager RegisterViewWithRegion(string regionName, Type viewType)
        {
            List<Type> types;
            if (!registeredViews.TryGetValue(regionName, out types)) registeredViews[regionName] = types = new List<Type>();
            types.Add(viewType);
            if (regions.ContainsRegionWithName(regionName)) regions[regionName].Add(ServiceLocator.Current.GetInstance(viewType));
            return this;
        }

        public void RequestNavigate(string regionName, Uri source) { RequestNavigate(regionName, source, r => { }); }

        public void RequestNavigate(string regionName, Uri source, Action<NavigationResult> navigationCallback)
        {
            if (regions.ContainsRegionWithName(regionName)) regions[regionName].RequestNavigate(source, navigationCallback);
            else navigationCallback(new NavigationResult(new NavigationContext(source), false));
        }

        internal void OnRegionAdded(IRegion region)
        {
            List<Type> types;
            if (registeredViews.TryGetValue(region.Name, out types))
                foreach (Type t in types) region.Add(ServiceLocator.Current.GetInstance(t));
        }

        private static void OnRegionNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            string name = e.NewValue as string;
            if (string.IsNullOrEmpty(name)) return;
            IRegionManager manager;
            try { manager = ServiceLocator.Current.GetInstance<IRegionManager>(); }
            catch (Exception) { return; } // no container yet (designer)
            Region region = Region.Adapt(d, name);
            if (region == null) return;
            manager.Regions.Remove(name);
            manager.Regions.Add(region);
        }

        private class RegionCollection : IRegionCollection
        {
            private readonly Dictionary<string, IRegion> byName = new Dictionary<string, IRegion>();
            private readonly RegionManager owner;

            public RegionCollection(RegionManager owner) { this.owner = owner; }

            public IRegion this[string regionName]
            {
                get
                {
                    IRegion r;
                    if (!byName.TryGetValue(regionName, out r)) throw new KeyNotFoundException("The region manager does not contain the " + regionName + " region.");
                    return r;
                }
            }

            public bool ContainsRegionWithName(string regionName) { return byName.ContainsKey(regionName); }

            public void Add(IRegion region)
            {
                byName.Add(region.Name, region);
                Region r = region as Region;
                if (r != null) r.RegionManager = owner;
                owner.OnRegionAdded(region);
            }

            public bool Remove(string regionName) { return byName.Remove(regionName); }

            public IEnumerator<IRegion> GetEnumerator() { return byName.Values.GetEnumerator(); }

            IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        }
    }

    /// <summary>Views of a region, with the one active view: the first view added, or the last activated.</summary>
    public class Region : IRegion
    {
        private readonly ViewsCollection views = new ViewsCollection();
        private readonly ViewsCollection activeViews = new ViewsCollection();

        public Region(string name) { Name = name; }

        public string Name { get; private set; }
        public IRegionManager RegionManager { get; set; }
        public IViewsCollection Views { get { return views; } }
        public IViewsCollection ActiveViews { get { return activeViews; } }

        public IRegionManager Add(object view)
        {
            if (views.Contains(view)) throw new InvalidOperationException("The view is already in region " + Name);
            views.Add(view);
            // Every region here behaves like Prism 4's SingleActiveRegion under its ContentControl
            // adapter: the first view added becomes active, and Activate deactivates the others.
            // Prism 4's plain Region does neither, and its ItemsControl regions keep all views
            // active.
            if (activeViews.Count == 0) Activate(view);
            return RegionManager;
        }

        public void Activate(object view)
        {
            if (!views.Contains(view)) throw new ArgumentException("The view is not in region " + Name);
            if (activeViews.Contains(view)) return;
            foreach (object other in activeViews.ToArray()) Deactivate(other);
            activeViews.Add(view);
            SetActive(view, true);
        }

        public void Deactivate(object view)
        {
            if (!activeViews.Remove(view)) return;
            SetActive(view, false);
            // Only IRegionMemberLifetime is read here; Prism 4 also drops a deactivated view whose
            // class or data context carries the RegionMemberLifetime attribute with KeepAlive
            // false.
            if (Parts(view).OfType<IRegionMemberLifetime>().Any(m => !m.KeepAlive)) views.Remove(view);
        }

        /// <summary>Asks the active views whether they may be left, finds or builds the target view
        /// (named by its type's full or short name), activates it and tells both sides.</summary>
        public void RequestNavigate(Uri target, Action<NavigationResult> navigationCallback)
        {
            NavigationContext context = new NavigationContext(target);
            try
            {
                List<IConfirmNavigationRequest> confirmers = activeViews.SelectMany(Parts).OfType<IConfirmNavigationRequest>().ToList();
                Confirm(confirmers, 0, context, navigationCallback);
            }
            catch (Exception ex) { navigationCallback(new NavigationResult(context, ex)); }
        }

        private void Confirm(List<IConfirmNavigationRequest> confirmers, int index, NavigationContext context, Action<NavigationResult> callback)
        {
            if (index == confirmers.Count) { Navigate(context, callback); return; }
            confirmers[index].ConfirmNavigationRequest(context, ok =>
            {
                if (ok) Confirm(confirmers, index + 1, context, callback);
                else callback(new NavigationResult(context, false));
            });
        }

        private void Navigate(NavigationContext context, Action<NavigationResult> callback)
        {
            try
            {
                string name = context.Target;
                object view = views.FirstOrDefault(v => (v.GetType().FullName == name || v.GetType().Name == name)
                    && Parts(v).OfType<INavigationAware>().All(n => n.IsNavigationTarget(context)));
                foreach (INavigationAware from in activeViews.SelectMany(Parts).OfType<INavigationAware>().ToList()) from.OnNavigatedFrom(context);
                if (view == null)
                {
                    view = ServiceLocator.Current.GetInstance<object>(name);
                    if (!views.Contains(view)) views.Add(view);
                }
                Activate(view);
                foreach (INavigationAware to in Parts(view).OfType<INavigationAware>()) to.OnNavigatedTo(context);
                callback(new NavigationResult(context, true));
            }
            catch (Exception ex) { callback(new NavigationResult(context, ex)); }
        }

        /// <summary>A view and its data context, which both take part in activation and navigation.</summary>
        private static IEnumerable<object> Parts(object view)
        {
            yield return view;
            FrameworkElement fe = view as FrameworkElement;
            if (fe != null && fe.DataContext != null && !ReferenceEquals(fe.DataContext, view)) yield return fe.DataContext;
        }

        private static void SetActive(object view, bool active)
        {
            foreach (IActiveAware a in Parts(view).OfType<IActiveAware>()) a.IsActive = active;
        }

        /// <summary>The region of a ContentControl, which shows the active view.</summary>
        internal static Region Adapt(DependencyObject control, string name)
        {
            ContentControl content = control as ContentControl;
            // Only a ContentControl gets a region in this stub; Prism 4 also adapts ItemsControl
            // and Selector controls.
            if (content == null) return null;
            Region single = new Region(name);
            // Content already set on the control is replaced as soon as a view becomes active;
            // Prism 4's ContentControl adapter throws when the control already has content or a
            // bound Content.
            single.activeViews.CollectionChanged += (s, e) => content.Content = single.activeViews.FirstOrDefault();
            return single;
        }

        private class ViewsCollection : ObservableCollection<object>, IViewsCollection { }
    }
}
