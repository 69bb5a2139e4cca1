/*
 * Drives the plug-in's request handling end to end. LinkFixture starts one ServiceStandIn process
 * and one connected YandexSocket per test class. Ask writes a request line to that process and
 * reads back the RECV line that carries the plug-in's reply. Each RequestTests constructor
 * installs a fresh in-memory restaurant with reset settings, while the link opened by the fixture
 * stays in use. Tests seed orders and reserves with OrderAt or directly on the host, send version
 * 1.0 or 2.0 requests, and check both the reply JSON and the host state the plug-in changed.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.InMemory;
using Resto.Front.Api.PelraBex;
using Resto.Front.Api.PelraBex.Properties;
using Xunit;
using HostOrder = Resto.Front.Api.Data.Orders.Order;

namespace PelraBex.Tests
{
    /// <summary>One service stand-in and one connected socket for a class of tests.</summary>
    public sealed class LinkFixture : IDisposable
    {
        public readonly ServiceStandIn Service;
        public readonly YandexSocket Socket;

        /// <summary>
        /// Restaurant.Create runs first because it resets Settings.Default. The ServiceStandIn
        /// constructor then writes api_server into those settings; in the other order, the reset
        /// would wipe the address that Link's Connect call needs. The same code "111111" is given
        /// to the process and to Link.
        /// </summary>
        public LinkFixture()
        {
            Restaurant.Create();
            Service = new ServiceStandIn("111111");
            Socket = Service.Link("111111");
        }

        /// <summary>Sends a request as the service does and returns the plug-in's reply.</summary>
        public JObject Ask(string version, string method, object args = null, object body = null, object data = null, object filters = null)
        {
            // The request gets a fresh message_uuid and headers holding the API version, the
            // method name and the args object, which is an empty object when no args are given.
            var request = JObject.FromObject(new { message_uuid = Guid.NewGuid().ToString(), headers = new JObject { ["X-API-Version"] = version, ["method"] = method, ["args"] = args == null ? new JObject() : JObject.FromObject(args) } });
            if (body != null) request["body"] = JObject.FromObject(body);
            // Null members of data are dropped instead of being sent as JSON nulls, so an
            // anonymous object can simply leave fields out. Body and filters use default
            // serialization and keep their nulls.
            if (data != null) request["data"] = JToken.FromObject(data, Newtonsoft.Json.JsonSerializer.Create(new Newtonsoft.Json.JsonSerializerSettings { NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore }));
            if (filters != null) request["filters"] = JToken.FromObject(filters);
            // Formatting.None keeps the whole request on one line, because Send writes exactly one
            // line to the process's input.
            Service.Send(request.ToString(Newtonsoft.Json.Formatting.None));
            // WaitFor discards any other lines printed before the RECV line. The assertion then
            // ties the reply to this request through the echoed message_uuid.
            var reply = JObject.Parse(Service.WaitFor("RECV"));
            Assert.Equal((string)request["message_uuid"], (string)reply["message_uuid"]);
            return reply;
        }

        public void Dispose()
        {
            // Runs once after all tests of the class: the socket is closed first, then the process
            // is stopped.
            Socket.Dispose();
            Service.Dispose();
        }
    }

    public class RequestTests : IClassFixture<LinkFixture>
    {
        readonly LinkFixture link;
        readonly InMemoryHost host;
        readonly ITable table1;

        public RequestTests(LinkFixture link)
        {
            this.link = link;
            host = Restaurant.Create();
            // table1 is the first of the two tables that Restaurant.Create adds to its section.
            table1 = host.Sections[0].Tables[0];
        }

        /// <summary>
        /// Builds an order at the table with one guest and one product line per number, each priced
        /// from the product with that number, recalculates it and adds it to the host. The order
        /// number is the host's order count plus one, so successive calls give 1, 2, 3. An unknown
        /// number makes First throw; passing no numbers gives an order with no items.
        /// </summary>
        HostOrder OrderAt(ITable table, OrderStatus status = OrderStatus.New, params string[] numbers)
        {
            var guest = new OrderGuestItem { Name = "Гость 1" };
            var order = new HostOrder { Number = host.Orders.Count + 1, Tables = new[] { table }, Status = status, Guests = new[] { guest } };
            order.Items = numbers.Select(n => (IOrderRootItem)new OrderProductItem { Product = host.Products.First(p => p.Number == n), Price = host.Products.First(p => p.Number == n).Price, Guest = guest }).ToList();
            InMemoryHost.Recalculate(order);
            host.Orders.Add(order);
            return order;
        }

        /// <summary>
        /// Reads the status code that the plug-in puts in the reply headers, such as 400 or 404.
        /// </summary>
        static int Code(JObject reply) => (int)reply["headers"]["code"];

        [Fact]
        public void V1_get_table_lists_the_open_orders_of_the_table_and_404_for_an_unknown_table()
        {
            // Of the three orders at the table, only the Bill one is expected in the list; the
            // Closed one and the empty New one are not.
            var open = OrderAt(table1, OrderStatus.Bill, "101");
            OrderAt(table1, OrderStatus.Closed, "101");
            OrderAt(table1, OrderStatus.New);

            // Version 1.0 takes the table id as a short string: "99" matches no table and gives
            // 404, while "1" lists table1's orders.
            Assert.Equal(404, Code(link.Ask("1.0", "get_table", new { table_id = "99" })));
            var orders = (JArray)link.Ask("1.0", "get_table", new { table_id = "1" })["body"]["orders"];

            Assert.Equal(open.Id.ToString(), (string)Assert.Single(orders)["order_uuid"]);
        }

        [Fact]
        public void V1_get_table_on_the_fast_food_table_answers_the_order_being_paid()
        {
            // With ff_table set, the id "ff" stands for the fast-food table. It lists nothing
            // while FastFood.CurrentOrder is null, and lists the current order once one is set.
            Settings.Default.ff_table = "ff";
            Assert.Empty(link.Ask("1.0", "get_table", new { table_id = "ff" })["body"]["orders"]);

            FastFood.CurrentOrder = OrderAt(table1, OrderStatus.New, "101");
            try
            {
                Assert.Equal(FastFood.CurrentOrder.Id.ToString(), (string)link.Ask("1.0", "get_table", new { table_id = "ff" })["body"]["orders"][0]["order_uuid"]);
            }
            finally
            {
                // FastFood.CurrentOrder is static and outlives the host, so it is cleared in
                // finally to keep it from leaking into later tests.
                FastFood.CurrentOrder = null;
            }
        }

        [Fact]
        public void V1_get_table_splits_an_order_without_inn_between_cash_registers_and_pay_order_follows_the_split()
        {
            // Each pos_inn entry maps a point of sale name to a tax number, split by a bar.
            // "Кухня|111" gives 111 to products of the Kitchen point of sale, and "Бар|222" gives
            // 222 to the Bar ones.
            Settings.Default.pos_inn = new System.Collections.Specialized.StringCollection { "Кухня|111", "Бар|222" };
            var order = OrderAt(table1, OrderStatus.Bill, "101", "201");

            // For an order whose lines belong to two points of sale, get_table deletes the order
            // and leaves one New order holding both lines. The reply still carries the deleted
            // order's id, with one item per tax number.
            var yandex = (JObject)link.Ask("1.0", "get_table", new { table_id = "1" })["body"]["orders"][0];

            var survivor = host.Orders.Single(o => o.Status == OrderStatus.New);
            Assert.Equal(2, survivor.Items.Count);
            Assert.Equal(OrderStatus.Deleted, order.Status);
            Assert.Equal(order.Id.ToString(), (string)yandex["order_uuid"]);
            Assert.Equal(new[] { "111", "222" }, yandex["items"].Select(i => (string)i["inn"]).OrderBy(i => i));

            // Paying by the deleted order's id closes every order left. The payments add up to the
            // whole bill: 350 for "101" plus 150 for "201" is 500.
            link.Ask("1.0", "pay_order", new { order_uuid = order.Id.ToString() }, new { success = true });
            var paid = host.Orders.Where(o => o.Status != OrderStatus.Deleted).ToList();
            Assert.All(paid, o => Assert.Equal(OrderStatus.Closed, o.Status));
            Assert.Equal(500m, paid.SelectMany(o => o.Payments).Sum(p => p.Sum));
        }

        [Fact]
        public void V1_freeze_order_prints_the_unprinted_items_and_bills_the_order()
        {
            var order = OrderAt(table1, OrderStatus.New, "101");

            // Freezing a New order prints its lines, so the line gets a PrintTime, and the reply
            // carries status BILLED.
            var reply = link.Ask("1.0", "freeze_order", new { order_uuid = order.Id.ToString() });

            Assert.Equal((int)State.BILLED, (int)reply["body"]["status"]);
            Assert.NotNull(((OrderProductItem)order.Items[0]).PrintTime);
        }

        [Fact]
        public void V1_pay_order_pays_once_with_one_YandexEda_payment_and_only_on_success()
        {
            // Fiscal cheques before payment are enabled so the test can count cheques. The order
            // also starts with a 1-unit payment waiting for external payment; after the successful
            // pay, only one payment of 350 is left.
            host.Sections[0].FiscalChequeBeforePaymentEnabled = true;
            var order = OrderAt(table1, OrderStatus.Bill, "101");
            order.Payments = new[] { new Resto.Front.Api.Data.Payments.PaymentItem { Type = host.PaymentTypes[0], Sum = 1, Status = Resto.Front.Api.Data.Payments.PaymentStatus.WaitingForExternalPayment } };

            // Without a body there is no success flag, so this call changes nothing. The next call
            // succeeds but names an unknown order. After both, the order is still Bill.
            link.Ask("1.0", "pay_order", new { order_uuid = order.Id.ToString() });
            link.Ask("1.0", "pay_order", new { order_uuid = Guid.NewGuid().ToString() }, new { success = true });
            Assert.Equal(OrderStatus.Bill, order.Status);

            // Two successful calls for the same order close it only once: there is one payment of
            // 350, the price of "101", and one fiscal cheque number, not two.
            link.Ask("1.0", "pay_order", new { order_uuid = order.Id.ToString() }, new { success = true });
            link.Ask("1.0", "pay_order", new { order_uuid = order.Id.ToString() }, new { success = true });

            Assert.Equal(OrderStatus.Closed, order.Status);
            var payment = Assert.Single(order.Payments);
            Assert.Equal(350m, payment.Sum);
            Assert.Single(order.FiscalChequeNumbers);
        }

        [Fact]
        public void V1_pay_order_of_the_fast_food_order_only_marks_it_paid()
        {
            var order = OrderAt(table1, OrderStatus.New, "101");
            FastFood.CurrentOrder = order;
            FastFood.Paid = false;
            try
            {
                // For the fast-food order, a successful pay only sets FastFood.Paid; the order
                // keeps status New.
                link.Ask("1.0", "pay_order", new { order_uuid = order.Id.ToString() }, new { success = true });
                Assert.True(FastFood.Paid);
                Assert.Equal(OrderStatus.New, order.Status);
            }
            finally
            {
                FastFood.CurrentOrder = null;
            }
        }

        [Fact]
        public void A_locked_order_answers_400_and_tells_the_cashier()
        {
            var order = OrderAt(table1, OrderStatus.New, "101");
            // With IsEditing set, freeze_order answers 400 and adds a host error message
            // containing "заблокирован".
            order.IsEditing = true;

            Assert.Equal(400, Code(link.Ask("2.0", "freeze_order", new { order_uuid = order.Id.ToString() })));
            Assert.Contains(host.ErrorMessages, m => m.Contains("заблокирован"));
        }

        [Fact]
        public void V2_force_reinit_clears_the_setup()
        {
            // Both settings are set beforehand so the test can see force_reinit clear them:
            // setting_completed becomes false and token becomes null.
            Settings.Default.setting_completed = true;
            Settings.Default.token = "t";

            link.Ask("2.0", "force_reinit");

            Assert.False(Settings.Default.setting_completed);
            Assert.Null(Settings.Default.token);
        }

        [Fact]
        public void V2_get_table_freeze_and_pay_work_by_table_and_order_id()
        {
            var order = OrderAt(table1, OrderStatus.New, "101");
            // A DeliveryOrder at the same table is added so the single listed order shows that
            // get_table leaves it out. Version 2.0 takes the table's Guid Id instead of the short
            // string used by 1.0.
            host.Orders.Add(new DeliveryOrder { Tables = new[] { table1 } });

            Assert.Single(link.Ask("2.0", "get_table", new { table_id = table1.Id.ToString() })["body"]["orders"]);
            // freeze_order moves the order to Bill, and pay_order with success then closes it.
            link.Ask("2.0", "freeze_order", new { order_uuid = order.Id.ToString() });
            Assert.Equal(OrderStatus.Bill, order.Status);
            link.Ask("2.0", "pay_order", new { order_uuid = order.Id.ToString() }, new { success = true });
            Assert.Equal(OrderStatus.Closed, order.Status);
        }

        [Fact]
        public void V2_get_order_answers_400_for_a_missing_or_bad_uuid_and_the_order_otherwise()
        {
            var order = OrderAt(table1, OrderStatus.Bill, "101");

            // get_order reads order_uuid from data. Both a request with no data and "x", which is
            // not a Guid, give 400.
            Assert.Equal(400, Code(link.Ask("2.0", "get_order")));
            Assert.Equal(400, Code(link.Ask("2.0", "get_order", data: new { order_uuid = "x" })));
            // The order sits one level deeper here, in body.body. With one "101" at 350,
            // prepayment_sum is 350 in RUB, and each item names its guest, "Гость 1" from OrderAt.
            var body = link.Ask("2.0", "get_order", data: new { order_uuid = order.Id.ToString() })["body"]["body"];

            Assert.Equal(350m, (decimal)body["prepayment_sum"]);
            Assert.Equal("RUB", (string)body["currency_code"]);
            Assert.Equal("Гость 1", (string)body["items"][0]["guest_name"]);
        }

        [Fact]
        public void V2_get_tables_status_filters_by_table_date_fiscal_reserve_and_status()
        {
            var table2 = host.Sections[0].Tables[1];
            OrderAt(table1, OrderStatus.New, "101");
            var fiscal = OrderAt(table2, OrderStatus.Bill, "101");
            fiscal.FiscalChequeNumbers = new[] { 1 };
            // Together with the two orders, three reserves are spread over the two tables. Anna's
            // reserve on table1 starts in three hours, Boris's on table2 began an hour ago, and a
            // third on table2 finished a day ago with a cancel reason.
            host.Reserves.Add(new Reserve { Tables = new[] { table1 }, EstimatedStartTime = DateTime.Now.AddHours(3), Client = new Client { Name = "Анна" } });
            host.Reserves.Add(new Reserve { Tables = new[] { table2 }, EstimatedStartTime = DateTime.Now.AddHours(-1), Client = new Client { Name = "Борис" } });
            host.Reserves.Add(new Reserve { Tables = new[] { table2 }, EstimatedStartTime = DateTime.Now.AddDays(-1), Status = ReserveStatus.Finished, CancelReason = CancelReason.ClientRefused });

            // Counts the table rows over every section in the reply; the filters go in the
            // request's filters member.
            int Rows(object filters) => link.Ask("2.0", "get_tables_status", filters: filters)["body"]["body"].Sum(s => s["tables"].Count());

            // Without filters, the expected 5 matches one row per order and per reserve: 2 + 3.
            // The table1 filter leaves its order and Anna's reserve, 2. date_to two hours ago
            // leaves only the reserve of a day ago, 1. reserve false leaves the two orders, 2.
            Assert.Equal(5, Rows(null));
            Assert.Equal(2, Rows(new { table_id_list = new[] { table1.Id } }));
            Assert.Equal(1, Rows(new { date_to = DateTime.Now.AddHours(-2) }));
            Assert.Equal(4, Rows(new { fiscale = true }));
            Assert.Equal(2, Rows(new { reserve = false }));
            Assert.Equal(4, Rows(new { status_code = new[] { "Late", "Canceled" } }));
            // Anna's row, found by guest_name, carries reserve_type Reserve.
            var anna = link.Ask("2.0", "get_tables_status", filters: new { table_id_list = new[] { table1.Id } })["body"]["body"][0]["tables"].Single(t => (string)t["guest_name"] == "Анна");
            Assert.Equal((int)ReservationType.Reserve, (int?)anna["reserve_type"]);
        }

        /// <summary>
        /// Builds create_reservation data for one table, with the date and the time of day sent
        /// separately, 4 guests, the client's consent flag set and the duration in minutes. When
        /// orders is null, the member is dropped by Ask's data serializer, which makes a plain
        /// reserve rather than a banquet.
        /// </summary>
        object Reservation(ITable table, DateTime start, object orders = null, int duration = 120) => new
        {
            table_id_list = new[] { table.Id },
            type = 0,
            date = start.Date,
            time = start.TimeOfDay.ToString(),
            server_time = DateTime.Now,
            guest_count = 4,
            duration,
            comment = "У окна",
            client = new { name = "Анна", phone = "+79990000000", consent_pd = true },
            orders
        };

        [Fact]
        public void V2_create_reservation_makes_a_reserve_or_a_banquet_and_refuses_a_clash_and_bad_data()
        {
            // The first reserve runs from 18:00 tomorrow for 180 minutes, so until 21:00.
            var start = DateTime.Today.AddDays(1).AddHours(18);

            var reserve = link.Ask("2.0", "create_reservation", data: Reservation(table1, start, duration: 180))["body"];
            Assert.Equal("success", (string)reserve["status"]);
            Assert.Equal(180, (int)reserve["data"]["duration_minutes"]);
            var plain = host.Reserves.Single();
            Assert.Equal(4, plain.GuestsCount);
            Assert.Equal(TimeSpan.FromMinutes(180), plain.Duration);
            // A 120-minute reserve from 19:00 overlaps it and is refused, and so is one from 17:00
            // for 240 minutes, which ends at 21:00.
            Assert.Contains("Невозможно создать", (string)link.Ask("2.0", "create_reservation", data: Reservation(table1, start.AddHours(1)))["body"]["headers"]["Error"]["Message"]);
            Assert.Contains("Невозможно создать", (string)link.Ask("2.0", "create_reservation", data: Reservation(table1, start.AddHours(-1), duration: 240))["body"]["headers"]["Error"]["Message"]);
            // A reserve from 16:00 for 120 minutes ends at 18:00, just as the first one begins,
            // and is accepted.
            Assert.Equal("success", (string)link.Ask("2.0", "create_reservation", data: Reservation(table1, start.AddHours(-2)))["body"]["status"]);
            // Data holding only the table list is refused with a message that names comment.
            Assert.Contains("comment", (string)link.Ask("2.0", "create_reservation", data: new { table_id_list = new[] { table1.Id } })["body"]["headers"]["Error"]["Message"]);

            // Orders in the data make a banquet on the second table. Two of "101" at 350 give a
            // ResultSum of 700.
            var banquet = link.Ask("2.0", "create_reservation", data: Reservation(host.Sections[0].Tables[1], start, new[] { new { items = new[] { new { number = "101", quantity = 2 } } } }))["body"];

            Assert.Equal("success", (string)banquet["status"]);
            var created = host.Reserves.Single(r => r.IsBanquet);
            Assert.Equal(700m, created.Order.ResultSum);
            Assert.Equal(4, created.GuestsCount);
            // consent_pd true in the client data turns on ReceivesPromotionalNotifications for the
            // first reserve's client.
            Assert.True(plain.Client.ReceivesPromotionalNotifications);
        }

        [Fact]
        public void V2_update_reservation_changes_a_banquet_and_refuses_turning_it_into_a_reserve()
        {
            var start = DateTime.Today.AddDays(1).AddHours(18);
            // The modifier names host.Products[1], the "201" product at 150, by its Id with
            // quantity 1.
            var modifier = new[] { new { id = host.Products[1].Id.ToString(), quantity = 1 } };
            link.Ask("2.0", "create_reservation", data: Reservation(table1, start, new[] { new { items = new[] { new { number = "101", quantity = 1, modificators = modifier } } } }));
            var banquet = host.Reserves.Single();

            // Sending type 0, a plain reserve, for a banquet answers 500.
            Assert.Equal(500, Code(link.Ask("2.0", "update_reservation", data: new { reserve_uuid = banquet.Id, type = 0 })));
            var reply = link.Ask("2.0", "update_reservation", data: new
            {
                reserve_uuid = banquet.Id,
                guest_count = 6,
                duration = 90,
                comment = "Торт",
                orders = new[] { new { items = new object[] { new { number = "101", quantity = 1.5m, modificators = modifier }, new { number = "201", quantity = 1m } } } }
            });

            // The update sets guests, duration and comment and replaces the items. No time is
            // sent, so daytime stays at the original start.
            Assert.Equal("success", (string)reply["body"]["status"]);
            Assert.Equal(start, (DateTime)reply["body"]["data"]["daytime"]);
            Assert.Equal(6, banquet.GuestsCount);
            Assert.Equal(TimeSpan.FromMinutes(90), banquet.Duration);
            Assert.Equal("Торт", banquet.Comment);
            var dish = banquet.Order.Items.OfType<IOrderProductItem>().Single(i => i.Product.Number == "101");
            Assert.Equal(1.5m, dish.Amount);
            Assert.Equal(1.5m, dish.AssignedModifiers.Single().Amount);
            // Quantity 1.5 scales the modifier to 1.5 as well: 1.5 × 350 + 1.5 × 150 + 150 for the
            // new "201" line is 525 + 225 + 150 = 900.
            Assert.Equal(1.5m * 350m + 1.5m * 150m + 150m, banquet.Order.ResultSum);
        }

        [Fact]
        public void V2_remove_reservation_answers_404_unknown_409_closed_and_cancels_by_own_or_external_id()
        {
            var closed = new Reserve { Status = ReserveStatus.Closed };
            var active = new Reserve();
            host.Reserves.Add(closed);
            var external = new Reserve { ExternalId = Guid.NewGuid() };
            host.Reserves.Add(active);
            host.Reserves.Add(external);

            // remove_reservation finds a reserve by its own Id or by its ExternalId. An unknown
            // Guid gives 404, and a Closed reserve gives 409.
            Assert.Equal(404, Code(link.Ask("2.0", "remove_reservation", data: new { reserve_uuid = Guid.NewGuid() })));
            Assert.Equal(409, Code(link.Ask("2.0", "remove_reservation", data: new { reserve_uuid = closed.Id })));
            // The cancel reason code is given by its enum name and is set on the reserve that was
            // found.
            link.Ask("2.0", "remove_reservation", data: new { reserve_uuid = active.Id, reserve_cancel_reason_code = "ClientRefused" });

            link.Ask("2.0", "remove_reservation", data: new { reserve_uuid = external.ExternalId, reserve_cancel_reason_code = "ClientNotAppeared" });

            Assert.Equal(CancelReason.ClientRefused, active.CancelReason);
            Assert.Equal(CancelReason.ClientNotAppeared, external.CancelReason);
        }

        [Fact]
        public void V2_get_hall_plan_answers_the_sections_with_tables_and_schemes()
        {
            // A scheme with table1 placed in it is set on the section. The reply then has a scheme
            // part, where the table comes back by its Id under table_position, next to the section
            // "Зал" and its two tables.
            host.Sections[0].Schema = new SectionSchema { Width = 800, TableElements = new[] { new TableElement { Table = table1, X = 10 } } };

            var section = link.Ask("2.0", "get_hall_plan")["body"]["sections"][0];

            Assert.Equal("Зал", (string)section["section"]["name"]);
            Assert.Equal(2, section["tables"].Count());
            Assert.Equal(table1.Id.ToString(), (string)section["scheme"]["table_position"][0]["uuid"]);
        }
    }
}
