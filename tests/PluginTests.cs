using System;
using System.IO;
using System.Linq;
using System.Threading;
using Autofac;
using Client.MasterDelivery;
using Client.MasterDelivery.Enums;
using Client.MasterDelivery.Models;
using Client.MasterDelivery.Models.Order;
using LazyCache;
using LazyCache.Providers;
using MasterDelivery;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using Plugin.App.Models;
using Plugin.App.Services;
using Plugin.App.Wpf.ViewModels;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Wpf.Extensions;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Serilog.Core;
using Xunit;

namespace Plugin.App.Tests {
    public class PluginTests : IDisposable {
        private const string Server = "http://127.0.0.1:18470";
        /// <summary>
        /// Port 18470 must match Server, which Client and the later saved settings use; "token" is
        /// the only token this stub accepts.
        /// </summary>
        private readonly MasterDeliveryService _service = new MasterDeliveryService(18470, "token");
        /// <summary>
        /// The directory is named by a new GUID under the working directory, so config files
        /// written by one test never reach another.
        /// </summary>
        private readonly FrontHost _host = new FrontHost(Directory.CreateDirectory(Guid.NewGuid().ToString()).FullName);

        public PluginTests() {
            // Users[0] carries the PIN the plug-in's own user has, Users[1] is the only admin (PIN
            // 1111) and deletes an order in the full run.
            _host.Users.AddRange(new[] {
                new User { Pin = new GeneralConstantsService().IikoUserPin }, new User { Pin = "1111", IsAdmin = true },
                new User { Name = "Master Delivery" }
            });
            // The cancelled order's printed item is asserted to be written off with this
            // NoWriteoff type.
            _host.RemovalTypes.Add(new RemovalType { WriteoffType = WriteoffType.NoWriteoff });
            _host.CancelCauses.Add(new DeliveryCancelCause { Name = "Master Delivery" });
        }

        [Fact]
        public void SettingsComeFromConfigFileElseBaseFileElseDefaultsAndSavingReplacesThem() {
            // Service() builds each service on a fresh cache, so each Get reads the files rather
            // than an earlier result. With no file, Server is empty. The first save writes
            // configPath, which is then moved to the base name and replaced by text that is not
            // XML, so the next read must give the base file's value.
            var configPath = Path.Combine(_host.GetConfigsDirectoryPath(), "master_delivery_config.xml");
            Assert.Equal(string.Empty, Service().Get().Server);
            Service().Save(new MasterDeliveryConfig { Server = "http://base" });
            File.Move(configPath, Path.Combine(_host.GetConfigsDirectoryPath(), "base.master_delivery_config.xml"));
            File.WriteAllText(configPath, "не xml");
            Assert.Equal("http://base", Service().Get().Server);

            // A save through one instance must show both in its own Get and in a new instance,
            // which reads the replaced file.
            var service = Service();
            service.Save(new MasterDeliveryConfig { Server = "http://saved" });
            Assert.Equal(("http://saved", "http://saved"), (service.Get().Server, Service().Get().Server));
        }

        [Fact]
        public void OnlyAPinOfAnAdminPassesTheAdminCheck() {
            // The PINs are, in order, the admin's 1111, the non-admin Users[0] PIN, and one no
            // user has; Typed is the PIN the host reports as entered during the check.
            Assert.Equal(new[] { true, false, false }, new[] { "1111", _host.Users[0].Pin, "0000" }.Select(pin => {
                _host.Typed = pin;
                return _host.CheckAdminPermission();
            }));
        }

        [Fact]
        public void AnErrorAnswerOfMasterDeliveryIsAnExceptionWhereAnAnswerIsRequired() {
            // The stub checks the token before the path, so Guid.Empty is never looked up and the
            // 401 body text must end up in the exception message.
            Assert.Contains("Неверный токен", Assert.ThrowsAny<Exception>(() => Client("wrong").GetOrder(Guid.Empty)).Message);
        }

