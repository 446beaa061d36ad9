// Stand-in for the Master Delivery service: its HTTP API on 127.0.0.1, in memory, and calls for its staff's side.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Client.MasterDelivery.Enums;
using Client.MasterDelivery.Models.Courier;
using Client.MasterDelivery.Models.Order;
using Newtonsoft.Json;

namespace MasterDelivery {
    public class MasterDeliveryService : IDisposable {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _token;
        private readonly Dictionary<Guid, Guid> _places = new Dictionary<Guid, Guid>();
        private readonly List<ResponseOrderEntity> _orders = new List<ResponseOrderEntity>();

        public MasterDeliveryService(int port, string token) {
            _token = token;
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            Task.Run(Listen);
        }

        public Guid AddPlace(Guid departmentId) {
            lock (_orders) return _places[departmentId] = Guid.NewGuid();
        }

        public void SetStatus(Guid orderId, StatusOrder status, string? reason) {
            lock (_orders) {
                var order = Find(orderId)!;
                (order.Status, order.CancelReason) = (status, reason);
            }
        }

        public void SetCourier(Guid orderId, string name, string phone) {
            lock (_orders) Find(orderId)!.Courier = new CourierEntity { CourierName = name, PhoneNumber = phone };
        }

        public List<ResponseOrderEntity> GetOrders() {
            lock (_orders) return _orders.ToList();
        }

        public void Dispose() => _listener.Close();

        private ResponseOrderEntity? Find(Guid orderId) => _orders.FirstOrDefault(q => q.Id == orderId);

        private void Listen() {
            while (_listener.IsListening) {
                var context = _listener.GetContext(); // throws once closed
                var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                lock (_orders) using (var writer = new StreamWriter(context.Response.OutputStream)) {
                    var (code, answer) = Answer(context.Request, body);
                    context.Response.StatusCode = (int)code;
                    writer.Write(JsonConvert.SerializeObject(answer));
                }
            }
        }

        private (HttpStatusCode, object) Answer(HttpListenerRequest request, string body) {
            if (request.Headers["Authorization"] != "Bearer " + _token) return (HttpStatusCode.Unauthorized, "Неверный токен");

            var path = request.Url.AbsolutePath.Trim('/').Split('/');
            if (path[0] == "places")
                return _places.TryGetValue(Guid.Parse(request.QueryString["departmentId"]), out var placeId)
                    ? (HttpStatusCode.OK, placeId)
                    : (HttpStatusCode.NotFound, "Нет ресторана");

            var order = JsonConvert.DeserializeObject<ResponseOrderEntity>(body);
            if (path.Length == 1) {
                order!.Id = Guid.NewGuid();
                _orders.Add(order);
                return (HttpStatusCode.OK, order.Id);
            }

            var held = Find(Guid.Parse(path[1]));
            if (held == null) return (HttpStatusCode.NotFound, "Нет заказа");
            if (path.Length == 2) return (HttpStatusCode.OK, held);

            (held.Status, held.CancelReason) = (StatusOrder.RestaurantCancelledOrder, order!.CancelReason);
            return (HttpStatusCode.OK, true);
        }
    }
}
