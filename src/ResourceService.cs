/*
 * Loads the SDK's theme colour dictionaries as soon as it is constructed. Both theme URIs point
 * into the SDK assembly, and `IsDarkTheme` is fixed to false.
 */
using Plugin.Sdk.Wpf.Services;

namespace Plugin.App.Services {
    public class ResourceService : Sdk.Wpf.Services.ResourceService {
        public ResourceService() {
            Load();
        }

        protected override string DarkThemeUri => "/Plugin.Sdk.Wpf;component/Styles/theme.colors.dark.xaml";

        protected override string LightThemeUri => "/Plugin.Sdk.Wpf;component/Styles/theme.colors.light.xaml";

        protected override bool IsDarkTheme => false;
    }
}
