// Stand-in for iikoFront: the plug-in API's members that the plug-in calls, and a terminal in memory (FrontHost).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Resto.Front.Api {
    public interface IFrontPlugin : IDisposable { }

    public class PluginLicenseModuleIdAttribute : Attribute {
        public PluginLicenseModuleIdAttribute(int moduleId) => ModuleId = moduleId;

        public int ModuleId { get; }
    }

    public static class PluginContext {
        public static IOperationService Operations { get; internal set; }
        public static INotificationService Notifications { get; internal set; }
        public static IPluginIntegrationService Integration { get; internal set; }
    }

    public interface IOperationService {
        ICredentials AuthenticateByPin(string pin);
        User GetUser(ICredentials credentials);
        IEnumerable<User> GetUsers();
        Guid GetDepartmentId();
        IEnumerable<IDeliveryOrder> GetDeliveryOrders(bool includeDeleted);
        IDeliveryOrder? GetDeliveryOrderById(Guid orderId);
        IEnumerable<RemovalType> GetActiveRemovalTypes();
        IEnumerable<DeliveryCancelCause> GetDeliveryCancelCauses();
        EditSession CreateEditSession();
        void SubmitChanges(ICredentials credentials, EditSession editSession);
        void PrintOrderItems(ICredentials credentials, IOrder order, IEnumerable<OrderItem> orderItems);
        void PrepareDeliveryForSending(ICredentials credentials, IDeliveryOrder order, bool printBill);
        void ChangeDeliveryCourier(bool notifyCourier, IDeliveryOrder order, User courier, ICredentials credentials);
        void SendDelivery(ICredentials credentials, IDeliveryOrder order);
        void CancelNewDelivery(ICredentials credentials, IDeliveryOrder order, DeliveryCancelCause cancelCause, string comment);
        string? TryGetOrderExternalDataByKey(IOrder order, string key);
        void AddOrderExternalData(string key, string value, bool isPublic, IOrder order, ICredentials credentials);
        void DeleteOrderExternalData(string key, IOrder order, ICredentials credentials);
    }

    public interface INotificationService {
        IObservable<EntityChangedEventArgs<IDeliveryOrder>> DeliveryOrderChanged { get; }
        IObservable<(IOrder, ICredentials)> BeforeDeleteOrder { get; }
    }

    public interface IPluginIntegrationService {
        string GetConfigsDirectoryPath();
        IDisposable AddButton(string caption, Action<IViewManager> callback);
    }

    public class FrontHost : IOperationService, INotificationService, IPluginIntegrationService, IViewManager {
        private readonly Subject<EntityChangedEventArgs<IDeliveryOrder>> _deliveryOrderChanged = new Subject<EntityChangedEventArgs<IDeliveryOrder>>();
        private readonly Subject<(IOrder, ICredentials)> _beforeDeleteOrder = new Subject<(IOrder, ICredentials)>();
        private readonly string _configsDirectoryPath;

        public FrontHost(string configsDirectoryPath) {
            _configsDirectoryPath = configsDirectoryPath;
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            PluginContext.Integration = this;
        }

        public Guid DepartmentId { get; } = Guid.NewGuid();
        public List<DeliveryOrder> Orders { get; } = new List<DeliveryOrder>();
        public List<User> Users { get; } = new List<User>();
        public List<RemovalType> RemovalTypes { get; } = new List<RemovalType>();
        public List<DeliveryCancelCause> CancelCauses { get; } = new List<DeliveryCancelCause>();
        public Dictionary<string, Action<IViewManager>> Buttons { get; } = new Dictionary<string, Action<IViewManager>>();
        public IObservable<EntityChangedEventArgs<IDeliveryOrder>> DeliveryOrderChanged => _deliveryOrderChanged;
        public IObservable<(IOrder, ICredentials)> BeforeDeleteOrder => _beforeDeleteOrder;
        public string? Typed { get; set; } // on the terminal's keypad

        // The terminal holds no licence: every module is refused.
        public bool HasLicense(int moduleId) => false;

        public void CreateDeliveryOrder(DeliveryOrder order) {
            Orders.Add(order);
            _deliveryOrderChanged.OnNext(new EntityChangedEventArgs<IDeliveryOrder> { Entity = order, EventType = EntityEventType.Created });
        }

        public void DeleteOrder(DeliveryOrder order, string cancelComment, ICredentials credentials) {
            _beforeDeleteOrder.OnNext((order, credentials));
            (order.CancelComment, order.Deleted) = (cancelComment, true);
        }

        public ICredentials AuthenticateByPin(string pin) =>
            Users.FirstOrDefault(q => q.Pin == pin) ?? throw new AuthenticationException("Неверный пин-код");

        public User GetUser(ICredentials credentials) => (User)credentials;
        public IEnumerable<User> GetUsers() => Users;
        public Guid GetDepartmentId() => DepartmentId;
        public IEnumerable<IDeliveryOrder> GetDeliveryOrders(bool includeDeleted) => Orders.Where(q => includeDeleted || !q.Deleted).ToList();
        public IDeliveryOrder? GetDeliveryOrderById(Guid orderId) => Orders.FirstOrDefault(q => q.Id == orderId);
        public IEnumerable<RemovalType> GetActiveRemovalTypes() => RemovalTypes;
        public IEnumerable<DeliveryCancelCause> GetDeliveryCancelCauses() => CancelCauses;
        public EditSession CreateEditSession() => new EditSession();
        /// <summary>
        /// Credentials are accepted but never checked anywhere in this stub, whereas iikoFront
        /// checks the user's rights for such operations.
        /// </summary>
        public void SubmitChanges(ICredentials credentials, EditSession editSession) => editSession.Changes.ForEach(change => change());

        /// <summary>
        /// This stub prints nothing and only stamps each item with the local time, whereas
        /// iikoFront sends the items to printing.
        /// </summary>
        public void PrintOrderItems(ICredentials credentials, IOrder order, IEnumerable<OrderItem> orderItems) {
            foreach (var item in orderItems) item.PrintTime = DateTime.Now;
        }

        public void PrepareDeliveryForSending(ICredentials credentials, IDeliveryOrder order, bool printBill) =>
            DeliveryOrder.InStatus(order, DeliveryStatus.New).DeliveryStatus = DeliveryStatus.Waiting;

        public void ChangeDeliveryCourier(bool notifyCourier, IDeliveryOrder order, User courier, ICredentials credentials) =>
            ((DeliveryOrder)order).Courier = courier;

        public void SendDelivery(ICredentials credentials, IDeliveryOrder order) =>
            DeliveryOrder.InStatus(order, DeliveryStatus.Waiting).DeliveryStatus = ((DeliveryOrder)order).Courier != null
                ? DeliveryStatus.OnWay
                : throw new InvalidOperationException($"Заказ №{order.Number} без курьера");

        public void CancelNewDelivery(ICredentials credentials, IDeliveryOrder order, DeliveryCancelCause cancelCause, string comment) {
            var deliveryOrder = DeliveryOrder.InStatus(order, DeliveryStatus.New);
            (deliveryOrder.DeliveryStatus, deliveryOrder.CancelCause, deliveryOrder.CancelComment) = (DeliveryStatus.Cancelled, cancelCause, comment);
        }

        public string? TryGetOrderExternalDataByKey(IOrder order, string key) =>
            ((DeliveryOrder)order).ExternalData.TryGetValue(key, out var value) ? value : null;

        public void AddOrderExternalData(string key, string value, bool isPublic, IOrder order, ICredentials credentials) =>
            ((DeliveryOrder)order).ExternalData[key] = value;

        public void DeleteOrderExternalData(string key, IOrder order, ICredentials credentials) =>
            ((DeliveryOrder)order).ExternalData.Remove(key);

        public string GetConfigsDirectoryPath() => _configsDirectoryPath;
        /// <summary>
        /// No dialog is shown in this stub and the title is ignored; it returns whatever Typed
        /// holds, whereas iikoFront shows a keypad and returns what the user enters.
        /// </summary>
        public string? ShowKeypadDialog(string title) => Typed;

        /// <summary>
        /// No button is drawn in this stub; the callback is only stored under its caption for a
        /// caller to invoke, whereas iikoFront shows the button on the terminal.
        /// </summary>
        public IDisposable AddButton(string caption, Action<IViewManager> callback) {
            Buttons.Add(caption, callback);
            return Disposable.Create(() => Buttons.Remove(caption));
        }
    }
}

