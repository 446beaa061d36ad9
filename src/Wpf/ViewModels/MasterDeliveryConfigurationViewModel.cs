/*
 * State for the settings form. It copies the current settings into editable strings, showing
 * DeliverySources one per line. Save builds a new settings object from those strings and hands it
 * to the configuration service, which stores it and notifies subscribers.
 */
using System;
using System.Linq;
using Client.MasterDelivery.Models;
using Plugin.Sdk.Services;

namespace Plugin.App.Wpf.ViewModels {
    public class MasterDeliveryConfigurationViewModel {
        private readonly BaseConfigurationService<MasterDeliveryConfig> _configurationService;

        public MasterDeliveryConfigurationViewModel(BaseConfigurationService<MasterDeliveryConfig> configurationService) {
            _configurationService = configurationService;

            var config = configurationService.Get();
            (Server, Token, DeliverySources) = (config.Server, config.Token, string.Join(Environment.NewLine, config.DeliverySources));
        }

        public string Server { get; set; }

        public string Token { get; set; }

        public string DeliverySources { get; set; }

        public void Save() {
            _configurationService.Save(new MasterDeliveryConfig {
                Server = Server,
                Token = Token,
                DeliverySources = DeliverySources.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList()
            });
        }
    }
}
