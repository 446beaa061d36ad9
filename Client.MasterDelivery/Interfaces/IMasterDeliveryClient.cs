/*
 * Contract for the delivery-service client, which the plug-in container binds to
 * MasterDeliveryClient. Nullable results mark calls that can come back empty; GetOrder and
 * GetCourier always expect an answer.
 */
using System;
using Client.MasterDelivery.Enums;
using Client.MasterDelivery.Models.Courier;
using Client.MasterDelivery.Models.Order;

namespace Client.MasterDelivery.Interfaces {
    public interface IMasterDeliveryClient {
        Guid? GetPlaceId(Guid departmentId);
        Guid? CreateOrder(RequestOrderEntity order);
        StatusOrder? CheckOrderStatus(Guid orderId);
        ResponseOrderEntity GetOrder(Guid orderId);
        CourierEntity GetCourier(Guid orderId);
        bool CancelOrder(Guid orderId, CancelCode code, string reason);
    }
}
