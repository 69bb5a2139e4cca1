/*
 * Declares property-only shapes for orders, their lines, tables, halls, guests and dish tags, with
 * no behaviour. An Order can nest further Orders through OrdersList, and PositionList lines carry
 * Item, modifier and tag sub-objects, so a serialized order is a tree. Nullable members let a
 * value be null where an int, decimal, Guid, bool or date would otherwise default to zero or
 * false.
 */
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.PelraBex
{
    /// <summary>
    /// Without a string-enum converter Newtonsoft.Json writes these as numbers: NEW 0, BILLED 1,
    /// CLOSED 2.
    /// </summary>
    public enum State { NEW, BILLED, CLOSED }

    /// <summary>
    /// An order as the service sees it. The lower-case snake fields are the 1.0/2.0 reply shape
    /// (YandexSocket.OrderConversion.cs); the others are the shape the YandexSocket.Senders.cs
    /// senders fill.
    /// </summary>
    public class Order
    {
        public string table_id { get; set; }
        public string order_uuid { get; set; }
        public string inner_order_id { get; set; }
        /// <summary>
        /// A new Order starts as NEW, the first member and so the default value.
        /// </summary>
        public State status { get; set; }
        public decimal amount { get; set; }
        public decimal amount_total { get; set; }
        public decimal discount_val { get; set; }
        /// <summary>
        /// Null until assigned, so readers must allow for a missing list.
        /// </summary>
        public List<Item> items { get; set; }
        public string waiter_id { get; set; }
        public string waiter_name { get; set; }
        public string pos_order_type { get; set; }
        public string tips_link { get; set; }

        public ProductListPrinted[] ProductsListPrinted { get; set; }
        public ProductListNotPrinted[] ProductsListNotPrinted { get; set; }
        public string orderStatus { get; set; }
        public Guid? orderId { get; set; }
        public decimal items_count { get; set; }
        public string source { get; set; }
        public object paymentType { get; set; }
        public int orderExternalId { get; set; }
        public string orderExternalCode { get; set; }
        public int orderNumber { get; set; }
        public int? shortNumber { get; set; }
        public string TableNumber { get; set; }
        public IReadOnlyList<string> Error { get; set; }
        public int GuestNum { get; set; }
        public string date { get; set; }
        public string time { get; set; }
        /// <summary>
        /// A TimeSpan, so an unset value is zero rather than absent.
        /// </summary>
        public TimeSpan guestTime { get; set; }
        /// <summary>
        /// An array because a host order can be created on several tables, as session.CreateOrder
        /// takes an array of tables.
        /// </summary>
        public Tables[] tables { get; set; }
        public Guid UniqueId { get; set; }
        public OrderCookingItemStatus[] cookingStatus { get; set; }
        public bool? hasExtendedComboModifier { get; set; }
        public PositionList[] orderList { get; set; }
        /// <summary>
        /// Each entry wraps a whole Order, so orders can nest to any depth and serializing walks
        /// them all.
        /// </summary>
        public OrdersList[] orders { get; set; }
        public DateTime? deliveryDate { get; set; }
        public DateTime? initialCookingTime { get; set; }
        public DateTime? nextStatusTime { get; set; }
        public bool hasGuest { get; set; }
        /// <summary>
        /// Typed as IEnumerable, so a lazy query assigned here runs again each time it is
        /// enumerated, including at serialization.
        /// </summary>
        public IEnumerable<Guests> guests { get; set; }
        public Prepayments[] prepayments { get; set; }
        public decimal explicitDiscount { get; set; }
        public decimal fullSum { get; set; }
        public decimal resultSum { get; set; }
        public decimal unpaid { get; set; }
        /// <summary>
        /// Filled from host users through ToAssistInfo, which copies only the user's id and name.
        /// </summary>
        public AssistInfo[] waiters { get; set; }
        /// <summary>
        /// Typed object, so any shape is serialized as it is.
        /// </summary>
        public object client { get; set; }
    }

    public class Item
    {
        public string id { get; set; }
        public string title { get; set; }
        /// <summary>
        /// Nullable so an item can have no VAT rate, as distinct from a rate of zero.
        /// </summary>
        public decimal? vat { get; set; }
        public decimal amount { get; set; }
        public decimal quantity { get; set; }
        public string description { get; set; }
        public decimal base_price { get; set; }
        public decimal price { get; set; }
        public decimal discount_val { get; set; }
        public string thumb { get; set; }
        public string inn { get; set; }

        public decimal discount { get; set; }
        public bool isDish { get; set; }
        public bool isExcise { get; set; }
        public bool isMarked { get; set; }
        public bool isPack { get; set; }
        public decimal? maximumDiscount { get; set; }
        public string measureUnit { get; set; }
        public string name { get; set; }
        public string number { get; set; }
        public decimal totalDiscount { get; set; }
    }

    /// <summary>
    /// ProductListPrinted and ProductListNotPrinted share one shape; keeping them as two types lets
    /// the Order's two arrays hold only their own kind.
    /// </summary>
    public class ProductListPrinted
    {
        public Guid UUID { get; set; }
        public string Product_ProductId { get; set; }
        public decimal Product_Amount { get; set; }
    }

    public class ProductListNotPrinted
    {
        public Guid UUID { get; set; }
        public string Product_ProductId { get; set; }
        public decimal Product_Amount { get; set; }
    }

    public class Tables
    {
        public int numberOfGuests { get; set; }
        public string tableNumber { get; set; }
        public string tableName { get; set; }
    }

    public class OrderCookingItemStatus
    {
        public Guid Id { get; set; }
        public string Status { get; set; }
        public decimal Amount { get; set; }
    }

    public class PositionList
    {
        public string Name { get; set; }
        public Guid productId { get; set; }
        public string productCode { get; set; }
        public string productTag { get; set; }
        public decimal Amount { get; set; }
        public decimal Quantity { get; set; }
        public decimal ItemDiscountSum { get; set; }
        public Guid itemId { get; set; }
        public bool? comboItem { get; set; }
        public string description { get; set; }
        public string itemStatus { get; set; }
        /// <summary>
        /// A host API type, so its values follow the host's enumeration.
        /// </summary>
        public OrderPositionType orderType { get; set; }
        public decimal? itemSum { get; set; }
        public decimal? itemResultSum { get; set; }
        public Item[] spentOnServeItems { get; set; }
        public ModifierItemId[] modifiers { get; set; }
        public TagsEntity[] tags { get; set; }
        /// <summary>
        /// Keyed by AdditionPosition, so each position value has at most one status array.
        /// </summary>
        public Dictionary<AdditionPosition, string[]> additionStatuses { get; set; }
    }

    public class ModifierItemId
    {
        public Guid UUID { get; set; }
        public decimal Amount { get; set; }
    }

    public class TagsEntity
    {
        public Guid Id { get; set; }
        public DishTag[] Tags { get; set; }
    }

    public class OrdersList
    {
        public bool hasGuest { get; set; }
        public string guestName { get; set; }
        public Order order { get; set; }
        public object paymentType { get; set; }
    }

    public class Guests
    {
        public string name { get; set; }
        public bool state { get; set; }
    }

    public class Prepayments
    {
        public string paymentType { get; set; }
        public decimal sum { get; set; }
    }

    public class AssistInfo
    {
        public Guid id { get; set; }
        public string name { get; set; }
    }

    /// <summary>
    /// Built by Orders.OrganisationRestaurantSections: one per host hall, with every table at its
    /// schema element's size and position, or at zero width, height, X and Y when the hall has no
    /// schema or the table no element.
    /// </summary>
    public class RestaurantSection
    {
        public string Name { get; set; }
        public Data.View.RestaurantSectionTable[] Tables { get; set; }
    }

    /// <summary>
    /// The parameterless constructor lets a deserializer create the list; the other sets only
    /// orders and leaves the count, halls and ids at their defaults.
    /// </summary>
    public class YandexOrderList
    {
        public YandexOrderList()
        {
        }

        public YandexOrderList(Order[] orders)
        {
            this.orders = orders;
        }

        public Order[] orders { get; set; }
        public int TablesCount { get; set; }
        public RestaurantSection[] Hall { get; set; }
        public Guid currentserver { get; set; }
        public string[] chequesPrinted { get; set; }
    }

    public class ReservationOrder
    {
        public object[] reservations { get; set; }
    }

    public class EditOrder
    {
        public Guid[] orderIds { get; set; }
        public Guid[] comboItemIds { get; set; }
        public bool isEditing { get; set; }
    }

    /// <summary>Dish tags set up for the service: groups of tags attached to products.</summary>
    public class DishTags
    {
        /// <summary>
        /// Each group carries its tags directly, whereas NomenclatureProduct keeps groups and tags
        /// as separate flat arrays tied by TagGroupId.
        /// </summary>
        public DishTagGroup[] TagGroups { get; set; }
    }

    public class DishTagGroup
    {
        public Guid Id { get; set; }
        public DateTime? Deleted { get; set; }
        public DishTag[] Tags { get; set; }
    }

    public class DishTag
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool HideInProductCard { get; set; }
        public DateTime? Deleted { get; set; }
    }
}
