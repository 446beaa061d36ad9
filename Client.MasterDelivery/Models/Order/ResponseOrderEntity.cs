/*
 * Order as the delivery service returns it: the posted fields plus id, status, and an optional
 * cancel reason and courier.
 */
using System;
using Client.MasterDelivery.Enums;
using Client.MasterDelivery.Models.Courier;

namespace Client.MasterDelivery.Models.Order {
    public class ResponseOrderEntity : RequestOrderEntity {
        public Guid Id { get; set; }

        public StatusOrder Status { get; set; }

        public string? CancelReason { get; set; }

        public CourierEntity? Courier { get; set; }
    }
}
