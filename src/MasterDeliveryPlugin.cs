/*
 * Plug-in entry point. The constructor builds an Autofac container holding the terminal services,
 * a memory cache, a file logger, the settings and the UI services. It publishes that container for
 * WPF code and adds a terminal button that opens the settings window. Types marked with the
 * precreation attribute are created as soon as the container is built. Dispose removes the button
 * before disposing the container and what it created.
 */
using System;
using System.IO;
using System.Linq;
using Autofac;
using Client.MasterDelivery;
using Client.MasterDelivery.Interfaces;
using Client.MasterDelivery.Models;
using LazyCache;
using LazyCache.Providers;
using Microsoft.Extensions.Caching.Memory;
using Plugin.App.Interfaces;
using Plugin.App.Services;
using Plugin.App.Wpf.ViewModels;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.Services;
using Resto.Front.Api;
using Serilog;

namespace Plugin.App {
    [PluginLicenseModuleId(GeneralConstantsService.PluginLicense)]
    public class MasterDeliveryPlugin : IFrontPlugin {
        private readonly IContainer _container;
        private readonly IDisposable _button;

        public MasterDeliveryPlugin() {
            // The log file sits next to the plug-in assembly, not in the configs directory.
            var logPath = Path.Combine(Path.GetDirectoryName(GetType().Assembly.Location)!, "master_delivery.log");

            var builder = new ContainerBuilder();
            builder.RegisterInstance(new LoggerConfiguration().WriteTo.File(logPath).CreateLogger()).As<ILogger>();
            builder.RegisterInstance(PluginContext.Operations);
            builder.RegisterInstance(PluginContext.Notifications);
            builder.RegisterInstance(PluginContext.Integration);
            // Logs in once at start with the fixed PIN and registers those credentials for every
            // consumer; if authentication throws, the constructor fails and the plug-in does not
            // start.
            builder.RegisterInstance(PluginContext.Operations.AuthenticateByPin(new GeneralConstantsService().IikoUserPin));
            builder.RegisterInstance(new CachingService(new MemoryCacheProvider(new MemoryCache(new MemoryCacheOptions()))))
                .As<IAppCache>();
            builder.RegisterType<MasterDeliveryConfigurationService>().As<BaseConfigurationService<MasterDeliveryConfig>>().SingleInstance();
            // No lifetime is given, so each resolve is per dependency and reads the settings
            // currently cached; a MasterDeliveryClient created after Save gets the new server and
            // token.
            builder.Register(c => c.Resolve<BaseConfigurationService<MasterDeliveryConfig>>().Get());
            builder.RegisterType<MasterDeliveryClient>().As<IMasterDeliveryClient>();
            builder.RegisterType<ViewService>().As<IViewService>();
            builder.RegisterType<DialogService>().As<IDialogService>();
            // The app's own subclass fills the SDK's abstract ResourceService; as a single
            // instance it gives every window the same Theme.
            builder.RegisterType<Services.ResourceService>().As<Sdk.Wpf.Services.ResourceService>().SingleInstance();
            builder.RegisterType<MasterDeliveryConfigurationViewModel>();
            // The false argument means the attribute must sit on the type itself, not on a base
            // class. AutoActivate makes these singletons start during Build, before the button
            // exists.
            builder.RegisterTypes(GetType().Assembly.GetExportedTypes().Where(type => type.IsDefined(typeof(PrecreationAttribute), false)).ToArray())
                .SingleInstance().AutoActivate();

            // Must be set before any dialog opens, since DialogService resolves view models
            // through this static.
            Sdk.Wpf.PluginContext.Container = _container = builder.Build();

            // IViewService is resolved at click time, so each click gets its own instance.
            _button = PluginContext.Integration.AddButton("Master Delivery",
                viewManager => _container.Resolve<IViewService>().ShowMasterDeliveryConfiguration(viewManager));
        }

        /// <summary>
        /// The button goes first, so no click can reach a container that is already disposed.
        /// </summary>
        public void Dispose() {
            _button.Dispose();
            _container.Dispose();
        }
    }
}
