using System.Windows;
using Plugin.App.Wpf.ViewModels;

namespace Plugin.App.Wpf.Views {
    // Internal, so that the start, reading public types, loads no WPF type.
    internal partial class MasterDeliveryConfigurationView : Window {
        public MasterDeliveryConfigurationView() {
            InitializeComponent();
        }

        private void Save(object sender, RoutedEventArgs e) {
            ((MasterDeliveryConfigurationViewModel)DataContext).Save();
            Close();
        }
    }
}
