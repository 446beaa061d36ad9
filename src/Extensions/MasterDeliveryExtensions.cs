/*
 * Bridges terminal objects to the delivery service. It turns a delivery order into the request
 * body, and looks up the terminal user and the cancel cause that carry the fixed service name.
 * Each lookup is cached after it first succeeds.
 */
using System.Linq;
using Client.MasterDelivery.Models.Order;
using LazyCache;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Extensions {
    public static class MasterDeliveryExtensions {
        // The name of the courier and of the delivery cancel cause kept for Master Delivery.
        private const string MasterDeliveryName = "Master Delivery";

        /// <summary>
        /// IsPaid is true when at least one payment is processed, so an order with one processed
        /// and one new payment counts as paid.
        /// </summary>
        public static RequestOrderEntity ToMDOrder(this IDeliveryOrder order) {
            return new RequestOrderEntity {
                Number = order.Number, CustomerName = order.CustomerName, Phone = order.Phone, Address = order.Address,
                Comment = order.Comment, Sum = order.Sum, ExpectedTime = order.ExpectedDeliverTime,
                IsPaid = order.Payments.Any(q => q.Status == PaymentStatus.Processed)
            };
        }

        /// <summary>
        /// First throws InvalidOperationException when no user has exactly that name; once a match
        /// is cached, later changes to the user list are not seen.
        /// </summary>
        public static User GetCourier(this IOperationService operationService, IAppCache cache) =>
            cache.GetOrAdd("MasterDeliveryCourier", () => operationService.GetUsers().First(q => q.Name == MasterDeliveryName));

        public static DeliveryCancelCause GetCancelCause(this IOperationService operationService, IAppCache cache) =>
            cache.GetOrAdd("MasterDeliveryCancelCause",
                () => operationService.GetDeliveryCancelCauses().First(q => q.Name == MasterDeliveryName));
    }
}
