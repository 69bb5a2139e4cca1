// Stand-in for the POS front host's SDK entry points (Resto.Front.Api): the plug-in context,
// the operation service, the payment processor contract. The in-memory host behind them is Host.cs.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.DataTransferObjects;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
        public static ILog Log { get; set; }
        public static Action<string> OnShutdown { get; set; }

        /// <summary>
        /// In this stub, Shutdown only invokes OnShutdown when a handler is set and otherwise does
        /// nothing. In the host SDK, this call unloads the plug-in.
        /// </summary>
        public static void Shutdown(string reason) => OnShutdown?.Invoke(reason);
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
    }

    public interface INotificationService
    {
        IObservable<(IOrder order, Guid[] ids, IUser user)> OrderSplittedByCashRegisters { get; }
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
    }

    public interface IFrontPlugin : IDisposable
    {
    }

    public interface IPaymentProcessor
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context);
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager);
    }

    public interface IOperationService
    {
        IReadOnlyList<IPaymentType> GetActivePaymentTypes(string name);
        IRestaurant GetHostRestaurant();
        ITerminalsGroup GetHostTerminalsGroup();
        ITerminal GetHostTerminal();
        IReadOnlyList<ITerminalsGroup> GetTerminalsGroups();
        IReadOnlyList<ITerminal> GetTerminalsGroupTerminals(ITerminalsGroup group);
        IDisposable RegisterPaymentSystem(IPaymentProcessor processor);
        void AddErrorMessage(string message, string source);
        void AddNotificationMessage(string message, string source);
        void AddMessageToLog(string message);
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback);
        IDisposable RegisterExternalOperation(string serviceName, string operationName, Func<string, string> handler);
        TResponse CallExternalOperation<TRequest, TResponse>(int moduleId, string serviceName, string operationName, TRequest request, ITerminal terminal);
        IOrder GetOrderById(Guid id);
        IOrder TryGetOrderById(Guid id);
        IReadOnlyList<IOrder> GetOrders(bool includeDeleted = false, bool includeDeliveryOrders = true);
        IReadOnlyList<IReserve> GetReserves();
        IReserve GetReserveById(Guid id);
        IReserve TryGetReserveByExternalId(Guid id);
        void CancelReserve(IReserve reserve, CancelReason reason, ICredentials credentials);
        IReadOnlyList<ITable> GetTables(bool includeDeleted = false);
        IReadOnlyList<IRestaurantSection> GetRestaurantSections();
        ISectionSchema TryGetSectionSchemaByRestaurantSection(IRestaurantSection section);
        IHierarchicalMenu GetHierarchicalMenu();
        IReadOnlyList<IDiscountType> GetDiscountTypes();
        IProduct GetProductById(Guid id);
        IUser GetUserById(Guid id);
        ICredentials AuthenticateByPin(string pin);
        IEditSession CreateEditSession();
        ISubmittedEntities SubmitChanges(IEditSession session, ICredentials credentials);
        CheckSplitResultDto NeedToSplitOrderBeforePayment(IOrder order);
        IReadOnlyList<IOrder> SplitOrderBetweenCashRegisters(IOrder order, ICredentials credentials);
        void CancelBill(IOrder order, ICredentials credentials);
        void BillOrder(IOrder order, int orderHandlesBlockTimeMinutes, ICredentials credentials);
        void PayOrder(IOrder order, bool printCheque, ICredentials credentials);
        void DeleteOrder(IOrder order, ICredentials credentials);
        void MoveOrderItemToAnotherOrder(IOrderRootItem item, IOrder from, IOrderGuestItem guest, IOrder to, ICredentials credentials);
        void PrintOrderItems(IOrder order, IReadOnlyList<IOrderCookingItem> items, ICredentials credentials);
        void PrintFiscalChequeBeforePaymentOrder(IOrder order, bool useElectronicCheque, ICredentials credentials);
        void AddPaymentItem(decimal sum, ExternalPaymentItemAdditionalData data, IPaymentType type, IOrder order, ICredentials credentials);
        void DeletePaymentItem(IPaymentItem item, IOrder order, ICredentials credentials);
        void DeleteExternalPaymentItem(IPaymentItem item, IOrder order, ICredentials credentials);
        void ChangePaymentItemSum(decimal sum, decimal minSum, decimal maxSum, IPaymentItem item, IOrder order, ICredentials credentials);
    }
}

namespace Resto.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) { ModuleId = moduleId; }
        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message, bool canRetry) : base(message) { }
    }

    public class EntityNotFoundException : Exception
    {
        public EntityNotFoundException(Guid id, string message) : base(message) { }
    }

    public class EntityAlreadyInUseException : Exception
    {
        public EntityAlreadyInUseException(string message) : base(message) { }
    }
}

namespace Resto.Front.Api.Data.Common
{
    public enum EntityEventType { Created, Updated, Removed }

    public class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(EntityEventType eventType, T entity) { EventType = eventType; Entity = entity; }
        public EntityEventType EventType { get; }
        public T Entity { get; }
    }
}

namespace Resto.Front.Api.UI
{
    using Resto.Front.Api.Data.View;

    public interface IViewManager
    {
        void ShowErrorPopup(string message);
        void ShowOkPopup(string title, string message);
        IInputDialogResult ShowExtendedInputDialog(string title, string hint, ExtendedInputDialogSettings settings);
        void ChangeProgressBarMessage(string message);
    }

    public interface IReceiptPrinter
    {
    }
}

namespace Resto.Front.Api.Data.View
{
    public enum NumericInputMode { None, Digits }

    public class ExtendedInputDialogSettings
    {
        public bool EnableBarcode { get; set; }
        public string TabTitleBarcode { get; set; }
        public bool EnableCardSlider { get; set; }
        public NumericInputMode NumericInputMode { get; set; }
        public string TabTitleNumericString { get; set; }
        public bool EnablePhone { get; set; }
    }

    public interface IInputDialogResult
    {
    }

    public class StringInputDialogResult : IInputDialogResult { public string Result { get; set; } }
    public class BarcodeInputDialogResult : IInputDialogResult { public string Barcode { get; set; } }
    public class CardInputDialogResult : IInputDialogResult { public string Track2 { get; set; } }
}

namespace Resto.Front.Api.Data.View
{
    public class RestaurantSectionTable
    {
        public Guid Id { get; set; }
        public int Number { get; set; }
        public Guid RoomId { get; set; }
        public int MinSeats { get; set; }
        public int MaxSeats { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
    }
}
