/*
 * Order body posted to the delivery service, filled from a terminal delivery by ToMDOrder. PlaceId
 * is not set there and is left for the caller.
 */
using System;

namespace Client.MasterDelivery.Models.Order {
    public class RequestOrderEntity {
        public Guid PlaceId { get; set; }

        public int Number { get; set; }

        public string CustomerName { get; set; }

        public string Phone { get; set; }

        public string Address { get; set; }

        public string Comment { get; set; }

        public decimal Sum { get; set; }

        public bool IsPaid { get; set; }

        public DateTime ExpectedTime { get; set; }
    }
}
