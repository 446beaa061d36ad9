/*
 * Forwards delivery orders created on the front terminal to an external delivery service through
 * `_client`, and applies that service's status changes back to the terminal orders. Each forwarded
 * order is tracked in `_masterDeliveryOrders` and also stored as JSON in the order's external
 * data, so `Initialize` can rebuild the list after a restart. A one-minute timer first runs
 * `CheckOrder`, which polls every tracked order and dispatches changed statuses through
 * `_statusOrderHandlers`. It then runs `DeleteDeliveryOrder`, which cancels on the service the
 * orders that the before-delete notification queued. Configuration changes replace `_client` and
 * `_deliverySources` at runtime.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Client.MasterDelivery.Enums;
using Client.MasterDelivery.Interfaces;
using Client.MasterDelivery.Models;
using Client.MasterDelivery.Models.Courier;
using Client.MasterDelivery.Models.Order;
using DynamicData;
using LazyCache;
using Newtonsoft.Json;
using Plugin.App.Extensions;
using Plugin.App.Models;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Polly;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using Serilog;

namespace Plugin.App.Workers {
    [Precreation]
    public class DeliveryOrderWorker : IWorker, IDisposable {
        /// <summary>
        /// Key under which each tracked order's record is kept in its external data;
        /// `AddInformation` writes it, `Initialize` reads it back and `RemoveInformation` deletes
        /// it.
        /// </summary>
        private const string ExternalDataKey = "MasterDelivery";

        /// <summary>
        /// Holds the configuration, notification and timer subscriptions until `Dispose`.
        /// </summary>
        private readonly CompositeDisposable _disposable = new CompositeDisposable();

        /// <summary>
        /// Pairs each service order ID with its terminal order ID and the last service status seen.
        /// Entries are added on creation or restart load and removed on cancellation, which is why
        /// the loops over it work on snapshots.
        /// </summary>
        private readonly ObservableCollection<MasterDeliveryOrder> _masterDeliveryOrders
            = new ObservableCollection<MasterDeliveryOrder>();

        /// <summary>
        /// Terminal order IDs queued by the before-delete notification; an ID leaves only after
        /// `DeleteDeliveryOrder` cancels the order on the service.
        /// </summary>
        private readonly ObservableCollection<Guid> _deletedOrders = new ObservableCollection<Guid>();
        private readonly ILogger _logger;
        /// <summary>
        /// Not readonly, because each accepted configuration change resolves a new client in its
        /// place.
        /// </summary>
        private IMasterDeliveryClient _client;

        private readonly IOperationService _operationService;

        private readonly ICredentials _credentials;
        private readonly IAppCache _cache;

        /// <summary>
        /// Origin names accepted for forwarding; null or empty means every origin is accepted by
        /// `CreateDeliveryOrder`.
        /// </summary>
        private List<string>? _deliverySources;

        /// <summary>
        /// Maps a service status to the action taken on the terminal order. A status without an
        /// entry only updates the stored status, and the two cancellation statuses share
        /// `OrderCanceled`.
        /// </summary>
        private readonly Dictionary<StatusOrder, StatusOrderHandler> _statusOrderHandlers;

        public DeliveryOrderWorker(ILogger logger, ICredentials credentials,
            INotificationService notificationService,
            IAppCache cache,
            IOperationService operationService,
            IMasterDeliveryClient masterDeliveryClient,
            BaseConfigurationService<MasterDeliveryConfig> configurationService) {
            _logger = logger;
            _credentials = credentials;
            _operationService = operationService;
            _client = masterDeliveryClient;

            _cache = cache;

            // Configurations without a Server are ignored, so the current client stays in use
            // until a usable one arrives; the new client is resolved from the container with the
            // configuration as a named parameter.
            configurationService.Changed
                .Where(q => q != null && !string.IsNullOrEmpty(q.Server))
                .Subscribe(conf => {
                    _client = Sdk.Wpf.PluginContext.Container.Resolve<IMasterDeliveryClient>(
                        new NamedParameter("configuration", conf)
                    );

                    // A null source list becomes empty, which `CreateDeliveryOrder` treats as
                    // accepting every origin.
                    _deliverySources = conf.DeliverySources ?? new List<string>();
                }).DisposeWith(_disposable);

            // The initial list may be null, which is handled the same way as an empty one.
            _deliverySources = configurationService.Get().DeliverySources;

            _statusOrderHandlers = new Dictionary<StatusOrder, StatusOrderHandler> {
                { StatusOrder.CourierAccepted, CourierAccepted },
                { StatusOrder.OrderCancelled, OrderCanceled },
                { StatusOrder.PaymentError, PaymentError },
                { StatusOrder.ProblemWithOrder, ProblemOrder },
                { StatusOrder.RestaurantCancelledOrder, OrderCanceled },
                { StatusOrder.OrderDelivered, OrderDelivered },
                { StatusOrder.CourierOnTheWayToDelivery, CourierReceivedOrder }
            };

            // Only creation events are handled, each 30 seconds after it arrives; the handler then
            // re-reads the order by ID instead of using the event's entity.
            notificationService.DeliveryOrderChanged
                .Where(q => q.EventType == EntityEventType.Created)
                .Delay(TimeSpan.FromSeconds(30), Scheduler.CurrentThread)
                .Subscribe(CreateDeliveryOrder).DisposeWith(_disposable);

            // Only delivery orders are queued for cancellation; other orders being deleted are
            // ignored.
            notificationService.BeforeDeleteOrder
                .Subscribe(args => {
                    if (args.Item1 is IDeliveryOrder deliveryOrder)
                        _deletedOrders.Add(deliveryOrder.Id);
                })
                .DisposeWith(_disposable);

            // Loads the previously tracked orders without blocking the constructor.
            Observable.Start(Initialize);

            // Both steps run in the same tick and in this order, so a status handler finishes
            // before queued deletions are processed.
            Observable.Interval(TimeSpan.FromMinutes(1))
                .Subscribe(_ => {
                    CheckOrder();
                    DeleteDeliveryOrder();
                }).DisposeWith(_disposable);
        }

        /// <summary>
        /// Fetches the assigned courier from the service and hands a comment with its name and
        /// phone to `SendOrderToKitchen`, which confirms and prints the order in the background.
        /// </summary>
        private void CourierAccepted(MasterDeliveryOrder orderInfo, IDeliveryOrder order) {
            var courier = _client.GetCourier(orderInfo.MasterDeliveryId);

            SendOrderToKitchen(orderInfo.IikoDeliveryOrderId,
                "На заказ назначен курьер " + courier.CourierName + ", тел: " + courier.PhoneNumber);
        }

        /// <summary>
        /// Prepares the delivery for sending and re-reads the order after each change, so the
        /// status check and the send see the updated order. Only if the order is then Waiting does
        /// it get the courier from `GetCourier(_cache)` and get sent; the log line is written
        /// either way. Each sleep blocks the timer callback for five seconds.
        /// </summary>
        private void CourierReceivedOrder(MasterDeliveryOrder orderInfo, IDeliveryOrder order) {
            _operationService.PrepareDeliveryForSending(_credentials, order, false);
            Thread.Sleep(TimeSpan.FromSeconds(5));

            order = _operationService.GetDeliveryOrderById(order.Id);
            var courier = _client.GetCourier(orderInfo.MasterDeliveryId);

            if (order.DeliveryStatus == DeliveryStatus.Waiting) {
                _operationService.ChangeDeliveryCourier(
                    true, order, _operationService.GetCourier(_cache),
                    _credentials
                );

                Thread.Sleep(TimeSpan.FromSeconds(5));

                order = _operationService.GetDeliveryOrderById(order.Id);
                _operationService.SendDelivery(_credentials, order);
            }

            _logger?.Information("Заказ №{0} был отправлен клиенту.\r\nКурьер - {1}\r\nТелефон - {2}",
                order.Number, courier.CourierName, courier.PhoneNumber);
        }

        /// <summary>
        /// Marks the order as a problem using the cancel reason the service reports for it, then
        /// logs the payment failure.
        /// </summary>
        private void PaymentError(MasterDeliveryOrder orderInfo, IDeliveryOrder order) {
            var responseOrder = _client.GetOrder(orderInfo.MasterDeliveryId);

            OrderMarkProblem(responseOrder.CancelReason, order);

            _logger?.Information("Заказ {0} был помечен проблемным из-за проблем с оплатой", order.Number);
        }

        /// <summary>
        /// Does the same as `PaymentError` but without its extra log line.
        /// </summary>
        private void ProblemOrder(MasterDeliveryOrder orderInfo, IDeliveryOrder order) {
            var responseOrder = _client.GetOrder(orderInfo.MasterDeliveryId);

            OrderMarkProblem(responseOrder.CancelReason, order);
        }

        /// <summary>
        /// Cancels the terminal order to match the service. If any payment is already processed,
        /// the order is only marked as a problem, with the reason given a prefix. Otherwise any
        /// printed items that are not deleted are removed without write-off, the order is re-read,
        /// and the delivery is cancelled with the cached cancel cause. On failure, the order is
        /// marked as a problem with the fetched reason, or with a manual-cancel message if the
        /// reason could not be fetched.
        /// </summary>
        private void OrderCanceled(MasterDeliveryOrder orderInfo, IDeliveryOrder order) {
            ResponseOrderEntity? responseOrder = null;
            try {
                responseOrder = _client.GetOrder(orderInfo.MasterDeliveryId);

                if (order.Payments.Any(q => q.Status == PaymentStatus.Processed)) {
                    OrderMarkProblem("ЗАКАЗ ОТМЕНЕН: " + responseOrder.CancelReason, order);
                }
                else {
                    var printedOrderItems = order.Items.Where(q => q.PrintTime.HasValue && !q.Deleted).ToList();

                    if (printedOrderItems.Count > 0) {
                        var editSession = PluginContext.Operations.CreateEditSession();

                        // `Last` throws if no active removal type has NoWriteoff; the catch below
                        // then marks the order as a problem.
                        var removeType = PluginContext.Operations.GetActiveRemovalTypes().Last(
                            rt => rt.WriteoffType.Equals(WriteoffType.NoWriteoff)
                        );

                        editSession.DeletePrintedOrderItems(
                            responseOrder.CancelReason,
                            WriteoffOptions.WithoutWriteoff(removeType),
                            order, printedOrderItems
                        );

                        PluginContext.Operations.SubmitChanges(_credentials, editSession);

                        // Re-read so that `CancelNewDelivery` receives the order without the
                        // removed items.
                        order = PluginContext.Operations.GetDeliveryOrderById(order.Id);
                    }

                    _operationService.CancelNewDelivery(_credentials, order,
                        _operationService.GetCancelCause(_cache), responseOrder.CancelReason);
                }

                _logger?.Information("Заказ {0} был отменен - {1}", order.Number, responseOrder.CancelReason);
            }
            catch (Exception ex) {
                _logger?.Error(ex, "При отмене заказа №{0} произошел сбой: {1}", order.Number, ex.Message);

                OrderMarkProblem(responseOrder?.CancelReason ?? "Необходимо отменить заказ вручную", order);
            }

            // Reached on success and on failure alike: the stored record is deleted in the
            // background and the order is no longer polled.
            Observable.Start(() => { RemoveInformation(orderInfo.IikoDeliveryOrderId); });
            _masterDeliveryOrders.Remove(orderInfo);
        }

        /// <summary>
        /// Completes the delivery only when the terminal shows it OnWay; in any other state
        /// `CheckOrder` still records the new status but nothing is edited. The actual deliver time
        /// is the local time at processing.
        /// </summary>
        private void OrderDelivered(MasterDeliveryOrder orderInfo, IDeliveryOrder order) {
            if (order.DeliveryStatus == DeliveryStatus.OnWay) {
                var editSession = _operationService.CreateEditSession();
                editSession.SetDeliveryDelivered(order);
                editSession.ChangeDeliveryActualDeliverTime(DateTime.Now, order);
                _operationService.SubmitChanges(_credentials, editSession);

                _logger?.Information("Заказ {0} был доставлен", order.Number);
            }
        }

        /// <summary>
        /// For each queued ID whose order has a cancel comment, cancels the matching tracked order
        /// on the service with code Others and that comment. On success the order is untracked, its
        /// stored record is removed and the ID is dequeued. IDs without a comment or a tracked
        /// entry, and cancellations that return false or throw, stay queued and are retried next
        /// minute.
        /// </summary>
        private void DeleteDeliveryOrder() {
            var deleteOrders = new List<Guid>();

            if (_deletedOrders.Any()) {
                // Iterates a copy, so the before-delete notification can add IDs while the loop
                // runs.
                foreach (var orderId in _deletedOrders.ToList()) {
                    var order = _operationService.GetDeliveryOrderById(orderId);

                    if (!string.IsNullOrEmpty(order.CancelComment)) {
                        try {
                            var orderInfo = _masterDeliveryOrders.FirstOrDefault(q =>
                                q.IikoDeliveryOrderId.Equals(order.Id))
                                           ?? throw new
                                               ArgumentException(
                                                   $"Удаляемый заказ №{order.Number} не был найден в списке обрабатываемых службой заказах");

                            if (_client.CancelOrder(orderInfo.MasterDeliveryId, CancelCode.Others, order.CancelComment)) {
                                _masterDeliveryOrders.Remove(orderInfo);
                                Observable.Start(() => { RemoveInformation(orderInfo.IikoDeliveryOrderId); });
                                deleteOrders.Add(orderId);
                            }
                        }
                        catch (Exception ex) {
                            _logger?.Error(ex, "{0}", ex.Message);
                        }
                    }
                }
            }

            // Dequeues only the IDs that were cancelled; the rest wait for the next tick.
            _deletedOrders.Remove(deleteOrders);
        }

        /// <summary>
        /// Polls the service status of each tracked order. An unchanged status is skipped; a new
        /// one runs its handler, if any, and is then stored. For example, stored OrderCreated and
        /// fetched CourierAccepted runs `CourierAccepted` once, and the next tick sees the same
        /// status and skips it. A failure in fetching or in the handler is logged and leaves the
        /// stored status as it was, so the same transition is tried again next minute.
        /// </summary>
        private void CheckOrder() {
            if (_masterDeliveryOrders.Count > 0) {
                // Snapshot because `OrderCanceled` removes entries during the loop.
                foreach (var orderInfo in _masterDeliveryOrders.ToList()) {
                    try {
                        var status = _client.CheckOrderStatus(orderInfo.MasterDeliveryId)
                                     ?? throw new
                                         ArgumentException(
                                             $"Не удалось получить статус для заказа от службы МД:\r\r" +
                                             $"Iiko - {orderInfo.IikoDeliveryOrderId}\r\nMaster Delivery - {orderInfo.MasterDeliveryId}"
                                         );

                        if (orderInfo.MasterDeliveryStatus == status) continue;

                        var iikoOrder = _operationService.GetDeliveryOrderById(orderInfo.IikoDeliveryOrderId)
                                        ?? throw new
                                            ArgumentException(
                                                $"Не удалось найти в системе закза с id - {orderInfo.IikoDeliveryOrderId}"
                                            );

                        if (_statusOrderHandlers.TryGetValue(status, out var statusHandler)) {
                            statusHandler(orderInfo, iikoOrder);
                        }

                        // Stored only after the handler returns without throwing.
                        orderInfo.MasterDeliveryStatus = status;
                    }
                    catch (Exception ex) {
                        _logger?.Error(ex, ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Runs in the background: re-reads the order, sets the delivery comment and confirm time
        /// in one edit session, then prints the order's cooking items. Failures are logged as
        /// warnings and rethrown into the observable that `Observable.Start` returns.
        /// </summary>
        private void SendOrderToKitchen(Guid orderId, string comment) {
            Observable.Start(() => {
                try {
                    IDeliveryOrder confirmOrder = PluginContext.Operations.GetDeliveryOrderById(orderId)
                                       ?? throw new
                                           ArgumentNullException(nameof(confirmOrder),
                                               $"не удалось найти заказ {orderId}");

                    var editSession = PluginContext.Operations.CreateEditSession();
                    editSession.ChangeDeliveryComment(comment, confirmOrder);
                    editSession.ChangeDeliveryConfirmTime(DateTime.Now, confirmOrder);
                    PluginContext.Operations.SubmitChanges(_credentials, editSession);

                    PluginContext.Operations.PrintOrderItems(_credentials, confirmOrder,
                        confirmOrder.GetOrderCookingItems());

                    _logger?.Information($"Заказ {confirmOrder.Number} был передан на кухню");
                }
                catch (Exception exception) {
                    _logger?.Warning(
                        exception,
                        "При попытке отправить заказ на кухню произошел сбой: {ExMessage}",
                        exception.Message
                    );

                    throw;
                }
            });
        }

        /// <summary>
        /// Forwards a new terminal delivery order. It converts the order with `ToMDOrder`, sets the
        /// place ID resolved from the terminal's department, and creates the order on the service.
        /// The returned ID is tracked with status OrderCreated and stored in the order's external
        /// data in the background. Any failure after the order was loaded marks it as a problem,
        /// using the exception message.
        /// </summary>
        private void CreateDeliveryOrder(EntityChangedEventArgs<IDeliveryOrder> args) {
            IDeliveryOrder? order = null;

            try {
                order = _operationService.GetDeliveryOrderById(args.Entity.Id) ??
                        throw new ArgumentNullException(nameof(order),
                            $"Не удалось получить заказ доставки с ID {args.Entity.Id}");

                _logger.Information($"На терминале был создан заказ №{order.Number} от доставки {order.OriginName}");

                // Origin matching ignores case under the current culture: with sources ["A"],
                // origin "a" is forwarded and origin "B" is skipped; with no sources, every origin
                // is forwarded.
                if (_deliverySources != null && _deliverySources.Any() && !_deliverySources.Contains(order.OriginName, StringComparer.CurrentCultureIgnoreCase)) {
                    return;
                }

                var mdOrderEntity = order.ToMDOrder();

                var placeId = _client.GetPlaceId(_operationService.GetDepartmentId());

                // A missing place ID stops the flow before anything is created on the service.
                if (!placeId.HasValue)
                    throw new ArgumentNullException(nameof(mdOrderEntity.PlaceId),
                        "Не удалось получить ID ресторана в Master Delivery");
                mdOrderEntity.PlaceId = placeId.Value;


                Guid newOrderId = _client.CreateOrder(mdOrderEntity)
                                 ?? throw new
                                     ArgumentNullException(nameof(newOrderId),
                                         "Не удалось получить ID для нового заказа доставки от службы Master Delivery");

                var masterDeliveryOrderInfo = new MasterDeliveryOrder {
                    MasterDeliveryId = newOrderId,
                    IikoDeliveryOrderId = order.Id,
                    MasterDeliveryStatus = StatusOrder.OrderCreated
                };
                _masterDeliveryOrders.Add(masterDeliveryOrderInfo);

                Observable.Start(() => {
                    AddInformation(masterDeliveryOrderInfo.IikoDeliveryOrderId, masterDeliveryOrderInfo);
                });

                _logger?.Information("Заказ {0} был передан в службу Master Delivery \r\n {1}",
                    order.Number, masterDeliveryOrderInfo.ToJson(Formatting.Indented));
            }
            catch (Exception ex) {
                if (order != null)
                    OrderMarkProblem(ex.Message, order);

                _logger?.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Sets the problem comment and the problem flag in one edit session; a null order is
        /// ignored.
        /// </summary>
        private void OrderMarkProblem(string comment, IDeliveryOrder order) {
            if (order != null) {
                var editSession = _operationService.CreateEditSession();
                editSession.ChangeDeliveryProblemComment(comment, order);
                editSession.ChangeDeliveryProblemStatus(true, order);
                _operationService.SubmitChanges(_credentials, editSession);

                _logger?.Information("Заказ {0} был помечен проблемным по причине - {1}", order.Number, comment);
            }
        }

        /// <summary>
        /// Starts a task that goes through the orders returned by `GetDeliveryOrders(false)` and
        /// tracks again each order whose external data under `ExternalDataKey` holds a record. A
        /// record that fails to load is logged and skipped, and the other orders still load.
        /// </summary>
        private void Initialize() {
            Task.Factory.StartNew(() => {
                foreach (var order in _operationService.GetDeliveryOrders(false)) {
                    try {
                        var masterDeliveryOrderJson = _operationService.TryGetOrderExternalDataByKey(order,
                            ExternalDataKey);

                        if (!string.IsNullOrEmpty(masterDeliveryOrderJson)) {
                            _masterDeliveryOrders.Add(masterDeliveryOrderJson.GetObjectFromJson<MasterDeliveryOrder>());
                        }
                    }
                    catch (Exception exception) {
                        _logger.Error(exception, exception.Message);
                    }
                }
            });

            _logger.Information("Initialize MD worker, load {0} order", _masterDeliveryOrders.Count);
        }

        /// <summary>
        /// Stores `data` as indented JSON under `ExternalDataKey`, with up to 20 retries after the
        /// first attempt on any exception and a log line for each retry. The order is looked up
        /// once before retrying; a missing order or exhausted retries are logged, not thrown.
        /// </summary>
        private void AddInformation(Guid orderId, object data) {
            try {
                var retryCount = 20;
                IDeliveryOrder order = _operationService.GetDeliveryOrderById(orderId)
                            ?? throw new ArgumentNullException(nameof(order),
                                $"Не удалось получить заказ доставки с ID {orderId}");

                Policy.Handle<Exception>().Retry(retryCount, (_, i, _) => {
                    _logger.Information(
                        $"[{i}/{retryCount}] Попытка записи информации к заказу №{order.Number}");
                }).Execute(() => {
                    _operationService.AddOrderExternalData(
                        ExternalDataKey,
                        data.ToJson(Formatting.Indented),
                        false, order,
                        _credentials
                    );
                });
            }
            catch (Exception exception) {
                _logger.Error(exception, "При попытке добавить информацию к заказу {0}, произошел сбой: {1}", orderId,
                    exception.Message);
            }
        }

        /// <summary>
        /// Deletes the record under `ExternalDataKey`, with the same lookup, retry count and error
        /// logging as `AddInformation`.
        /// </summary>
        private void RemoveInformation(Guid orderId) {
            try {
                var retryCount = 20;
                IDeliveryOrder order = _operationService.GetDeliveryOrderById(orderId)
                            ?? throw new ArgumentNullException(nameof(order),
                                $"Не удалось получить заказ доставки с ID {orderId}");

                Policy.Handle<Exception>().Retry(retryCount, (_, i, _) => {
                    _logger.Information(
                        $"[{i}/{retryCount}] Попытка удалить информацию у заказа №{order.Number}");
                }).Execute(() => {
                    _operationService.DeleteOrderExternalData(
                        ExternalDataKey,
                        order,
                        _credentials
                    );
                });
            }
            catch (Exception exception) {
                _logger.Error(exception,
                    "При попытке удалить информацию у заказа {0}, произошел сбой: {1}", orderId,
                    exception.Message);
            }
        }

        #region IDisposable

        /// <summary>
        /// Ends all subscriptions, which stops the minute polling and the order notifications.
        /// </summary>
        public void Dispose() {
            _disposable?.Dispose();
        }

        #endregion

        /// <summary>
        /// Shared handler signature: the tracked record, and the terminal order that `CheckOrder`
        /// has just read.
        /// </summary>
        private delegate void StatusOrderHandler(MasterDeliveryOrder orderInfo, IDeliveryOrder order);
    }
}
