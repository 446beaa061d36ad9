/*
 * Specializes `BaseConfigurationService` for `MasterDeliveryConfig` by naming its base and user
 * configuration files. The default has an empty Server and Token and an empty source list; the
 * worker ignores changes with an empty Server, and an empty list accepts every origin.
 */
using System.Collections.Generic;
using LazyCache;
using Serilog;
using Client.MasterDelivery.Models;
using Plugin.Sdk.Services;
using Resto.Front.Api;

namespace Plugin.App.Services {
    public class MasterDeliveryConfigurationService : BaseConfigurationService<MasterDeliveryConfig>{
        
        public MasterDeliveryConfigurationService(IPluginIntegrationService integrationService, IAppCache appCache, ILogger logger) : base(integrationService, appCache, logger) { }

        protected override MasterDeliveryConfig GetDefaultConfig() {
            return new MasterDeliveryConfig {
                Server = string.Empty, Token = string.Empty, DeliverySources = new List<string> { },
            };
        }
        
        protected override string BaseConfigFileName => "base.master_delivery_config.xml";

        protected override string ConfigFileName => "master_delivery_config.xml";
    }
}
