/*
 * Checks that ConvertToYandexOrder derives unit price and discounts from a line's sums and takes
 * the INN from pos_inn by point of sale name.
 */
using System.Collections.Specialized;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.PelraBex;
using Resto.Front.Api.PelraBex.Properties;
using Xunit;

namespace PelraBex.Tests
{
    public class OrderConversionTests
    {
        [Fact]
        public void ConvertToYandexOrder_gives_unit_price_discount_and_the_inn_of_the_point_of_sale()
        {
            // Entries are name|INN; the padded, capitalised " Бар " is expected to match the point
            // of sale бар.
            Settings.Default.pos_inn = new StringCollection { "Кухня|111", " Бар |7701234567" };
            // Three at 100 with a result of 270: unit price 90, unit discount 10, order discount
            // 300 − 270 = 30.
            var line = new OrderProductItem { Product = new Product { Name = "Кофе" }, Amount = 3, Price = 100, ResultSum = 270 };
            var order = new Resto.Front.Api.Data.Orders.Order { Items = new[] { line }, FullSum = 300, ResultSum = 270 };

            var yandex = YandexSocket.ConvertToYandexOrder(order, new PointOfSale { Name = "бар" });

            var item = Assert.Single(yandex.items);
            Assert.Equal(90m, item.price);
            Assert.Equal(10m, item.discount_val);
            Assert.Equal("7701234567", item.inn);
            Assert.Equal(30m, yandex.discount_val);
        }
    }
}
