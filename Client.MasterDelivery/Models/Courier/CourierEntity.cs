/*
 * Courier name and phone taken from an order reply of the delivery service.
 */
namespace Client.MasterDelivery.Models.Courier {
    public class CourierEntity {
        public string CourierName { get; set; }

        public string PhoneNumber { get; set; }
    }
}
