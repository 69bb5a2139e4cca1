/*
 * Holds process-wide static values (the uptime text and the exported table and section objects)
 * and the shape of a service dish order with its items. Most order and item fields are dynamic, so
 * they accept whatever value arrives, number or string, and any member access on them is bound at
 * run time.
 */
using System;

namespace Resto.Front.Api.PelraBex.domain
{
    /// <summary>What the last service notices left: the uptime text and the exported hall layout.</summary>
    public static class Instances
    {
        public static string CurrentUptime { get; set; }
        /// <summary>
        /// This starts as an empty array, so readers can enumerate it before anything has been
        /// stored.
        /// </summary>
        public static object[] TablesAndSectionsCollection { get; set; } = new object[0];
    }

    /// <summary>A delivery or pickup order of the service, as HandleNoticeAsync records it.</summary>
    public class YandexEdaDishOrder
    {
        public dynamic id { get; set; }
        /// <summary>
        /// The non-nullable DateTime fields read as DateTime.MinValue when no value was given.
        /// </summary>
        public DateTime orderTime { get; set; }
        public dynamic sharedNumber { get; set; }
        public string type { get; set; }
        public string table_number { get; set; }
        public DateTime arrivalTime { get; set; }
        public string paymentType { get; set; }
        public string customerName { get; set; }
        public string customerPhone { get; set; }
        public dynamic customerComment { get; set; }
        public dynamic brand { get; set; }
        public dynamic cost { get; set; }
        public string promoDiscounts { get; set; }
        public string address { get; set; }
        public DateTime date_close { get; set; }
        public DateTime date_close2 { get; set; }
        public YandexEdaDishOrderItem[] items { get; set; }
        public string status { get; set; }
        public string payTime { get; set; }
    }

    public class YandexDishOrderField
    {
        /// <summary>
        /// A wrapper that holds one order.
        /// </summary>
        public YandexEdaDishOrder YandexDishOrderObject { get; set; }
    }

    public class YandexEdaDishOrderItem
    {
        public dynamic id { get; set; }
        public dynamic Code { get; set; }
        public dynamic Name { get; set; }
        public dynamic Sum { get; set; }
        public dynamic Comment { get; set; }
        public dynamic Amount { get; set; }
        public dynamic ResultSum { get; set; }
        public dynamic Price { get; set; }
        /// <summary>
        /// Discount is the only typed money field on the item, so an item without a discount reads
        /// as 0.
        /// </summary>
        public double Discount { get; set; }
        public dynamic guest { get; set; }
        public dynamic inn { get; set; }
    }
}