        // Linked orders are there before the start, as after a restart. The settings name a wrong server until the
        // first one-minute check is over; the second one acts. Each new order is taken 30 s after it is created.
        [Fact]
        public void StartedPluginFollowsLinkedOrdersAndSendsNewOnesOnTheSavedSettings() {
            // This second stub has no places and no orders and is what the first saved settings
            // point at; the linked orders and the place exist only on _service.
            using var second = new MasterDeliveryService(18471, "second");
            // The place is registered on the 18470 stub for the host's department, and the sent
            // order must carry this id.
            var placeId = _service.AddPlace(_host.DepartmentId);
            Service().Save(new MasterDeliveryConfig { Server = "http://127.0.0.1:18471", Token = "second", DeliverySources = { "Сайт" } });

            // Linked creates the order on the 18470 stub, stores the link JSON under the
            // MasterDelivery key and adds the order to the host; only then does it set the stub's
            // status and courier, all before the plug-in starts.
            DeliveryOrder Linked(StatusOrder status, string? reason = null) {
                var order = NewOrder("Сайт");
                var id = Client("token").CreateOrder(new RequestOrderEntity())!.Value;
                order.ExternalData["MasterDelivery"] =
                    new MasterDeliveryOrder { MasterDeliveryId = id, IikoDeliveryOrderId = order.Id }.ToJson(Formatting.Indented);
                _host.Orders.Add(order);
                _service.SetStatus(id, status, reason);
                _service.SetCourier(id, "Иван", "+7900");
                return order;
            }

            var accepted = Linked(StatusOrder.CourierAccepted);
            var onTheWay = Linked(StatusOrder.CourierOnTheWayToDelivery);
            var delivered = Linked(StatusOrder.OrderDelivered);
            // This order starts as OnWay so that its move to Delivered can be seen.
            delivered.DeliveryStatus = DeliveryStatus.OnWay;
            var paymentError = Linked(StatusOrder.PaymentError, "Не оплачен");
            var cancelled = Linked(StatusOrder.OrderCancelled, "Нет курьеров");
            // One printed item and one unprinted: the printed one must be written off with
            // NoWriteoff and the other must not be marked deleted.
            cancelled.Items = new[] { new OrderItem { PrintTime = DateTime.Now }, new OrderItem() };
            var paidCancelled = Linked(StatusOrder.RestaurantCancelledOrder, "Закрыто");
            // With a processed payment, this restaurant cancellation is expected to end as a
            // problem carrying the prefixed reason.
            paidCancelled.Payments = new[] { new PaymentItem { Status = PaymentStatus.Processed } };
            // This order stays OrderCreated until the host deletes it with reason "Отказ", which
            // must reach the stub as its cancel reason.
            var deleted = Linked(StatusOrder.OrderCreated);
            var plugin = new MasterDeliveryPlugin();
            // Constructing the plug-in adds its button at once.
            Assert.True(_host.Buttons.ContainsKey("Master Delivery"));

            // noPlace's lower-case origin still gets it sent under the first settings, as its
            // place error shows; otherSource's origin is in no source list at the time it is
            // created.
            var (noPlace, otherSource, sent) = (NewOrder("сайт"), NewOrder("Телефон"), NewOrder("Телефон"));
            // A period of -1 (Timeout.Infinite) makes the timer fire once, a second later, on a
            // pool thread.
            using var timer = new Timer(_ => _host.CreateDeliveryOrder(otherSource), null, 1000, -1);
            _host.CreateDeliveryOrder(noPlace);
            _host.DeleteOrder(deleted, "Отказ", _host.Users[1]);
            // noPlace, created at the start, is taken after 30 s, so it is handled while the first
            // settings still hold.
            Thread.Sleep(45000);

            // Resolves the view model from the container the started plug-in set; saving it points
            // the plug-in at the 18470 stub with source "Телефон".
            var viewModel = Sdk.Wpf.PluginContext.Container.Resolve<MasterDeliveryConfigurationViewModel>();
            (viewModel.Server, viewModel.Token, viewModel.DeliverySources) = (Server, "token", "Телефон");
            viewModel.Save();
            // sent is created after the switch, so it must reach the 18470 stub with the
            // registered place.
            _host.CreateDeliveryOrder(sent);
            var unlinked = new[] { cancelled, paidCancelled, deleted };
            // WaitFor gives up without failing, so if the wait runs out it shows as a failed
            // assertion below.
            WaitFor(() => onTheWay.Courier != null && accepted.Items[0].PrintTime != null && unlinked.All(q => q.ExternalData.Count == 0));
            // Stops the plug-in before the checks; its button must be gone at the end.
            plugin.Dispose();

            Assert.Equal(("На заказ назначен курьер Иван, тел: +7900", true, true),
                (accepted.Comment, accepted.ConfirmTime.HasValue, accepted.Items[0].PrintTime.HasValue));
            Assert.Equal((DeliveryStatus.OnWay, DeliveryStatus.Delivered), (onTheWay.DeliveryStatus, delivered.DeliveryStatus));
            Assert.Equal((true, "Не оплачен"), (paymentError.IsProblem, paymentError.ProblemComment));
            Assert.Equal((DeliveryStatus.Cancelled, "Нет курьеров", WriteoffType.NoWriteoff, false),
                (cancelled.DeliveryStatus, cancelled.CancelComment, cancelled.Items[0].Writeoff?.RemovalType.WriteoffType, cancelled.Items[1].Deleted));
            Assert.Equal((true, "ЗАКАЗ ОТМЕНЕН: Закрыто"), (paidCancelled.IsProblem, paidCancelled.ProblemComment));
            Assert.All(unlinked, q => Assert.Empty(q.ExternalData));
            Assert.Contains(_service.GetOrders(), q => q.CancelReason == "Отказ");
            Assert.StartsWith("Не удалось получить ID ресторана в Master Delivery", noPlace.ProblemComment);
            Assert.False(otherSource.IsProblem);
            var link = sent.ExternalData["MasterDelivery"].GetObjectFromJson<MasterDeliveryOrder>();
            // sent is the last order the stub received after the linked ones, and its sum is
            // NewOrder's 990.
            var order = _service.GetOrders().Last();
            Assert.Equal((order.Id, sent.Id, placeId, 990m), (link.MasterDeliveryId, link.IikoDeliveryOrderId, order.PlaceId, order.Sum));
            Assert.Empty(_host.Buttons);
        }

        private MasterDeliveryConfigurationService Service() {
            var cache = new CachingService(new MemoryCacheProvider(new MemoryCache(new MemoryCacheOptions())));
            return new MasterDeliveryConfigurationService(_host, cache, Logger.None);
        }

        public void Dispose() => _service.Dispose();

        private static MasterDeliveryClient Client(string token) =>
            new MasterDeliveryClient(new MasterDeliveryConfig { Server = Server, Token = token });

        private static DeliveryOrder NewOrder(string originName) =>
            new DeliveryOrder { OriginName = originName, Sum = 990, Items = new[] { new OrderItem() } };

        private static void WaitFor(Func<bool> done) {
            // Polls every 500 ms up to 300 times, about 150 s at most, and returns whether or not
            // done became true.
            for (var i = 0; i < 300 && !done(); i++) Thread.Sleep(500);
        }
    }
}
