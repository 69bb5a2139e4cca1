/*
 * Declares the JSON shapes of the service's messages, read and written with Newtonsoft.Json.
 * Lower-case property names are the wire keys, and JsonProperty supplies the keys that are not
 * valid C# names. Array properties start empty, so a message without the key yields an empty
 * array, while an explicit null still gives null.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Resto.Front.Api.PelraBex
{
    /// <summary>A typed service message: HandleMessageAsync dispatches on type and reads data.</summary>
    public class YandexMessage
    {
        public string type { get; set; }
        public object data { get; set; }
        /// <summary>
        /// Echoed back in the answer to this message, and used by Orders.CreateOrder as the key
        /// under which it keeps the created order.
        /// </summary>
        public int request_id { get; set; }
    }

    public class CreatePos
    {
        public string version { get; set; }
        /// <summary>
        /// Must equal the configured pos_id, or MenuWorker.CreatePos logs and rejects the message.
        /// </summary>
        public string pos_id { get; set; }
        public Place[] places { get; set; } = new Place[0];
    }

    public class Place
    {
        /// <summary>
        /// Key of Orders.map_emp_place; a repeated id overwrites the earlier name.
        /// </summary>
        public Guid id { get; set; }
        public string name { get; set; }
    }

    public class UpdateMenu
    {
        public string version { get; set; }
        /// <summary>
        /// SetMenu clears the worker's items before storing these, whereas UpdateMenuItems adds or
        /// replaces by number and keeps the rest.
        /// </summary>
        public MenuItem[] items { get; set; } = new MenuItem[0];
    }

    public class UpdateMenuItems
    {
        public string version { get; set; }
        public MenuItem[] items { get; set; } = new MenuItem[0];
    }

    public class UpdateMenuPrice
    {
        /// <summary>
        /// Only prices for numbers already in the worker's menu are applied; unknown numbers are
        /// skipped.
        /// </summary>
        public MenuItem[] items { get; set; } = new MenuItem[0];
    }

    public class MenuValidationRequest
    {
        public MenuItem[] items { get; set; } = new MenuItem[0];
    }

    /// <summary>A dish of the service's menu, or a line of its order; number is the host product's number.</summary>
    public class MenuItem
    {
        /// <summary>
        /// Matched against an active host product's Number; within one message a repeated number
        /// keeps the last item.
        /// </summary>
        public string number { get; set; }
        public string name { get; set; }
        public decimal price { get; set; }
        public string category { get; set; }
        /// <summary>
        /// Passed as the amount of the host order line in Orders.CreateOrder.
        /// </summary>
        public decimal quantity { get; set; }
    }

    /// <summary>An order of the service; order_id is the service's id, which the host order keeps as its external number.</summary>
    public class OrdersRequest
    {
        public ulong order_id { get; set; }
        /// <summary>
        /// Compared with the host table number as text, so "5" finds table 5 but "05" does not.
        /// </summary>
        public string table { get; set; }
        public string customer { get; set; }
        public MenuItem[] items { get; set; } = new MenuItem[0];
    }

    public class OrderStatusChange
    {
        public ulong order_id { get; set; }
        /// <summary>
        /// Only the exact text Cancelled deletes the host order; other values are shown to the
        /// cashier.
        /// </summary>
        public string status { get; set; }
    }

    public class RefundRequest
    {
        public ulong order_id { get; set; }
        public decimal sum { get; set; }
    }

    public class PromoCodeValidationRequest
    {
        public string code { get; set; }
    }

    public class ReboundErrorRequest
    {
        public string status { get; set; }
        public string currency { get; set; }
        public string message { get; set; }
        public string partner_order_id { get; set; }
    }

    public class CashBoxStatusCheck
    {
        [JsonProperty("yandex_verification")]
        public bool? YandexVerification { get; set; }
    }

    /// <summary>An order sent to the service, kept until its ResponseStatus arrives.</summary>
    public class YandexOrder
    {
        public ulong ExternalOrderId { get; set; }
    }

    /// <summary>A request of the 1.0/2.0 protocol, answered by HandleRequestAsync.</summary>
    public class Request
    {
        public string message_uuid { get; set; }
        public RequestHeaders headers { get; set; }
        public RequestBody body { get; set; }
    }

    public class RequestHeaders
    {
        [JsonProperty("X-API-Version")]
        public string XAPIVersion { get; set; }
        public string method { get; set; }
        public Dictionary<string, string> args { get; set; } = new Dictionary<string, string>();
    }

    public class RequestBody
    {
        public bool? success { get; set; }
    }

    public class Response
    {
        public string message_uuid { get; set; }
        public string type { get; set; }
        public Headers headers { get; set; }
        public object body { get; set; }
    }

    public class Headers
    {
        public int? code { get; set; }
        public string status { get; set; }
        public string method { get; set; }
        public Error Error { get; set; }
    }

    public class Error
    {
        public int Code { get; set; }
        public string Message { get; set; }
    }
}
