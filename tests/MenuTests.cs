/*
 * Drives the plug-in's menu handlers over a linked service. A CreatePos records its places, or
 * closes the link when it names another point of sale, and versionless item updates apply while a
 * changed version closes the link. A price update touches only kept dishes, and a validation
 * answers the missing ones. Checks read the static Orders.map_emp_place and Menu.worker, or the
 * service's printed lines.
 */
using System;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.PelraBex;
using Resto.Front.Api.PelraBex.Properties;
using Xunit;

namespace PelraBex.Tests
{
    public class MenuTests : IDisposable
    {
        readonly ServiceStandIn service;
        readonly YandexSocket socket;

        public MenuTests()
        {
            Restaurant.Create();
            // The first CreatePos below names this pos_id and so counts as this point of sale; the
            // second names another one.
            Settings.Default.pos_id = "pos-terminal";
            service = new ServiceStandIn("111111");
            socket = service.Link("111111");
        }

        public void Dispose()
        {
            socket.Dispose();
            service.Dispose();
        }

        [Fact]
        public void CreatePos_for_this_point_of_sale_keeps_its_places_and_for_another_closes_the_link()
        {
            var place = Guid.NewGuid();
            service.Send("{\"type\":\"CreatePos\",\"data\":{\"version\":\"2.0\",\"pos_id\":\"pos-terminal\",\"places\":[{\"id\":\"" + place + "\",\"name\":\"Веранда\"}]}}");
            Wait.Until(() => Orders.map_emp_place.TryGetValue(place, out var name) && name == "Веранда");

            service.Send("{\"type\":\"CreatePos\",\"data\":{\"version\":\"2.0\",\"pos_id\":\"pos-other\"}}");
            // WaitFor returns the rest of the service's CLOSED line, which is the close
            // description the plug-in gave when it ended the link.
            Assert.Equal("Initialization error", service.WaitFor("CLOSED"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void UpdateMenuItems_without_a_version_are_applied_and_with_another_version_than_the_last_one_close_the_link(bool native)
        {
            // A second service with its own code and its own link; at the end the socket is
            // disposed first, then the service.
            using (var other = new ServiceStandIn("222222"))
            using (other.Link("222222", native))
            {
                other.Send("{\"type\":\"UpdateMenuItems\",\"data\":{\"items\":[{\"number\":\"301\"}]}}");
                other.Send("{\"type\":\"UpdateMenuItems\",\"data\":{\"items\":[{\"number\":\"302\"}]}}");
                Wait.Until(() => Menu.worker.Items.ContainsKey("302"));

                other.Send("{\"type\":\"UpdateMenuItems\",\"data\":{\"version\":\"1.5\",\"items\":[]}}");
                Assert.Equal("Version error", other.WaitFor("CLOSED"));
            }
        }

        [Fact]
        public void A_menu_and_then_a_price_update_change_the_kept_menu_and_its_categories()
        {
            service.Send("{\"type\":\"UpdateMenu\",\"data\":{\"version\":\"2.0\",\"items\":[{\"number\":\"101\",\"name\":\"Борщ\",\"price\":350,\"category\":\"Супы\"}]}}");
            // Dish 999 is not in the menu sent just before, and the price update must leave it out
            // rather than add it.
            service.Send("{\"type\":\"UpdateMenuPrice\",\"data\":{\"items\":[{\"number\":\"101\",\"price\":400},{\"number\":\"999\",\"price\":1}]}}");

            Wait.Until(() => Menu.worker.Items.TryGetValue("101", out var item) && item.price == 400);
            Assert.False(Menu.worker.Items.ContainsKey("999"));
            Assert.Equal(new[] { "Супы" }, Menu.worker.OrderCategories);
        }

        [Fact]
        public void MenuValidation_answers_the_dishes_the_host_lacks_with_the_request_id()
        {
            // Dish 101 is on the host made by Restaurant.Create and 999 is not, so only 999 should
            // come back as missing.
            service.Send("{\"type\":\"MenuValidation\",\"request_id\":5,\"data\":{\"items\":[{\"number\":\"101\"},{\"number\":\"999\"}]}}");

            var answer = JObject.Parse(service.WaitFor("RECV"));
            Assert.Equal(5, (int)answer["request_id"]);
            Assert.Equal("999", (string)System.Linq.Enumerable.Single(answer["data"]["missing"]));
        }
    }
}
