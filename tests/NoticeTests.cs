/*
 * Sends notices to a link shared by the whole class and checks what the plug-in stores or answers.
 * Uptime and desktops notices fill Instances, and reserve and cash notices get reservation actions
 * resolved against the host's tables and waiting orders. A shop order becomes a host order on a
 * free table of the Доставка section. Each test gets a fresh InMemoryHost, while the LinkFixture
 * link lives on.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.InMemory;
using Resto.Front.Api.PelraBex.domain;
using Xunit;
using HostOrder = Resto.Front.Api.Data.Orders.Order;

namespace PelraBex.Tests
{
    public class NoticeTests : IClassFixture<LinkFixture>
    {
        readonly LinkFixture link;
        readonly InMemoryHost host;
        readonly ITable table1;

        public NoticeTests(LinkFixture link)
        {
            this.link = link;
            host = Restaurant.Create();
            table1 = host.Sections[0].Tables[0];
        }

        /// <summary>
        /// Parses the next RECV line the service prints as the plug-in's answer, so no other
        /// plug-in message may arrive in between.
        /// </summary>
        JObject Answer(string notice)
        {
            link.Service.Send(notice);
            return JObject.Parse(link.Service.WaitFor("RECV"));
        }

        [Fact]
        public void An_uptime_notice_is_stored_and_a_desktops_notice_exports_the_halls()
        {
            // The notice is a bare JSON string, and only the part after "uptime - " is kept.
            link.Service.Send("\"uptime - 3h\"");
            Wait.Until(() => Instances.CurrentUptime == "3h");

            // Places table1 on a schema of the first section, so the export that follows has a
            // hall holding that table.
            host.Sections[0].Schema = new SectionSchema { Width = 640, TableElements = new[] { new TableElement { Table = table1 } } };
            link.Service.Send("{\"desktops\":[]}");
            Wait.Until(() => Instances.TablesAndSectionsCollection.Length == 1);
            Assert.Contains(table1.Id.ToString(), Newtonsoft.Json.JsonConvert.SerializeObject(Instances.TablesAndSectionsCollection));
        }

        [Fact]
        public void A_reserve_notice_is_answered_with_or_without_delivery_time_and_a_cancelled_one_names_its_order()
        {
            // A format string: doubled braces are literal, {0} is the status and {1} raw JSON for
            // the delivery time, null or a quoted time.
            const string reserve = "{{\"type\":\"reserve\",\"reservation\":{{\"id\":\"r-1\",\"status\":\"{0}\",\"details\":{{\"table_names\":[\"1\"]}},\"delivery\":{{\"time\":{1}}}}}}}";

            var now = Answer(string.Format(reserve, "new", "null"));
            Assert.Equal("create_reservation", (string)now["action"]);
            Assert.Equal(table1.Id, (Guid)now["table_id"]);
            // Table name 99 matches no table, and the answer then carries a null table_id instead
            // of failing.
            Assert.Equal(JTokenType.Null, Answer(string.Format(reserve, "new", "null").Replace("[\"1\"]", "[\"99\"]"))["table_id"].Type);

            var later = Answer(string.Format(reserve, "new", "\"2026-12-31T20:00:00\""));
            Assert.Equal("create_delivery_time_reservation", (string)later["action"]);
            Assert.Contains("2026-12-31T20:00:00", (string)later["delivery_time"]);

            var waiting = new HostOrder { Tables = new[] { table1 }, Status = OrderStatus.NotConfirmed };
            host.Orders.Add(waiting);
            // The cancelled reservation is matched to the not confirmed order on table1, whose Id
            // comes back as reservation_id.
            var cancelled = Answer(string.Format(reserve, "cancelled", "null"));
            Assert.Equal("cancel_reservation", (string)cancelled["action"]);
            Assert.Equal(waiting.Id, (Guid)cancelled["reservation_id"]);
        }

        [Fact]
        public void A_cash_notice_confirms_the_latest_waiting_order_of_the_table()
        {
            // Two waiting orders on table1; the first opened an hour ago, so the newer one must be
            // picked.
            host.Orders.Add(new HostOrder { Tables = new[] { table1 }, Status = OrderStatus.NotConfirmed, OpenTime = DateTime.Now.AddHours(-1) });
            var latest = new HostOrder { Tables = new[] { table1 }, Status = OrderStatus.NotConfirmed };
            host.Orders.Add(latest);

            var answer = Answer("{\"type\":\"cash\",\"reservation\":{\"details\":{\"table_names\":[\"" + table1.Id + "\"]}}}");

            Assert.Equal("confirm_reservation", (string)answer["action"]);
            Assert.Equal(latest.Id, (Guid)answer["reservation_id"]);
        }

        /// <summary>
        /// Builds a courier shop order notice with the given id; the second point holds the guest's
        /// contact and comment, and the cart has dish 101, quantity 2, for 700.
        /// </summary>
        static string ShopOrder(string id) => "{\"type\":\"order\",\"order\":{\"id\":\"" + id + "\",\"created_at\":\"2026-12-14T10:00:00\",\"status\":\"new\",\"actual_sum\":700," +
            "\"source\":{\"type\":\"shop\",\"brand\":\"b\"},\"delivery\":{\"type\":\"courier\",\"estimated_time\":\"2026-12-14T11:00:00\",\"address\":{\"fullname\":\"Тверская 1\"}}," +
            "\"points\":[{\"eta\":\"2026-12-14T10:30:00\"},{\"contact\":{\"first_name\":\"Иван\",\"last_name\":\"Петров\",\"phone\":\"+79990000000\"},\"comment\":\"Позвонить\"}]," +
            "\"payment\":{\"type\":\"card\"},\"ntransaction\":{\"sharedNumber\":\"555\"},\"discount\":{\"original_amount\":0}," +
            "\"cart\":{\"items\":[{\"id\":\"" + Guid.NewGuid() + "\",\"vendor_code\":\"101\",\"name\":\"Борщ\",\"total_cost\":700,\"cost\":350,\"quantity\":2,\"options_fulfilment\":{},\"nomenclature_measure_unit\":\"шт\"}]}}}";

        [Fact]
        public void A_shop_order_needs_the_delivery_section_and_then_becomes_a_host_order_on_its_free_table()
        {
            link.Service.Send(ShopOrder("y-1"));
            // Without a Доставка section the order is refused with an error on the host, and
            // nothing is created.
            Wait.Until(() => host.ErrorMessages.Any(m => m.Contains("Секция <b>Доставка</b> не найдена")));
            Assert.Empty(host.Orders);

            var delivery = host.AddSection("Доставка", 50, 51);
            // Occupies the first delivery table, so the new order must go to the second;
            // host.Orders then holds two orders, the created one last.
            host.Orders.Add(new HostOrder { Tables = new[] { delivery.Tables[0] } });
            link.Service.Send(ShopOrder("y-2"));
            Wait.Until(() => host.Orders.Count == 2);

            var created = host.Orders[1];
            Assert.Equal(delivery.Tables[1], created.Tables.Single());
            Assert.Equal("Иван Петров", created.Guests.Single().Name);
            Assert.Equal("Позвонить", created.Comment);
            Assert.Equal(2m, created.Items.Single().Amount);
            Assert.Equal(700m, created.ResultSum);
            Assert.Contains(link.Socket.ListActual, o => (string)o.YandexDishOrderObject.id == "y-2");
        }
    }
}
