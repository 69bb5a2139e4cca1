// Stand-in for the POS front host's SDK order types (Resto.Front.Api.Data.Orders) and edit
// session (Resto.Front.Api.Editors): the interfaces the plug-in reads, and plain data classes
// behind them that the in-memory host (Host.cs) and tests fill.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors.Stubs;

namespace Resto.Front.Api.Data.Orders
{
    /// <summary>
    /// Declares the order, line, modifier, guest and edit-session interfaces, with mutable classes
    /// behind them whose properties are plain settable values, apart from a few derived from other
    /// members. A product line reports itself as its own product item, its parent and its sole
    /// cooking item, and takes its name, number and description from its product. Ids come from
    /// Guid.NewGuid on construction, and an order's open and creation times come from DateTime.Now.
    /// The stub marker interfaces are empty, so the host casts them back to these classes. Order
    /// adds Comment and IsEditing beyond IOrder, and the host checks IsEditing before it changes an
    /// order.
    /// </summary>
    public enum OrderStatus { New, Bill, Closed, Deleted, NotConfirmed }
    public enum CheckSplitRequiredResult { NotRequired, Split }
    public enum OrderItemStatus { Added, CookingStarted, Served }
    public enum OrderPositionType { Standard, OrderNonRemovable }
    public enum AdditionPosition { Before, Beyond }

    public interface IOrderGuestItem : IOrderGuestItemStub
    {
        Guid Id { get; }
        string Name { get; }
    }

    /// <summary>An order line; ProductItem is the line itself, seen as the product it sells.</summary>
    public interface IOrderRootItem
    {
        Guid Id { get; }
        bool Deleted { get; }
        IOrderRootItem ProductItem { get; }
        decimal Amount { get; }
        OrderItemStatus? Status { get; }
        string Name { get; }
        string Number { get; }
        string Sifr { get; }
        decimal DiscountSum { get; }
        string Description { get; }
        OrderPositionType OrderType { get; }
    }

    public interface IModifierAddition
    {
        AdditionPosition Position { get; }
        string Internalname { get; }
        IReadOnlyList<IProduct> Modifications { get; }
    }

    public interface IModifier
    {
        Guid Id { get; }
        IReadOnlyList<IModifierAddition> Additions { get; }
    }

    public interface IOrderModifierItem
    {
        Guid Id { get; }
        IProduct Product { get; }
        decimal? TaxPercent { get; }
        decimal ResultSum { get; }
        decimal Amount { get; }
        decimal Price { get; }
        bool IsComboModifier { get; }
        IModifier Modifier { get; }
    }

    public interface IOrderCookingItem : IOrderRootItem
    {
        DateTime? PrintTime { get; }
        IOrderProductItem Parent { get; }
        IReadOnlyList<IOrderCookingItem> Items { get; }
        IOrderGuestItem Person { get; }
        Guid ParentId { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IServeItem
    {
        string Id { get; }
        string Tin { get; }
        string MeasureUnit { get; }
        string Name { get; }
        string Number { get; }
    }

    public interface IServeItemPayment { decimal VAT { get; } }

    public interface IServeItemCost
    {
        decimal PricePerUnit { get; }
        IReadOnlyList<IServeItemPayment> Payments { get; }
    }

    public interface IOrderProductItem : IOrderCookingItem
    {
        IProduct Product { get; }
        decimal? TaxPercent { get; }
        decimal ResultSum { get; }
        decimal Price { get; }
        IOrderGuestItem Guest { get; }
        decimal Sum { get; }
        IReadOnlyDictionary<IServeItem, IServeItemCost> SpentOnServeItems { get; }
    }

    public interface IOrderCompoundItemComponent
    {
        Guid Id { get; }
        IProduct Product { get; }
        decimal? TaxPercent { get; }
        decimal ResultSum { get; }
        decimal Price { get; }
        IReadOnlyList<IOrderModifierItem> Modifiers { get; }
    }

    public interface IOrderCompoundItem : IOrderRootItem
    {
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IOrderCompoundItemComponent SecondaryComponent { get; }
        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
    }

    public interface IOrder : IOrderStub
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        Guid? ReserveId { get; }
        IReadOnlyList<ITable> Tables { get; }
        DateTime OpenTime { get; }
        DateTime? CloseTime { get; }
        DateTime CreationDate { get; }
        IReadOnlyList<int> FiscalChequeNumbers { get; }
        IUser Waiter { get; }
        IUser Cashier { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
        decimal ResultSum { get; }
        decimal FullSum { get; }
        bool IsBanquetOrder { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        bool WasPrepaid { get; }
        IReadOnlyList<IOrderGuestItem> Guests { get; }
        string ExternalNumber { get; }
        int? OrderNum { get; }
        IReadOnlyList<string> Errors { get; }
        int GuestNum { get; }
        Guid UniqueOrderId { get; }
        DateTime? InitialCookingTime { get; }
        DateTime? NextStatusTime { get; }
        IOrderGuestItem Person { get; }
        decimal ProcessedPaymentsSum { get; }
        bool IsFiscalizedBeforePayment { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
        DateTime? DeliveryDate { get; }
        IClient Client { get; }
    }

    /// <summary>A discount the host can apply; its name is the promo code that names it.</summary>
    public interface IDiscountType
    {
        string Name { get; }
        bool IsActive { get; }
    }

    public class DiscountType : IDiscountType
    {
        public string Name { get; set; }
        public bool IsActive { get; set; } = true;
    }

    public class OrderGuestItem : IOrderGuestItem, INewOrderGuestItemStub
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
    }

    public class ModifierAddition : IModifierAddition
    {
        public AdditionPosition Position { get; set; }
        public string Internalname { get; set; }
        public IReadOnlyList<IProduct> Modifications { get; set; } = new List<IProduct>();
    }

    public class Modifier : IModifier
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public IReadOnlyList<IModifierAddition> Additions { get; set; }
    }

    public class OrderModifierItem : IOrderModifierItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public IProduct Product { get; set; }
        public decimal? TaxPercent { get; set; }
        public decimal ResultSum { get; set; }
        public decimal Amount { get; set; } = 1;
        public decimal Price { get; set; }
        public bool IsComboModifier { get; set; }
        public IModifier Modifier { get; set; } = new Modifier();
    }