namespace Resto.Front.Api.Data.Orders {
    public enum DeliveryStatus { New, Waiting, OnWay, Delivered, Cancelled }

    public enum PaymentStatus { New, Processed }

    public interface IOrder { }

    public interface IDeliveryOrder : IOrder {
        Guid Id { get; }
        int Number { get; }
        IReadOnlyList<OrderItem> Items { get; }
        IReadOnlyList<PaymentItem> Payments { get; }
        string OriginName { get; }
        string CustomerName { get; }
        string Phone { get; }
        string Address { get; }
        string Comment { get; }
        decimal Sum { get; }
        DateTime ExpectedDeliverTime { get; }
        DeliveryStatus DeliveryStatus { get; }
        string? CancelComment { get; }
    }

    public class DeliveryOrder : IDeliveryOrder {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int Number { get; set; }
        public IReadOnlyList<OrderItem> Items { get; set; } = new List<OrderItem>();
        public IReadOnlyList<PaymentItem> Payments { get; set; } = new List<PaymentItem>();
        public string OriginName { get; set; }
        public string CustomerName { get; set; }
        public string Phone { get; set; }
        public string Address { get; set; }
        public string Comment { get; set; }
        public decimal Sum { get; set; }
        public DateTime ExpectedDeliverTime { get; set; }
        public DeliveryStatus DeliveryStatus { get; set; }
        public string? CancelComment { get; set; }
        public DeliveryCancelCause? CancelCause { get; set; }
        public User? Courier { get; set; }
        public bool IsProblem { get; set; }
        public string? ProblemComment { get; set; }
        public DateTime? ConfirmTime { get; set; }
        public DateTime? ActualDeliverTime { get; set; }
        public bool Deleted { get; set; }
        public Dictionary<string, string> ExternalData { get; } = new Dictionary<string, string>();

