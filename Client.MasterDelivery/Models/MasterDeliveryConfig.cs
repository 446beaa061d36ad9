/*
 * Server address, bearer token and DeliverySources list for the delivery client; stored as XML,
 * with DeliverySources starting empty.
 */
using System.Collections.Generic;

namespace Client.MasterDelivery.Models {
    public class MasterDeliveryConfig {
        public string Server { get; set; }

        public string Token { get; set; }

        public List<string> DeliverySources { get; set; } = new List<string>();
    }
}
