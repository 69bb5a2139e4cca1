/*
 * Calls the plug-in's YandexPaymentProcessor directly and has YandexSocket.ChangeOrder push a
 * banquet order over the class's shared link. Each test starts a fresh host. Payments are checked
 * on the objects passed in, and the pushed change_order message is read from the service's next
 * RECV line.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.InMemory;
using Resto.Front.Api.PelraBex;
using Xunit;
using HostOrder = Resto.Front.Api.Data.Orders.Order;

namespace PelraBex.Tests
{
    public class PaymentTests : IClassFixture<LinkFixture>
    {
        readonly LinkFixture link;
        readonly InMemoryHost host;
        readonly YandexPaymentProcessor processor = new YandexPaymentProcessor();

        public PaymentTests(LinkFixture link)
        {
            this.link = link;
            host = Restaurant.Create();
        }

        [Fact]
        public void OnPaymentAdded_sets_the_payment_to_the_whole_order_sum()
        {
            // A payment of 10 on an order of 830; after OnPaymentAdded it should cover the whole
            // 830.
            var payment = new PaymentItem { Type = host.PaymentTypes[0], Sum = 10 };
            var order = new HostOrder { ResultSum = 830, Payments = new[] { payment } };
            host.Orders.Add(order);

            processor.OnPaymentAdded(order, payment, host.Users[0], host, null, null, null);

            Assert.Equal(830m, payment.Sum);
        }

        [Fact]
        public void CanPaySilently_only_with_custom_data()
        {
            // Without CustomData the payment cannot go silently; with a CustomData string set it
            // can.
            Assert.False(processor.CanPaySilently(1, null, Guid.Empty, new PaymentDataContext()));
            Assert.True(processor.CanPaySilently(1, null, Guid.Empty, new PaymentDataContext { CustomData = "Yandex" }));
        }

        [Fact]
        public void ChangeOrder_pushes_a_banquet_order_to_the_service()
        {
            var table = host.Sections[0].Tables[0];
            var product = host.Products[0];
            var modifier = new OrderModifierItem { Product = host.Products[1], Amount = 3 };
            // Products[0] and Products[1] are dishes 101 and 201, as the item_number checks below
            // show: two of 101 carrying three of 201 as a modifier.
            var order = new HostOrder { Number = 7, Tables = new[] { table }, Items = new[] { new OrderProductItem { Product = product, Amount = 2, AssignedModifiers = new[] { modifier } } } };
            var reserve = new Reserve { Order = order, GuestsCount = 5, Duration = TimeSpan.FromMinutes(90), EstimatedStartTime = new DateTime(2026, 12, 31, 19, 0, 0), Comment = "Юбилей", Client = new Client { Name = "Анна" } };
            // The reserve points to the order and the order back to the reserve by ReserveId, and
            // both are added to the host before ChangeOrder reads them.
            order.ReserveId = reserve.Id;
            host.Orders.Add(order);
            host.Reserves.Add(reserve);

            link.Socket.ChangeOrder(order.Id);

            var message = JObject.Parse(link.Service.WaitFor("RECV"));
            var data = message["data"];
            Assert.Equal("change_order", (string)message["type"]);
            Assert.Equal(table.Id, (Guid)data["tables_ids"][0]);
            // EstimatedStartTime is split into a date and a time of day, and the 90 minute
            // Duration becomes duration_min 90.
            Assert.Equal("2026-12-31", (string)data["reservation_date"]);
            Assert.Equal("19:00:00", (string)data["reservation_time"]);
            Assert.Equal(5, (int)data["total_guests"]);
            Assert.Equal(90, (int)data["duration_min"]);
            Assert.Equal("Анна", (string)data["client"]["name"]);
            var item = data["order_items"][0]["items"].Single();
            Assert.Equal("101", (string)item["item_number"]);
            Assert.Equal(2m, (decimal)item["quantity"]);
            Assert.Equal("201", (string)item["modifiers"].Single()["item_number"]);
            Assert.Equal(3m, (decimal)item["modifiers"].Single()["quantity"]);
        }
    }
}
