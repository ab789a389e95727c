/*
 * Starts the application through Prism's MEF bootstrapper. This assembly is added to the
 * composition catalog so the exported MainWindow and MainViewModel can be resolved. The main
 * window becomes the shell, the theme is loaded, and the view model, seeded with the first
 * command-line argument, is set as the shell's data context. After base Run has finished that
 * sequence, Run names the UI thread and attaches an unhandled exception handler for the app
 * domain.
 */
using System;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.Threading;
using System.Windows;
using Agilent.Ccl.Wsl.UI.Managers;
using Agilent.Ccl.Wsl.UI.Resources.Skins;
using Agilent.Ccl.Wsl.UI;
using Agilent.TMFramework.InstrumentIO;
using Agilent.TMFramework.InternalUtils.WinForms;
using Microsoft.Practices.Prism.MefExtensions;

namespace Agilent.TMToolkit.Apps {
    public class Bootstrapper : MefBootstrapper {
        public string[] Arguments { get; set; }

        protected override void ConfigureAggregateCatalog() {
            base.ConfigureAggregateCatalog();
            AggregateCatalog.Catalogs.Add(new AssemblyCatalog(typeof(Bootstrapper).Assembly));
        }

        protected override void RegisterBootstrapperProvidedTypes() {
            base.RegisterBootstrapperProvidedTypes();
        }

        protected override DependencyObject CreateShell() {
            return Container.GetExportedValue<MainWindow>();
        }

        protected override void InitializeShell() {
            base.InitializeShell();

            LoadTheme();

            MainViewModel vm = Container.GetExportedValue<MainViewModel>();

            // Only the first argument is used, as the address to connect to once the window has
            // loaded; extra arguments are ignored.
            if (Arguments.Length >= 1) {
                vm.StartupAddress = Arguments[0];
            }

            (Shell as MainWindow).DataContext = vm;

            // In the event that the app needs to show up already
            // maximized, or in some other window state you can 
            // change this line to a static style.
            Application.Current.MainWindow = (Shell as MainWindow);
            Application.Current.MainWindow.Show();
        }

        public override void Run(bool runWithDefaultConfiguration) {
            base.Run(runWithDefaultConfiguration);

            Thread.CurrentThread.Name = "GUI";

            // Under MEF's default creation policy this returns the same shared view model that
            // InitializeShell put on the window, so error reports read its current Text.
            MainViewModel vm = Container.GetExportedValue<MainViewModel>();
            InteractiveIOExceptionHandler guiExHandler = new InteractiveIOExceptionHandler(vm);

            AppDomain appDomain = AppDomain.CurrentDomain;
            appDomain.UnhandledException += new UnhandledExceptionEventHandler(guiExHandler.UnhandledExceptionHandler);
        }

        private void LoadTheme() {
            // IMPORTANT: UXManager initialize must be called before any wsl UI look and feel initialization
            UXManager.Initialize();

            // The extension skin is added before the Bistra skin and Light scheme are selected, so
            // it is already known to the skin manager when they are applied.
            SkinManager.Instance.AddSkin(new BistraLight_Extensions());

            UXManager.Skin = "Bistra";
            UXManager.ColorScheme = "Light";

            UXManager.ToggleAmbientSkin("Chrome Mode", true);
            UXManager.ToggleAmbientSkin("Kiosk Mode", true);
        }
    }
}
