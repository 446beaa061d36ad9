/*
 * Pairs a terminal delivery order id with its delivery-service order id and a service status.
 */
using System;
using Client.MasterDelivery.Enums;

namespace Plugin.App.Models {
    public class MasterDeliveryOrder {
        public Guid MasterDeliveryId { get; set; }

        public Guid IikoDeliveryOrderId { get; set; }

        public StatusOrder MasterDeliveryStatus { get; set; }
    }
}
