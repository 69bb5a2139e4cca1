using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.PelraBex
{
    /// <summary>
    /// The static part handles the service's order messages; an instance hands the host's orders
    /// and halls to the YandexSocket.Senders.cs senders.
    /// </summary>
    public class Orders
    {
        public static ConcurrentDictionary<Guid, string> map_emp_place { get; } = new ConcurrentDictionary<Guid, string>();
        public static ConcurrentDictionary<int, YandexOrder> request_ids { get; } = new ConcurrentDictionary<int, YandexOrder>();

        /// <summary>The service's order id as the host order keeps it in its external number and the cashier reads it.</summary>
        public static string GetExternalOrderId(ulong externalOrderId) => externalOrderId.ToString();

        /// <summary>
        /// Creates the service's order in the host on its table, with its items matched to active
        /// products by number and the customer as guest; answers the service with the request id
        /// and keeps the order until its ResponseStatus.
        /// </summary>
        public static void CreateOrder(OrdersRequest request, int request_id)
        {
            var table = PluginContext.Operations.GetTables().FirstOrDefault(t => t.Number.ToString() == request.table);
            var missing = Menu.worker.MissingItems(request.items);
            if (table == null || missing.Length > 0)
            {
                var error = table == null ? $"Стол {request.table} не найден" : "Нет в меню: " + string.Join(", ", missing);
                PluginContext.Log.Error($"Заказ {GetExternalOrderId(request.order_id)} не создан: {error}");
                YandexSocket.Answer("CreateOrder", request_id, new { request.order_id, error });
                return;
            }
            var session = PluginContext.Operations.CreateEditSession();
            var order = session.CreateOrder(new[] { table });
            var guest = session.AddOrderGuest(request.customer, order);
            foreach (var item in request.items)
                session.AddOrderProductItem(item.quantity, Menu.worker.ActiveProduct(item.number), order, guest);
            session.ChangeOrderExternalNumber(GetExternalOrderId(request.order_id), order);
            var created = PluginContext.Operations.SubmitChanges(session, YandexSocket.GetCredentials()).Get(order);
            request_ids[request_id] = new YandexOrder { ExternalOrderId = request.order_id };
            YandexSocket.Answer("CreateOrder", request_id, new { request.order_id, number = created.Number });
        }

        /// <summary>Answers whether the host has an active product for every item, naming those it has not.</summary>
        public static void OrderValidation(OrdersRequest request, int request_id)
        {
            var missing = Menu.worker.MissingItems(request.items);
            YandexSocket.Answer("OrderValidation", request_id, new { request.order_id, valid = missing.Length == 0, missing });
        }

        public static void OnOrderItemCountRequest(OrdersRequest request, int request_id) =>
            YandexSocket.Answer("OrderItemCountRequest", request_id, new { request.order_id, count = HostOrder(request.order_id)?.Items.Count ?? 0 });

        /// <summary>A promo code is valid when it names a discount the host can apply.</summary>
        public static void OnPromoCodeValidationRequest(PromoCodeValidationRequest request, int request_id) =>
            YandexSocket.Answer("PromoCodeValidationRequest", request_id, new { request.code, valid = PluginContext.Operations.GetDiscountTypes().Any(d => d.IsActive && d.Name == request.code) });

        /// <summary>A cancelled order is removed from the host; any other status is told to the cashier.</summary>
        public static void StatusChange(OrderStatusChange request)
        {
            if (request.status == "Cancelled")
                CancelOrder(request.order_id, "отменён в Яндекс.Еде");
            else if (HostOrder(request.order_id) != null)
                PluginContext.Operations.AddNotificationMessage($"Заказ {GetExternalOrderId(request.order_id)}: {request.status}", "YandexEda");
        }

        public static void RefundRequest(RefundRequest request) =>
            PluginContext.Operations.AddNotificationMessage($"Яндекс.Еда просит вернуть {request.sum} по заказу {GetExternalOrderId(request.order_id)}", "YandexEda");

        /// <summary>Removes the host order made for the service's order and shows the message to the cashier.</summary>
        public static void CancelOrder(ulong partner_order_id, string message)
        {
            var order = HostOrder(partner_order_id);
            if (order == null)
            {
                PluginContext.Log.Warn($"Заказ {GetExternalOrderId(partner_order_id)} для отмены не найден");
                return;
            }
            PluginContext.Operations.DeleteOrder(order, YandexSocket.GetCredentials());
            PluginContext.Operations.AddErrorMessage($"Заказ {GetExternalOrderId(partner_order_id)}: {message}", "YandexEda");
        }

        public static void PendingOrder(ulong partner_order_id) =>
            PluginContext.Operations.AddNotificationMessage($"Заказ {GetExternalOrderId(partner_order_id)} ожидает подтверждения Яндекс.Еды", "YandexEda");

        static IOrder HostOrder(ulong externalOrderId) => PluginContext.Operations.GetOrders().FirstOrDefault(o => o.ExternalNumber == GetExternalOrderId(externalOrderId));

        public IEnumerable<IOrder> OpenedOrders => PluginContext.Operations.GetOrders().Where(o => o.Status == OrderStatus.New || o.Status == OrderStatus.Bill);

        /// <summary>The host's halls with each table where the hall's schema places it.</summary>
        public IEnumerable<RestaurantSection> OrganisationRestaurantSections => PluginContext.Operations.GetRestaurantSections().Select(section =>
        {
            var elements = PluginContext.Operations.TryGetSectionSchemaByRestaurantSection(section)?.TableElements ?? new ITableElement[0];
            return new RestaurantSection
            {
                Name = section.Name,
                Tables = section.Tables.Select(t =>
                {
                    var element = elements.FirstOrDefault(e => e.Table?.Id == t.Id);
                    return new Data.View.RestaurantSectionTable { Id = t.Id, Number = t.Number, RoomId = section.Id, MaxSeats = t.SeatingCapacity, Width = element?.Width ?? 0, Height = element?.Height ?? 0, X = element?.X ?? 0, Y = element?.Y ?? 0 };
                }).ToArray()
            };
        });

        public IOrder GetOrderById(Guid id) => PluginContext.Operations.GetOrderById(id);
        public int GetOrderNumber(IOrder order) => order.Number;
    }

    public class Reserves
    {
        public IEnumerable<IReserve> GetAllReserves() => PluginContext.Operations.GetReserves();
    }
}
