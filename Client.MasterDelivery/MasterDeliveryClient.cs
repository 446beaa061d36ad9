/*
 * Wraps the delivery service's REST API. Every call except GetCourier builds a relative path and
 * goes through Send, which joins the path to the configured server, adds the bearer token set once
 * in the constructor, posts an optional JSON body and reads JSON back synchronously. A failed
 * status gives null, false or the type's default. GetOrder is the exception: it throws on failure,
 * and GetCourier builds on it.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Client.MasterDelivery.Enums;
using Client.MasterDelivery.Interfaces;
using Client.MasterDelivery.Models;
using Client.MasterDelivery.Models.Courier;
using Client.MasterDelivery.Models.Order;
using Newtonsoft.Json;

namespace Client.MasterDelivery {
    public class MasterDeliveryClient : IMasterDeliveryClient {
        private readonly HttpClient _httpClient = new HttpClient();
        private readonly MasterDeliveryConfig _configuration;

        public MasterDeliveryClient(MasterDeliveryConfig configuration) {
            _configuration = configuration;
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", configuration.Token);
        }

        public Guid? GetPlaceId(Guid departmentId) => Send<Guid?>(HttpMethod.Get, "places?departmentId=" + departmentId);

        public Guid? CreateOrder(RequestOrderEntity order) => Send<Guid?>(HttpMethod.Post, "orders", order);

        /// <summary>
        /// A failed request makes Send return null, so the status is null too rather than an
        /// exception.
        /// </summary>
        public StatusOrder? CheckOrderStatus(Guid orderId) => Send<ResponseOrderEntity>(HttpMethod.Get, $"orders/{orderId}")?.Status;

        public ResponseOrderEntity GetOrder(Guid orderId) =>
            Send<ResponseOrderEntity>(HttpMethod.Get, $"orders/{orderId}", required: true)!;

        /// <summary>
        /// Throws when the order request fails, through GetOrder; if the reply has no courier the
        /// result is null, since the ! only silences the compiler.
        /// </summary>
        public CourierEntity GetCourier(Guid orderId) => GetOrder(orderId).Courier!;

        public bool CancelOrder(Guid orderId, CancelCode code, string reason) =>
            Send<bool>(HttpMethod.Post, $"orders/{orderId}/cancel", new { Code = code, CancelReason = reason });

        private TResult? Send<TResult>(HttpMethod method, string path, object? body = null, bool required = false) {
            // TrimEnd keeps exactly one slash between server and path, whether or not Server ends
            // in '/'.
            var request = new HttpRequestMessage(method, _configuration.Server.TrimEnd('/') + "/" + path);
            if (body != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

            // Blocks on both async calls, so the method returns only after the whole reply body is
            // read; the body is read even on failure so it can go into the exception text.
            var response = _httpClient.SendAsync(request).GetAwaiter().GetResult();
            var content = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

            // For CancelOrder, TResult is bool, so a failed reply without required gives false;
            // for Guid? it gives null.
            if (response.IsSuccessStatusCode) return JsonConvert.DeserializeObject<TResult>(content);
            if (required) throw new HttpRequestException($"Master Delivery ответил {(int)response.StatusCode}: {content}");
            return default;
        }
    }
}
