/*
 * Once the main window has loaded, its view model tries the startup address.
 */
using System.Windows;

namespace Agilent.TMToolkit.Apps {
    public partial class MainWindow {
        private void OnWindowLoaded(object sender, RoutedEventArgs e) {
            MainViewModel viewModel = DataContext as MainViewModel;

            if (viewModel != null) {
                viewModel.OnLoaded();
            }
        }
    }
}
