/*
 * Holds one settable static Autofac container that plug-in code shares.
 */
using Autofac;

namespace Plugin.Sdk.Wpf {
    public static class PluginContext {
        public static IContainer Container { get; set; }
    }
}
