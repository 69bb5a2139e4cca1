using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.PelraBex
{
    /// <summary>
    /// The one order that a Pay with the YandexEda type is waiting for; pay_order on it sets Paid.
    /// </summary>
    public static class FastFood
    {
        static volatile bool paid;

        public static IOrder CurrentOrder { get; set; }
        public static bool Paid { get => paid; set => paid = value; }
    }
}
