/*
 * Handles notices pushed by the Yandex service over the socket and turns them into actions in the
 * host's front API. HandleNoticeAsync records the uptime text and rebuilds the cached hall layout
 * when a notice carries desktops. It then branches on the notice type. Reservation notices answer
 * the server through SendToServer with a matching table or order id. Cash notices confirm a
 * pending order. Any other object is read as a delivery order: it is checked against the sections,
 * recorded in ListOrderProcess and ListActual, and, for shop or assembling orders, passed to
 * OnCreateOrder, which builds and submits a real order. CreateOrderError is how both methods
 * report a refusal to the cashier.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.PelraBex.domain;
using Resto.Front.Api.PelraBex.Properties;


namespace Resto.Front.Api.PelraBex
{
    public partial class YandexSocket : IDisposable
    {
        /// <summary>
        /// Nothing in this method is awaited, so it runs synchronously despite its async signature.
        /// JSON fields are read through dynamic, so member names and types are only checked at run
        /// time.
        /// </summary>
        private async Task HandleNoticeAsync(string text)
        {
            // Null or empty text ends handling before any parsing.
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            else
            {
                // This check runs on the raw text before parsing, so it fires for any notice that
                // contains the word, including a JSON object.
                if (text.Contains("uptime"))
                {
                    // For a notice such as "uptime - 3 days" in quotes, the substring starts at
                    // uptime. Removing the prefix, trimming and stripping the quotes leaves 3
                    // days.
                    Instances.CurrentUptime = text.Substring(text.IndexOf("uptime", StringComparison.Ordinal)).Replace("uptime - ", "").Trim().Replace("\"", "");
                    PluginContext.Log.Info("uptime - " + Instances.CurrentUptime);
                }
                // Text that is not valid JSON makes this call throw, so an uptime notice reaches
                // the check below only when it arrives as a JSON string.
                dynamic js = JsonConvert.DeserializeObject(text);
                // A notice that is only a JSON string, such as the uptime one, carries nothing more.
                if (!(js is JObject))
                {
                    return;
                }
                // Only notices with a desktops member rebuild the layout; all others leave
                // Instances.TablesAndSectionsCollection as it was.
                if (js.desktops != null)
                {
                    // Each section becomes an anonymous object holding its id as text, its name,
                    // its terminal group id, its tables, and its drawn schema, or null when the
                    // host has none.
                    Instances.TablesAndSectionsCollection = PluginContext.Operations.GetRestaurantSections().Select((IRestaurantSection restaurantSection) =>
                    {
                        ISectionSchema sectionSchema = PluginContext.Operations.TryGetSectionSchemaByRestaurantSection(restaurantSection);
                        if (sectionSchema == null)
                        {
                            PluginContext.Log.Info("Схема для секции " + restaurantSection.Name + " не заполнена");
                        }
                        return new
                        {
                            restaurantSection = new
                            {
                                ui = restaurantSection.Id.ToString(),
                                name = restaurantSection.Name,
                                ti = restaurantSection.TerminalsGroup.Id
                            },
                            tables = (from table in restaurantSection.Tables
                                      select new
                                      {
                                          // Table ids stay Guids while the section id above is
                                          // turned into a string. Every table carries the same
                                          // configured pos_id.
                                          ui = table.Id,
                                          name = table.Name,
                                          number = table.Number,
                                          seating_capacity = table.SeatingCapacity,
                                          pos_id = Settings.Default.pos_id
                                      }).ToArray(),
                            sectionSchema = (sectionSchema == null) ? null : new
                            {
                                width = sectionSchema.Width,
                                height = sectionSchema.Height,
                                table_elements = (sectionSchema.TableElements == null) ? new object[0] : (from tableElement in sectionSchema.TableElements
                                                                                                          select new
                                                                                                          {
                                                                                                              // A schema element not bound to a table yields a
                                                                                                              // null ui instead of throwing.
                                                                                                              ui = tableElement.Table?.Id,
                                                                                                              x = tableElement.X,
                                                                                                              y = tableElement.Y,
                                                                                                              z = tableElement.Z,
                                                                                                              angle = tableElement.Angle,
                                                                                                              width = tableElement.Width,
                                                                                                              height = tableElement.Height
                                                                                                          }).ToArray()
                            }
                        };
                    }).ToArray();
                }
                // This runs for every object notice, not only those with desktops, so the
                // empty-layout message repeats as long as the cached array is empty.
                if (Instances.TablesAndSectionsCollection.Length == 0)
                {
                    PluginContext.Log.Info("Схема зала не заполнена");
                }
                if (js.type == "reserve")
                {
                    // Only the first table name of the reservation is used. It is compared with
                    // table numbers rendered as text.
                    string table_number = js.reservation.details.table_names[0];
                    if (js.reservation.status == "cancelled")
                    {
                        // Picks the most recently opened NotConfirmed order on that table. If none
                        // is found, the cancel is still sent, with a null reservation_id.
                        IOrder orderOfReservation = (from a in PluginContext.Operations.GetOrders(true, false)
                                                     where a.Tables.FirstOrDefault((ITable b) => b.Number.ToString() == table_number) != null
                                                     select a).Where((IOrder p) => p.Status == OrderStatus.NotConfirmed).OrderByDescending((IOrder r) => r.OpenTime).FirstOrDefault();
                        SendToServer(new
                        {
                            action = "cancel_reservation",
                            reservation_id = orderOfReservation?.Id
                        });
                    }
                    else
                    {
                        // Flattens the tables of every section so the number can be looked up
                        // across the whole hall.
                        ITable[] tables = (from o in PluginContext.Operations.GetRestaurantSections()
                                           from b in o.Tables
                                           select b).ToArray();
                        // An unknown table number is only logged; the reply below is still sent,
                        // with a null table_id.
                        if (tables.Where((ITable i) => i.Number.ToString() == table_number).FirstOrDefault() == null)
                        {
                            PluginContext.Log.Info($"Стола под номером {table_number} нет на схеме");
                        }
                        DateTime deliveryTime;
                        // A JSON null delivery time means a reservation for now. Any other value
                        // is parsed and also forwarded in its serialized JSON form.
                        if (js.reservation.delivery.time.Type == JTokenType.Null)
                        {
                            deliveryTime = DateTime.Now;
                            SendToServer(new
                            {
                                action = "create_reservation",
                                reservation_id = js.reservation.id,
                                table_id = tables.Where((ITable i) => i.Number.ToString() == table_number).FirstOrDefault()?.Id
                            });
                        }
                        else
                        {
                            // Parsing happens before the send, so an unreadable time throws and no
                            // reply goes out.
                            deliveryTime = Convert.ToDateTime(js.reservation.delivery.time);
                            SendToServer(new
                            {
                                action = "create_delivery_time_reservation",
                                reservation_id = js.reservation.id,
                                table_id = tables.Where((ITable i) => i.Number.ToString() == table_number).FirstOrDefault()?.Id,
                                delivery_time = JsonConvert.SerializeObject(js.reservation.delivery.time)
                            });
                        }
                    }
                }
                else
                {
                    if (js.type == "cash")
                    {
                        // Unlike the reserve branch, this name is compared with table ids rather
                        // than numbers, so it has to hold a table Guid as text.
                        string table_id = js.reservation.details.table_names[0];
                        PluginContext.Operations.AddMessageToLog("yandex: принялі наліфан");
                        IOrder orderOfReservation = (from a in PluginContext.Operations.GetOrders(true, false)
                                                     where a.Tables.FirstOrDefault((ITable b) => b.Id.ToString() == table_id) != null
                                                     select a).Where((IOrder p) => p.Status == OrderStatus.NotConfirmed).OrderByDescending((IOrder r) => r.OpenTime).FirstOrDefault();
                        PluginContext.Operations.AddMessageToLog(string.Format("yandex: найшли {0}", orderOfReservation?.Id));
                        Guid? reservation_id = orderOfReservation?.Id;
                        // Without a NotConfirmed order on that table, nothing is sent back.
                        if (reservation_id != null)
                        {
                            PluginContext.Operations.AddMessageToLog("yandex: все ок, отправили");
                            SendToServer(new
                            {
                                action = "confirm_reservation",
                                reservation_id = reservation_id
                            });
                        }
                    }
                    else
                    {
                        // Any object notice that is neither reserve nor cash is treated as an
                        // order. These locals alias parts of data.order for the reads below.
                        dynamic data = js;
                        dynamic order = data.order;
                        dynamic source = data.order.source;
                        dynamic delivery = data.order.delivery;
                        dynamic points = data.order.points;
                        dynamic payment = data.order.payment;
                        dynamic cart = data.order.cart;
                        // A known order id is only logged; the steps below still run for it.
                        if (ListOrderProcess.FirstOrDefault((YandexEdaDishOrder i) => i.id == data.order.id) != null)
                        {
                            PluginContext.Log.Info($"Заказ {data.order.id} уже обрабатывается");
                        }
                        // With no source name, the fallback table number is the name of the
                        // delivery section.
                        string table_number = data.order.source.name ?? "Доставка";
                        // Shop orders need a section named Доставка to exist. Other orders need
                        // some table whose number equals the source name. Either failure shows an
                        // error and records nothing.
                        if (source.type.ToString() == "shop" && PluginContext.Operations.GetRestaurantSections().FirstOrDefault((IRestaurantSection section) => section.Name == "Доставка") == null)
                        {
                            YandexSocket.CreateOrderError("Секция <b>Доставка</b> не найдена, <b>создайте секцию с таким названием</b>");
                        }
                        else
                        {
                            if (source.type.ToString() != "shop" && !PluginContext.Operations.GetRestaurantSections().SelectMany((IRestaurantSection r) => r.Tables).Any((ITable table) => table.Number.ToString() == table_number))
                            {
                                YandexSocket.CreateOrderError("Свободных столов в секции <b>Доставка</b> не найдено, <b>добавьте столы в секцию</b>");
                            }
                            else
                            {
                                DateTime orderTime = Convert.ToDateTime(data.order.created_at);
                                // Arrival time falls back from scheduled_time to estimated_time,
                                // then to the first point's eta. For example, with scheduled_time
                                // null and estimated_time set, the estimated time is used.
                                DateTime arrivalTime = Convert.ToDateTime((delivery.scheduled_time ?? delivery.estimated_time) ?? points[0].eta);
                                // The last delivery point is taken as the customer.
                                dynamic customer = points[points.Count - 1];
                                // The logged timestamps depend on the order. Pickup logs place
                                // eta, picking decision and payment completion; non-shop delivery
                                // logs only the scheduled time; shop delivery logs the estimated
                                // time and decision timestamp on two lines.
                                string loggedTimes = ((delivery.type.ToString() == "pickup") ? (data.order.place.eta + "  /  " + data.order.picking.decision_timestamp + "  /  " + data.order.payment.completed_at) : ((source.type.ToString() != "shop") ? ("" + delivery.scheduled_time) : (order.delivery.estimated_time + "\r\n" + order.decision_timestamp)));
                                PluginContext.Log.Info("Yandex: " + loggedTimes);
                                // ListOrderProcess holds a short record per order, which the
                                // already-processed check above searches by id.
                                ListOrderProcess.Add(new YandexEdaDishOrder
                                {
                                    id = data.order.id,
                                    orderTime = orderTime,
                                    sharedNumber = data.order.ntransaction.sharedNumber,
                                    type = data.type.ToString(),
                                    table_number = table_number
                                });
                                // ListActual gets the full details. date_close is creation time
                                // plus two minutes. date_close2 is the arrival time for a
                                // confirmed order and the creation time otherwise. The address
                                // leads with the full delivery address unless the order is a
                                // pickup.
                                ListActual.Add(new YandexDishOrderField
                                {
                                    YandexDishOrderObject = new YandexEdaDishOrder
                                    {
                                        id = data.order.id,
                                        orderTime = orderTime,
                                        sharedNumber = data.order.ntransaction.sharedNumber,
                                        type = data.type.ToString(),
                                        arrivalTime = arrivalTime,
                                        paymentType = payment.type.ToString(),
                                        customerName = $"{customer.contact.first_name} {customer.contact.last_name}".Trim(),
                                        customerPhone = ((customer.contact.phone != null) ? customer.contact.phone.ToString() : ""),
                                        customerComment = (customer.comment ?? ""),
                                        brand = source.brand,
                                        cost = data.order.actual_sum,
                                        promoDiscounts = data.order.discount.original_amount.ToString(),
                                        address = ((data.order.delivery.type.ToString() != "pickup") ? $"{data.order.delivery.address.fullname} {customer.contact.first_name} {customer.contact.last_name} {customer.comment}" : $"{customer.contact.first_name} {customer.contact.last_name} {customer.comment}"),
                                        table_number = table_number,
                                        date_close = orderTime.AddMinutes(2.0),
                                        date_close2 = ((data.order.status.ToString() != "confirmed") ? orderTime : arrivalTime),
                                        items = (from item in (IEnumerable<dynamic>)cart.items
                                                 select new YandexEdaDishOrderItem
                                                 {
                                                     // Discount is per unit: list cost minus total cost
                                                     // divided by quantity. For example, cost 300,
                                                     // total_cost 500 and quantity 2 give 300 − 250 = 50.
                                                     // inn comes from GetInn by item id, then from its
                                                     // overload with an empty string when the first
                                                     // returns null.
                                                     id = item.id,
                                                     Code = item.vendor_code,
                                                     Name = item.name,
                                                     Sum = item.total_cost,
                                                     Comment = item.options_fulfilment.quick_comment,
                                                     Amount = item.quantity,
                                                     ResultSum = item.total_cost,
                                                     Price = item.cost,
                                                     Discount = ((double)item.cost - (double)item.total_cost / (double)item.quantity),
                                                     guest = item.nomenclature_measure_unit,
                                                     inn = (YandexSocket.GetInn((Guid)item.id) ?? YandexSocket.GetInn((Guid)item.id, ""))
                                                 }).ToArray(),
                                        status = data.order.status.ToString(),
                                        payTime = data.order.payment.completed_at?.ToString()
                                    }
                                });
                                // Only shop orders and orders in the assembling status are created
                                // in the host here; other orders are only recorded in the two
                                // lists.
                                if (source.type.ToString() == "shop" || order.status.ToString() == "assembling")
                                {
                                    // Because data is dynamic, this call binds to
                                    // OnCreateOrder(JObject) at run time.
                                    OnCreateOrder(data);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Appended to by HandleNoticeAsync once for each order notice that passes the section
        /// checks. Its ids drive the already-processed log message.
        /// </summary>
        public List<YandexEdaDishOrder> ListOrderProcess { get; } = new List<YandexEdaDishOrder>();
        /// <summary>
        /// Full details of each accepted order, wrapped in YandexDishOrderField, appended alongside
        /// ListOrderProcess.
        /// </summary>
        public List<YandexDishOrderField> ListActual { get; } = new List<YandexDishOrderField>();

        /// <summary>
        /// Creates the service's delivery or pickup order in the host: on the table whose number is
        /// the source name, or for a shop order on a free table of the section "Доставка", with the
        /// cart's items matched to active products by vendor code and the customer as guest.
        /// </summary>
        void OnCreateOrder(JObject data)
        {
            JToken order = data["order"];
            // As in HandleNoticeAsync, the last point is the customer.
            JToken customer = order["points"].Last;
            IEnumerable<ITable> tables = PluginContext.Operations.GetRestaurantSections().SelectMany(s => s.Tables);
            // A shop order takes the first table in Доставка, in section order, that has no order
            // in New or Bill status. Other orders take the first table numbered like the source
            // name.
            ITable table = (string)order["source"]["type"] == "shop"
                ? tables.FirstOrDefault(t => t.RestaurantSection.Name == "Доставка" && !PluginContext.Operations.GetOrders().Any(o => (o.Status == OrderStatus.New || o.Status == OrderStatus.Bill) && o.Tables.Contains(t)))
                : tables.FirstOrDefault(t => t.Number.ToString() == (string)order["source"]["name"]);
            // Nothing has been staged yet, so returning here leaves no partial order.
            if (table == null)
            {
                CreateOrderError("Свободных столов в секции <b>Доставка</b> не найдено, <b>добавьте столы в секцию</b>");
                return;
            }

            // The steps below are staged in this session and reach the host only at SubmitChanges,
            // so an early return inside the loop never submits them.
            var session = PluginContext.Operations.CreateEditSession();
            var newOrder = session.CreateOrder(new[] { table });
            // The guest name is the contact's first and last name, trimmed, so a missing part
            // leaves no stray space. A missing contact gives an empty name.
            var guest = session.AddOrderGuest($"{customer["contact"]?["first_name"]} {customer["contact"]?["last_name"]}".Trim(), newOrder);
            foreach (JToken item in order["cart"]["items"])
            {
                // Products are looked up by vendor code. One unknown item shows an error and
                // abandons the whole order.
                var product = Menu.worker.ActiveProduct((string)item["vendor_code"]);
                if (product == null)
                {
                    CreateOrderError($"Товар <b>{item["name"]}</b> ({item["vendor_code"]}) не найден в меню");
                    return;
                }
                // Quantity is read from the JSON token as a decimal.
                session.AddOrderProductItem((decimal)item["quantity"], product, newOrder, guest);
            }
            // A missing comment casts to a null string.
            session.ChangeOrderComment((string)customer["comment"], newOrder);
            // Submits with GetCredentials, then reads the created order back from the result
            // through the session's handle so its number can be logged.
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
