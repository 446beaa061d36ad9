/*
 * Asks for a PIN through the given view manager and reports whether the authenticated user is an
 * administrator. A wrong PIN gives false instead of an AuthenticationException; other errors still
 * propagate.
 */
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Plugin.Sdk.Wpf.Extensions {
    public static class ViewManagerExtensions {
        public static bool CheckAdminPermission(this IViewManager viewManager) {
            var operations = Resto.Front.Api.PluginContext.Operations;

            try {
                return operations.GetUser(operations.AuthenticateByPin(viewManager.ShowKeypadDialog("Пин-код администратора"))).IsAdmin;
            }
            catch (AuthenticationException) {
                return false;
            }
        }
    }
}
