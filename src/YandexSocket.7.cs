using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization.Sections;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.PelraBex.domain;

namespace Resto.Front.Api.PelraBex
{
    public partial class YandexSocket
    {
        /// <summary>The cashier currently logged in, as the senders report it.</summary>
        public class Session
        {
            public IUser CurrentStaff => GetCredentials().User;
        }

        Session session = new Session();

        public List<YandexEdaDishOrder> ListOrderProcess { get; } = new List<YandexEdaDishOrder>();
        public List<YandexDishOrderField> ListActual { get; } = new List<YandexDishOrderField>();

        /// <summary>Sends a command with its data as one message, the same way SendText does.</summary>
        Task SendCommandAsync(string command, object data)
        {
            SendText(JsonConvert.SerializeObject(new { command, data }));
            return Task.CompletedTask;
        }

        internal void SendToServer(object data) => SendText(JsonConvert.SerializeObject(data));

        /// <summary>The socket made last; the menu and order handlers answer the service through it.</summary>
        internal static YandexSocket Instance { get; private set; }

        /// <summary>Answers a service message of the type, with its request id.</summary>
        internal static void Answer(string type, int request_id, object data) => Instance.SendToServer(new { type, request_id, data });

        /// <summary>
        /// Creates the service's delivery or pickup order in the host: on the table whose number is
        /// the source name, or for a shop order on a free table of the section "Доставка", with the
        /// cart's items matched to active products by vendor code and the customer as guest.
        /// </summary>
        void OnCreateOrder(JObject data)
        {
            JToken order = data["order"];
            JToken customer = order["points"].Last;
            IEnumerable<ITable> tables = PluginContext.Operations.GetRestaurantSections().SelectMany(s => s.Tables);
            ITable table = (string)order["source"]["type"] == "shop"
                ? tables.FirstOrDefault(t => t.RestaurantSection.Name == "Доставка" && !PluginContext.Operations.GetOrders().Any(o => (o.Status == OrderStatus.New || o.Status == OrderStatus.Bill) && o.Tables.Contains(t)))
                : tables.FirstOrDefault(t => t.Number.ToString() == (string)order["source"]["name"]);
            if (table == null)
            {
                CreateOrderError("Свободных столов в секции <b>Доставка</b> не найдено, <b>добавьте столы в секцию</b>");
                return;
            }

            var session = PluginContext.Operations.CreateEditSession();
            var newOrder = session.CreateOrder(new[] { table });
            var guest = session.AddOrderGuest($"{customer["contact"]?["first_name"]} {customer["contact"]?["last_name"]}".Trim(), newOrder);
            foreach (JToken item in order["cart"]["items"])
            {
                var product = Menu.worker.ActiveProduct((string)item["vendor_code"]);
                if (product == null)
                {
                    CreateOrderError($"Товар <b>{item["name"]}</b> ({item["vendor_code"]}) не найден в меню");
                    return;
                }
                session.AddOrderProductItem((decimal)item["quantity"], product, newOrder, guest);
            }
            session.ChangeOrderComment((string)customer["comment"], newOrder);
            var created = PluginContext.Operations.SubmitChanges(session, GetCredentials()).Get(newOrder);
            PluginContext.Log.Info($"Создан заказ {created.Number} для заказа Яндекс.Еды {order["id"]}");
        }

        /// <summary>Shows the text to the cashier as an error and logs it.</summary>
        public static void CreateOrderError(string text)
        {
            PluginContext.Operations.AddErrorMessage(text, "YandexEda");
            PluginContext.Log.Error(text);
        }
    }
}
