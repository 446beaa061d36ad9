/*
 * Opens modal WPF windows for the plug-in in one of two ways. A view can be found by name from its
 * view-model type, or a plain message window can be built in code. Both paths merge the shared
 * theme dictionary into the window before showing it. ShowDialog resolves the view model from the
 * static plug-in container, so that container must be set first.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Autofac;
using Autofac.Core;
using Plugin.Sdk.Wpf.Interfaces;

namespace Plugin.Sdk.Wpf.Services {
    public class DialogService : IDialogService {
        private readonly ResourceService _resourceService;

        public DialogService(ResourceService resourceService) {
            _resourceService = resourceService;
        }

        public void ShowDialog<TViewModel>(params Parameter[] parameters) {
            // The view type is found by replacing every "ViewModel" in the assembly-qualified
            // name, so Plugin.App.Wpf.ViewModels.MasterDeliveryConfigurationViewModel becomes
            // Plugin.App.Wpf.Views.MasterDeliveryConfigurationView; the true argument makes a
            // missing view type throw.
            var window = (Window)Activator.CreateInstance(Type.GetType(typeof(TViewModel).AssemblyQualifiedName!.Replace("ViewModel", "View"), true));
            window.DataContext = PluginContext.Container.Resolve<TViewModel>(parameters);
            Show(window);
        }

        public void ShowNotification(string title, string message, string button) {
            var window = new Window { Title = title, SizeToContent = SizeToContent.WidthAndHeight };
            var close = new Button { Content = button };
            close.Click += (_, _) => window.Close();
            window.Content = new StackPanel { Margin = new Thickness(12), Children = { new TextBlock { Text = message }, close } };
            Show(window);
        }

        private void Show(Window window) {
            window.Resources.MergedDictionaries.Add((ResourceDictionary)_resourceService.Theme);
            window.ShowDialog();
        }
    }
}
