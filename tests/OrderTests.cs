/*
 * Exercises typed order messages over a link shared by the class. Send wraps type, request_id and
 * data into one JSON message, and Ask waits for the next reply, checks that it echoes type and
 * request_id, and returns its data. Orders made by CreateOrder are found on the fresh host by
 * ExternalNumber. Later status, error and refund messages show as order status, notifications and
 * error messages.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.InMemory;
using Xunit;

namespace PelraBex.Tests
{
    public class OrderTests : IClassFixture<LinkFixture>
    {
        readonly LinkFixture link;
        readonly InMemoryHost host;

        public OrderTests(LinkFixture link)
        {
            this.link = link;
            host = Restaurant.Create();
        }

        /// <summary>
        /// JToken.FromObject turns the anonymous objects into JSON with their member names as keys.
        /// </summary>
        void Send(string type, object data, int request_id = 0) =>
            link.Service.Send(new JObject { ["type"] = type, ["request_id"] = request_id, ["data"] = JToken.FromObject(data) }.ToString(Newtonsoft.Json.Formatting.None));

        JObject Ask(string type, int request_id, object data)
        {
            Send(type, data, request_id);
            var answer = JObject.Parse(link.Service.WaitFor("RECV"));
            Assert.Equal(type, (string)answer["type"]);
            Assert.Equal(request_id, (int)answer["request_id"]);
            return (JObject)answer["data"];
        }

        /// <summary>
        /// Every item is asked for in quantity 2, so each created line should have Amount 2.
        /// </summary>
        object NewOrder(ulong order_id, string table, params string[] numbers) =>
            new { order_id, table, customer = "Анна", items = numbers.Select(number => new { number, quantity = 2 }) };

        IOrder Created(ulong order_id) => host.Orders.Single(o => o.ExternalNumber == order_id.ToString());

        [Fact]
        public void CreateOrder_makes_the_host_order_and_its_ResponseStatus_is_notified_once()
        {
            // The reply gives the host order's number; request_id 7 is reused by the two
            // ResponseStatus messages below.
            var answer = Ask("CreateOrder", 7, NewOrder(555, "2", "101", "201"));

            var order = Created(555);
            Assert.Equal(order.Number, (int)answer["number"]);
            Assert.Equal(2, order.Tables[0].Number);
            Assert.Equal("Анна", order.Guests.Single().Name);
            Assert.Equal(new[] { "101", "201" }, order.Items.Select(i => i.Number));
            Assert.All(order.Items, i => Assert.Equal(2, i.Amount));
            Assert.Equal(2, (int)Ask("OrderItemCountRequest", 8, new { order_id = 555 })["count"]);

            Send("ResponseStatus", new { }, 7);
            Send("ResponseStatus", new { }, 7);
            // Order 556 was never created, so its count is 0; awaiting this reply, sent after both
            // ResponseStatus messages, lets them be handled before one notification is expected.
            Assert.Equal(0, (int)Ask("OrderItemCountRequest", 9, new { order_id = 556 })["count"]);
            Assert.Equal(new[] { "Заказ 555 отправлен" }, host.NotificationMessages);
        }

        [Fact]
        public void An_order_with_a_missing_item_or_table_is_not_valid_and_not_created()
        {
            // Products[1] is dish 201; made inactive, it counts as missing just like 999, which
            // the host lacks.
            host.Products[1].IsActive = false;

            var validation = Ask("OrderValidation", 3, NewOrder(600, "1", "101", "201", "999"));
            Assert.False((bool)validation["valid"]);
            Assert.Equal(new[] { "201", "999" }, validation["missing"].Values<string>());
            Assert.True((bool)Ask("OrderValidation", 4, NewOrder(600, "1", "101"))["valid"]);

            Assert.Contains("201", (string)Ask("CreateOrder", 5, NewOrder(600, "1", "101", "201"))["error"]);
            // The error for table 9 names it as Стол 9, and neither failed CreateOrder leaves an
            // order behind.
            Assert.Contains("Стол 9", (string)Ask("CreateOrder", 6, NewOrder(600, "9", "101"))["error"]);
            Assert.Empty(host.Orders);
        }

        [Fact]
        public void ReboundErrorRequest_cancels_the_order_with_the_message_or_tells_that_it_waits()
        {
            Ask("CreateOrder", 10, NewOrder(700, "1", "101"));

            // No request_id is given, so 0 is sent. Pending only notifies; Cancelled deletes the
            // order and shows message then currency, so the trailing space gives "Нет курьера
            // RUB".
            Send("ReboundErrorRequest", new { status = "Pending", currency = "RUB", message = "", partner_order_id = "700" });
            Send("ReboundErrorRequest", new { status = "Cancelled", currency = "RUB", message = "Нет курьера ", partner_order_id = "700" });

            Wait.Until(() => Created(700).Status == OrderStatus.Deleted);
            Assert.Equal(new[] { "Заказ 700: Нет курьера RUB" }, host.ErrorMessages);
            Assert.Equal(new[] { "Заказ 700 ожидает подтверждения Яндекс.Еды" }, host.NotificationMessages);
        }

        [Fact]
        public void A_ReboundErrorRequest_with_a_bad_partner_order_id_is_dropped_and_the_link_goes_on()
        {
            Ask("CreateOrder", 11, NewOrder(800, "1", "101"));

            // 800a is not a number, so the message is dropped, and the Ask that follows shows the
            // link still answers.
            Send("ReboundErrorRequest", new { status = "Cancelled", currency = "RUB", message = "x", partner_order_id = "800a" });

            Assert.True((bool)Ask("OrderValidation", 12, NewOrder(800, "1", "101"))["valid"]);
            Assert.Equal(OrderStatus.New, Created(800).Status);
            Assert.Empty(host.ErrorMessages);
        }

        [Fact]
        public void A_status_change_cancels_or_is_told_and_a_refund_request_is_told_to_the_cashier()
        {
            Ask("CreateOrder", 13, NewOrder(900, "1", "101"));

            // Three messages with no replies: the Delivered status and the refund are notified in
            // sending order, and Cancelled deletes the order with an error.
            Send("OrderStatusChange", new { order_id = 900, status = "Delivered" });
            Send("RefundRequest", new { order_id = 900, sum = 350 });
            Send("OrderStatusChange", new { order_id = 900, status = "Cancelled" });

            Wait.Until(() => Created(900).Status == OrderStatus.Deleted);
            Assert.Equal(new[] { "Заказ 900: Delivered", "Яндекс.Еда просит вернуть 350 по заказу 900" }, host.NotificationMessages);
            Assert.Equal(new[] { "Заказ 900: отменён в Яндекс.Еде" }, host.ErrorMessages);
        }

        [Fact]
        public void A_promo_code_is_valid_only_when_it_names_an_active_discount_of_the_host()
        {
            // WELCOME keeps the DiscountType default for IsActive, which the test expects to be
            // active.
            host.DiscountTypes.Add(new DiscountType { Name = "WELCOME" });
            host.DiscountTypes.Add(new DiscountType { Name = "OLD", IsActive = false });

            Assert.True((bool)Ask("PromoCodeValidationRequest", 20, new { code = "WELCOME" })["valid"]);
            Assert.False((bool)Ask("PromoCodeValidationRequest", 21, new { code = "OLD" })["valid"]);
        }
    }
}
