/*
 * Base for theme loading. A subclass supplies both theme URIs and says which one applies, then
 * calls Load to build Theme from the chosen relative URI. Theme stays null until Load runs.
 */
using System;
using System.Collections;
using System.Windows;

namespace Plugin.Sdk.Wpf.Services {
    public abstract class ResourceService {
        protected abstract string DarkThemeUri { get; }

        protected abstract string LightThemeUri { get; }

        protected abstract bool IsDarkTheme { get; }

        // A ResourceDictionary, so typed to load without WPF (Mono).
        public IDictionary Theme { get; private set; }

        protected void Load() {
            Theme = new ResourceDictionary { Source = new Uri(IsDarkTheme ? DarkThemeUri : LightThemeUri, UriKind.Relative) };
        }
    }
}
