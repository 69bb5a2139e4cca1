/*
 * Checks the messages that YandexSocket sends to the service on its own: reservation and table
 * parameters, order lock and unlock, the full order list, printed cheques and single orders. It
 * also checks the static conversion of a host order into the service's order shape. Each test
 * calls a sender on the fixture's socket; Sent then reads the next RECV line from the
 * ServiceStandIn process, checks its command name and returns its data part. The constructor
 * installs a fresh host with one order at the first table, whose single product line carries a
 * combo modifier, and one reserve for Anna at the second table.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.InMemory;
using Resto.Front.Api.PelraBex;
using Resto.Front.Api.PelraBex.Properties;
using Xunit;
using HostOrder = Resto.Front.Api.Data.Orders.Order;

namespace PelraBex.Tests
{
    public class SenderTests : IClassFixture<LinkFixture>
    {
        readonly LinkFixture link;
        readonly InMemoryHost host;
        readonly HostOrder order;
        /// <summary>
        /// A combo modifier, so the lock messages have a combo item id to report.
        /// </summary>
        readonly OrderModifierItem combo = new OrderModifierItem { IsComboModifier = true };

        public SenderTests(LinkFixture link)
        {
            this.link = link;
            host = Restaurant.Create();
            var table = host.Sections[0].Tables[0];
            order = new HostOrder { Number = 3, Tables = new[] { table }, Waiter = host.Users[0], Items = new[] { new OrderProductItem { Product = host.Products[0], AssignedModifiers = new[] { combo } } } };
            host.Orders.Add(order);
            host.Reserves.Add(new Reserve { Tables = new[] { host.Sections[0].Tables[1] }, GuestsCount = 2, Client = new Client { Name = "Анна" } });
        }

        JToken Sent(string command)
        {
            // WaitFor drops any lines printed before the RECV line, so each call takes the next
            // message the socket sent.
            var message = JObject.Parse(link.Service.WaitFor("RECV"));
            Assert.Equal(command, (string)message["command"]);
            return message["data"];
        }

        [Fact]
        public void SendReservationParameters_sends_reserved_and_occupied_tables_per_hall_when_reservations_are_on()
        {
            // reservations_on selects the request form: one hall entry with a row per reserve and
            // a row per order.
            Settings.Default.reservations_on = true;
            link.Socket.SendReservationParameters(new Reserves(), new Orders(), 2);

            var hall = Sent("guests.get.reservations.request")["reservations"].Single();
            Assert.Equal("Зал", (string)hall["section_name"]);
            // Only the reserve row has a reserve_id; its first guest is Anna and its type is
            // Reserve. The order row is found by hasorder, which holds the order's Id.
            Assert.Equal(new[] { "Анна" }, hall["tables"].Where(t => t["reserve_id"].Type != JTokenType.Null).Select(t => (string)t["guests"][0]["client_name"]));
            Assert.Equal((int)ReservationType.Reserve, (int?)hall["tables"].Single(t => t["reserve_id"].Type != JTokenType.Null)["reserve_type"]);
            Assert.Equal(order.Id, (Guid)hall["tables"].Single(t => t["hasorder"].Type != JTokenType.Null)["hasorder"]);
        }

        [Fact]
        public void SendReservationParameters_types_a_banquet_bound_to_an_open_order_by_its_reserve_and_by_its_order()
        {
            Settings.Default.reservations_on = true;
            var table = host.Sections[0].Tables[1];
            var banquetOrder = new HostOrder { Tables = new[] { table }, IsBanquetOrder = true };
            var banquet = new Reserve { IsBanquet = true, Tables = new[] { table }, Order = banquetOrder };
            // The banquet order's ReserveId and the reserve's Order link the two in both
            // directions.
            banquetOrder.ReserveId = banquet.Id;
            host.Orders.Add(banquetOrder);
            host.Reserves.Add(banquet);
            link.Socket.SendReservationParameters(new Reserves(), new Orders(), 2);

            // The banquet appears twice with hasorder set to its order: once as the reserve row
            // with the banquet's Id, and once as the order row with reserve_id null. Both rows are
            // typed Banquet.
            var rows = Sent("guests.get.reservations.request")["reservations"].Single()["tables"].Where(t => (Guid?)t["hasorder"] == banquetOrder.Id);
            Assert.Equal(new int?[] { (int)ReservationType.Banquet, (int)ReservationType.Banquet }, rows.Select(t => (int?)t["reserve_type"]));
            Assert.Equal(new Guid?[] { banquet.Id, null }, rows.Select(t => (Guid?)t["reserve_id"]));
        }

        [Fact]
        public void SendReservationParameters_sends_the_layout_and_the_current_staff_when_reservations_are_off()
        {
            // Since the reset leaves reservations_on off, the plain command is sent: TablesCount 2
            // for the section's two tables, and currentserver equal to host.Users[0].Id.
            link.Socket.SendReservationParameters(new Reserves(), new Orders(), 2);

            var data = Sent("guests.get.reservations");
            Assert.Equal(2, (int)data["TablesCount"]);
            Assert.Equal(2, data["Hall"][0]["Tables"].Count());
            Assert.Equal(host.Users[0].Id, (Guid)data["currentserver"]);
        }

        [Fact]
        public void LockOrder_and_UnlockOrders_send_the_orders_with_their_combo_item_ids()
        {
            link.Socket.LockOrder(new Orders(), order.Id);
            // LockOrder sends isEditing true and UnlockOrders sends false under the same command.
            // Both list the order Ids, and the unlock also lists the combo modifier's Id.
            var locked = Sent("edit.guests.get.orders");
            link.Socket.UnlockOrders(new Orders(), new[] { order.Id });
            var unlocked = Sent("edit.guests.get.orders");

            Assert.True((bool)locked["isEditing"]);
            Assert.False((bool)unlocked["isEditing"]);
            Assert.Equal(combo.Id, (Guid)unlocked["comboItemIds"].Single());
            Assert.Equal(order.Id, (Guid)locked["orderIds"].Single());
        }

        [Fact]
        public void SendAllOrders_sends_the_open_table_orders_when_the_loader_is_on_and_the_layout_otherwise()
        {
            // A closed order is added so that, once the loader is on, the list can be seen to
            // leave it out. With order_loader_on off, the layout message goes out instead of the
            // orders.
            host.Orders.Add(new HostOrder { Status = OrderStatus.Closed, Waiter = host.Users[0] });
            link.Socket.SendAllOrders(new Orders());
            Assert.Equal(2, Sent("guests.get.reservations")["Hall"][0]["Tables"].Count());

            Settings.Default.order_loader_on = true;
            link.Socket.SendAllOrders(new Orders());
            Assert.Equal(order.Id, (Guid)Sent("guests.get.all.orders")["orders"].Single()["orderId"]);
        }

        [Fact]
        public void SendCheck_and_SendOrder_send_their_payloads()
        {
            // SendCheck sends the cheque numbers under chequesPrinted, and SendOrder sends the
            // order object as the data of order.sync.
            link.Socket.SendCheck(new[] { "15" });
            Assert.Equal("15", (string)Sent("check.printed")["chequesPrinted"][0]);
            link.Socket.SendOrder(new Resto.Front.Api.PelraBex.Order { orderStatus = "New" });
            Assert.Equal("New", (string)Sent("order.sync")["orderStatus"]);
        }

        [Fact]
        public void ConvertToYandexOrder_splits_printed_lines_counts_Sifr_codes_sums_prepayments_and_narrows_to_one_item()
        {
            var printed = new OrderProductItem { Product = host.Products[0], Amount = 2, Sifr = "944000-12", PrintTime = DateTime.Now };
            var other = new OrderProductItem { Product = host.Products[1], Amount = 3, Sifr = "94400" };
            var prepay = new PaymentItem { Type = host.PaymentTypes[0], Sum = 100.12345m, IsPrepay = true, OrganizationDetailsInfo = new OrganizationDetailsInfo { Code = "SBP" } };
            // The order has one printed line of 2, one unprinted line of 3, an empty compound
            // item, and two prepayments of 100.12345 and 50.
            var full = new HostOrder { Items = new IOrderRootItem[] { printed, other, new OrderCompoundItem() }, WasPrepaid = true, Payments = new[] { prepay, new PaymentItem { Sum = 50, IsPrepay = true } } };

            // A null ItemId converts the whole order, while an item Id narrows orderList to that
            // one line.
            var yandex = YandexSocket.ConvertToYandexOrder(full, ItemId: null);
            var one = YandexSocket.ConvertToYandexOrder(full, other.Id);

            Assert.Equal(printed.Id, yandex.ProductsListPrinted.Single().UUID);
            // Unprinted lines are keyed by the item Id in N format followed by the amount, here 3.
            Assert.Equal(other.Id.ToString("N") + "3", yandex.ProductsListNotPrinted.Single().Product_ProductId);
            Assert.Equal(2m, yandex.items_count);
            Assert.Equal("SBP", yandex.prepayments.Single().paymentType);
            // The prepayments merge into one entry, typed by the first one's organization code
            // "SBP", with the 150.12345 total brought to three decimals, 150.123.
            Assert.Equal(150.123m, yandex.prepayments.Single().sum);
            // orderList has one entry per root item, the compound one included, so 3. The orders
            // list splits into a printed part and an unprinted part.
            Assert.Equal(3, yandex.orderList.Length);
            Assert.Equal(new[] { 1, 0 }, yandex.orders.Select(o => o.order.ProductsListPrinted.Length));
            Assert.Equal(new[] { 0, 1 }, yandex.orders.Select(o => o.order.ProductsListNotPrinted.Length));
            Assert.Equal(other.Id, one.orderList.Single().itemId);
        }
    }
}