    /// <summary>A product line; its name, number and point of sale come from its product.</summary>
    public class OrderProductItem : IOrderProductItem, INewOrderProductItemStub
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public bool Deleted { get; set; }
        public IOrderRootItem ProductItem => this;
        public decimal Amount { get; set; } = 1;
        public OrderItemStatus? Status { get; set; } = OrderItemStatus.Added;
        public string Name => Product?.Name;
        public string Number => Product?.Number;
        public string Sifr { get; set; }
        public decimal DiscountSum { get; set; }
        public string Description => Product?.Description;
        public OrderPositionType OrderType { get; set; }
        public DateTime? PrintTime { get; set; }
        public IOrderProductItem Parent => this;
        public IReadOnlyList<IOrderCookingItem> Items => new IOrderCookingItem[] { this };
        public IOrderGuestItem Person => Guest;
        public Guid ParentId { get; set; }
        public IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; set; } = new List<IOrderModifierItem>();
        public IProduct Product { get; set; }
        public decimal? TaxPercent { get; set; }
        public decimal ResultSum { get; set; }
        public decimal Price { get; set; }
        public IOrderGuestItem Guest { get; set; }
        public decimal Sum { get; set; }
        public IReadOnlyDictionary<IServeItem, IServeItemCost> SpentOnServeItems { get; set; } = new Dictionary<IServeItem, IServeItemCost>();
    }

    public class OrderCompoundItemComponent : IOrderCompoundItemComponent
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public IProduct Product { get; set; }
        public decimal? TaxPercent { get; set; }
        public decimal ResultSum { get; set; }
        public decimal Price { get; set; }
        public IReadOnlyList<IOrderModifierItem> Modifiers { get; set; } = new List<IOrderModifierItem>();
    }

    public class OrderCompoundItem : IOrderCompoundItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public bool Deleted { get; set; }
        public IOrderRootItem ProductItem => this;
        public decimal Amount { get; set; } = 1;
        public OrderItemStatus? Status { get; set; }
        public string Name => PrimaryComponent?.Product?.Name;
        public string Number => PrimaryComponent?.Product?.Number;
        public string Sifr { get; set; }
        public decimal DiscountSum { get; set; }
        public string Description => PrimaryComponent?.Product?.Description;
        public OrderPositionType OrderType { get; set; }
        public IOrderCompoundItemComponent PrimaryComponent { get; set; }
        public IOrderCompoundItemComponent SecondaryComponent { get; set; }
        public IReadOnlyList<IOrderModifierItem> CommonModifiers { get; set; } = new List<IOrderModifierItem>();
    }

    public class Order : IOrder, INewOrderStub
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public Guid? ReserveId { get; set; }
        public IReadOnlyList<ITable> Tables { get; set; } = new List<ITable>();
        public DateTime OpenTime { get; set; } = DateTime.Now;
        public DateTime? CloseTime { get; set; }
        public DateTime CreationDate { get; set; } = DateTime.Now;
        public IReadOnlyList<int> FiscalChequeNumbers { get; set; } = new List<int>();
        public IUser Waiter { get; set; }
        public IUser Cashier { get; set; }
        public IReadOnlyList<IOrderRootItem> Items { get; set; } = new List<IOrderRootItem>();
        public decimal ResultSum { get; set; }
        public decimal FullSum { get; set; }
        public bool IsBanquetOrder { get; set; }
        public IReadOnlyList<IPaymentItem> Payments { get; set; } = new List<IPaymentItem>();
        public bool WasPrepaid { get; set; }
        public IReadOnlyList<IOrderGuestItem> Guests { get; set; } = new List<IOrderGuestItem>();
        public string ExternalNumber { get; set; }
        public int? OrderNum { get; set; }
        public IReadOnlyList<string> Errors { get; set; } = new List<string>();
        public int GuestNum { get; set; }
        public Guid UniqueOrderId { get; set; } = Guid.NewGuid();
        public DateTime? InitialCookingTime { get; set; }
        public DateTime? NextStatusTime { get; set; }
        public IOrderGuestItem Person { get; set; }
        public decimal ProcessedPaymentsSum { get; set; }
        public bool IsFiscalizedBeforePayment { get; set; }
        public string Comment { get; set; }
        /// <summary>Set by the host while a cashier has the order open; changes then fail.</summary>
        public bool IsEditing { get; set; }
    }

    public class DeliveryOrder : Order, IDeliveryOrder
    {
        public DateTime? DeliveryDate { get; set; }
        public IClient Client { get; set; }
    }
}

