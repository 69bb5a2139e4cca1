using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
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

        public IEnumerable<IOrder> OpenedOrders => throw new NotImplementedException();
        public IEnumerable<RestaurantSection> OrganisationRestaurantSections => throw new NotImplementedException();
        public IOrder GetOrderById(Guid id) => throw new NotImplementedException();
        public int GetOrderNumber(IOrder order) => throw new NotImplementedException();
    }

    public class Reserves
    {
        public IEnumerable<IReserve> GetAllReserves() => throw new NotImplementedException();
    }
}
