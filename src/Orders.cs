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
    /// and halls to the YandexSocket.4.cs senders.
    /// </summary>
    public class Orders
    {
        public static ConcurrentDictionary<Guid, string> map_emp_place { get; } = new ConcurrentDictionary<Guid, string>();
        public static ConcurrentDictionary<int, YandexOrder> request_ids { get; } = new ConcurrentDictionary<int, YandexOrder>();

        public static string GetExternalOrderId(ulong externalOrderId) => throw new NotImplementedException();
        public static void CreateOrder(OrdersRequest request, int request_id) => throw new NotImplementedException();
        public static void OrderValidation(OrdersRequest request, int request_id) => throw new NotImplementedException();
        public static void OnOrderItemCountRequest(OrdersRequest request, int request_id) => throw new NotImplementedException();
        public static void OnPromoCodeValidationRequest(PromoCodeValidationRequest request, int request_id) => throw new NotImplementedException();
        public static void StatusChange(OrderStatusChange request) => throw new NotImplementedException();
        public static void RefundRequest(RefundRequest request) => throw new NotImplementedException();
        public static void CancelOrder(ulong partner_order_id, string message) => throw new NotImplementedException();
        public static void PendingOrder(ulong partner_order_id) => throw new NotImplementedException();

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
