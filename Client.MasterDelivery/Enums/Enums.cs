/*
 * Order statuses read from the delivery service's order replies, and the one cancel code sent when
 * cancelling.
 */
namespace Client.MasterDelivery.Enums {
    public enum StatusOrder {
        OrderCreated, CourierAccepted, CourierOnTheWayToDelivery, OrderDelivered, OrderCancelled, RestaurantCancelledOrder,
        PaymentError, ProblemWithOrder
    }

    public enum CancelCode { Others }
}