        public static DeliveryOrder InStatus(IDeliveryOrder order, DeliveryStatus status) => order.DeliveryStatus == status
            ? (DeliveryOrder)order
            : throw new InvalidOperationException($"Заказ №{order.Number} не в статусе {status}");
    }

    public class OrderItem {
        public DateTime? PrintTime { get; set; }
        public bool Deleted { get; set; }
        public WriteoffOptions? Writeoff { get; set; }
    }

    public class PaymentItem {
        public PaymentStatus Status { get; set; }
    }
}

namespace Resto.Front.Api.Data.Brd {
    public enum WriteoffType { Writeoff, NoWriteoff }

    public class User : ICredentials {
        public string Pin { get; set; }
        public string Name { get; set; }
        public bool IsAdmin { get; set; }
    }

    public class RemovalType {
        public WriteoffType WriteoffType { get; set; }
    }

    public class DeliveryCancelCause {
        public string Name { get; set; }
    }
}

namespace Resto.Front.Api.Data.Common {
    public enum EntityEventType { Created }

    public class EntityChangedEventArgs<T> {
        public T Entity { get; set; }
        public EntityEventType EventType { get; set; }
    }
}

namespace Resto.Front.Api.Data.Security {
    public interface ICredentials { }
}

namespace Resto.Front.Api.Editors.Stubs {
    public class EditSession {
        internal List<Action> Changes { get; } = new List<Action>();

        public void ChangeDeliveryComment(string comment, IDeliveryOrder order) => Change(order, q => q.Comment = comment);
        public void ChangeDeliveryConfirmTime(DateTime? time, IDeliveryOrder order) => Change(order, q => q.ConfirmTime = time);
        public void ChangeDeliveryActualDeliverTime(DateTime? time, IDeliveryOrder order) => Change(order, q => q.ActualDeliverTime = time);
        public void ChangeDeliveryProblemComment(string comment, IDeliveryOrder order) => Change(order, q => q.ProblemComment = comment);
        public void ChangeDeliveryProblemStatus(bool isProblem, IDeliveryOrder order) => Change(order, q => q.IsProblem = isProblem);

        public void SetDeliveryDelivered(IDeliveryOrder order) =>
            Changes.Add(() => DeliveryOrder.InStatus(order, DeliveryStatus.OnWay).DeliveryStatus = DeliveryStatus.Delivered);

        public void DeletePrintedOrderItems(string comment, WriteoffOptions writeoff, IOrder order, IEnumerable<OrderItem> items) =>
            Changes.Add(() => {
                foreach (var item in items.Where(q => q.PrintTime.HasValue)) (item.Deleted, item.Writeoff) = (true, writeoff);
            });

        private void Change(IDeliveryOrder order, Action<DeliveryOrder> change) => Changes.Add(() => change((DeliveryOrder)order));
    }

    public class WriteoffOptions {
        public RemovalType RemovalType { get; private set; }

        public static WriteoffOptions WithoutWriteoff(RemovalType removalType) => new WriteoffOptions { RemovalType = removalType };
    }
}

namespace Resto.Front.Api.Extensions {
    public static class OrderExtensions {
        public static IEnumerable<OrderItem> GetOrderCookingItems(this IDeliveryOrder order) =>
            order.Items.Where(q => !q.PrintTime.HasValue && !q.Deleted).ToList();
    }
}

namespace Resto.Front.Api.Exceptions {
    public class AuthenticationException : Exception {
        public AuthenticationException(string message) : base(message) { }
    }
}

namespace Resto.Front.Api.UI {
    public interface IViewManager {
        string? ShowKeypadDialog(string title);
    }
}
