/*
 * Declares dialogs opened for a view-model type with Autofac parameters, and titled notifications
 * with one button.
 */
using Autofac.Core;

namespace Plugin.Sdk.Wpf.Interfaces {
    public interface IDialogService {
        void ShowDialog<TViewModel>(params Parameter[] parameters);
        void ShowNotification(string title, string message, string button);
    }
}