namespace Resto.Front.Api.Data.DataTransferObjects
{
    public class CheckSplitResultDto
    {
        public CheckSplitRequiredResult CheckSplitRequiredResult { get; set; }
        public IPointOfSale PointOfSale { get; set; }
    }
}

namespace Resto.Front.Api.Editors.Stubs
{
    public interface IOrderStub { }
    public interface INewOrderStub : IOrderStub { }
    public interface IOrderGuestItemStub { }
    public interface INewOrderGuestItemStub : IOrderGuestItemStub { }
    public interface INewOrderProductItemStub { }
    public interface IReserveStub { }
    public interface INewReserveStub : IReserveStub { }
    public interface IClientStub { }
    public interface INewClientStub : IClientStub { }
}

namespace Resto.Front.Api.Editors
{
    public interface ISubmittedEntities
    {
        IOrder Get(INewOrderStub stub);
        IReserve Get(INewReserveStub stub);
        IClient Get(INewClientStub stub);
    }

    public interface IEditSession
    {
        bool HasChanges { get; }
        INewOrderStub CreateOrder(IEnumerable<ITable> tables, IUser waiter = null, bool isDelivery = false);
        INewOrderGuestItemStub AddOrderGuest(string name, IOrderStub order);
        INewOrderProductItemStub AddOrderProductItem(decimal amount, IProduct product, IOrderStub order, IOrderGuestItemStub guest);
        void AddOrderModifierItem(decimal amount, IProduct modifier, IProduct modifierGroup, IOrderStub order, INewOrderProductItemStub productItem);
        void ChangeEstimatedOrderGuestsCount(int count, IOrderStub order);
        void ChangeOrderWaiter(IOrderStub order, IUser waiter);
        void ChangeOrderComment(string comment, IOrderStub order);
        void ChangeOrderExternalNumber(string externalNumber, IOrderStub order);
        void ChangeOrderCookingItemAmount(decimal amount, IOrderCookingItem item, IOrder order);
        void ChangeOrderModifierItemAmount(decimal amount, IOrder order, IOrderCookingItem item, IOrderModifierItem modifier);
        void DeleteOrderItem(IOrder order, IOrderRootItem item);
        INewReserveStub CreateBanquet(DateTime estimatedStartTime, string source, INewClientStub client, IEnumerable<ITable> tables);
        INewReserveStub CreateReserve(DateTime estimatedStartTime, string source, INewClientStub client, IEnumerable<ITable> tables);
        void ChangeReserveDuration(TimeSpan duration, IReserveStub reserve);
        void ChangeReserveGuestsCount(int count, IReserveStub reserve);
        void ChangeReserveComment(string comment, IReserveStub reserve);
        void ChangeReserveEstimatedStartTime(DateTime time, IReserveStub reserve);
        void ChangeReserveTables(IEnumerable<ITable> tables, IReserveStub reserve);
        void BindReserveToOrder(IReserveStub reserve, IOrderStub order);
        INewClientStub CreateClient(Guid id, string name, IEnumerable<PhoneDto> phones, string cardNumber, DateTime? dateCreated);
        void ChangeClientBirthDate(DateTime? birthDate, INewClientStub client);
        void ChangeClientGender(Gender gender, INewClientStub client);
        void ChangeClientReceivesPromotionalNotifications(bool value, IClientStub client);
        void ChangeClientReceivesLoyaltySystemNotifications(bool value, IClientStub client);
    }
}
