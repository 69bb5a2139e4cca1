/*
 * Converts point-of-sale orders into the Order and Item shapes the plugin sends, and builds
 * clients and checks reservations from incoming Reservation data. ConvertToYandexOrder fills the
 * order header and calls GetOrderItems, which flattens products, compound items and modifiers into
 * one list and attaches an inn to each entry through the two GetInn overloads. ChangeOrder
 * serializes an order and its reserve into a "change_order" JSON message and hands it to SendText,
 * which writes to whichever websocket the settings select. The static dictionaries are shared by
 * every instance: one caches inn values per item id, another replaces an order's id with a mapped
 * one in outgoing orders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.UI;
using System.Net.WebSockets.Managed;
using System.Net.WebSockets;
using System.Net.Http;
using Resto.Front.Api.PelraBex.Properties;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.PelraBex
{
    public partial class YandexSocket : IDisposable
    {
        /// <summary>
        /// Inn strings keyed by order item id. Only the two-argument GetInn adds entries, and
        /// always with a non-null value, so a hit here means the settings lookup is skipped for
        /// that item.
        /// </summary>
        private static Dictionary<Guid, string> order_items_inns = new Dictionary<Guid, string>();

        /// <summary>
        /// Creates the client with a fresh id, the reservation's name, a single main phone and the
        /// reservation's server time, then applies optional fields through the same edit session.
        /// The new client stub is returned through the out parameter.
        /// </summary>
        static void CreateClient(Reservation data, IEditSession editSession, out INewClientStub client)
        {
            client = editSession.CreateClient(Guid.NewGuid(), data.Client.Name, new List<PhoneDto>()
            {
                new PhoneDto()
                {
                    PhoneValue = data.Client.Phone,
                    IsMain = true
                }
            }, null, data.ServerTime);

            // Birth date and gender are changed only when supplied; otherwise whatever
            // CreateClient set is kept.
            if (data.Client.Birthday.HasValue)
            {
                editSession.ChangeClientBirthDate(data.Client.Birthday, client);
            }

            if (data.Client.Gender.HasValue)
            {
                editSession.ChangeClientGender(data.Client.Gender.Value, client);
            }

            // Consent_pd is nullable, so both null and false skip this block. Inside it the value
            // is always true, and it turns on promotional and loyalty notifications together.
            if (data.Client.Consent_pd == true)
            {
                editSession.ChangeClientReceivesPromotionalNotifications(data.Client.Consent_pd.Value, client);
                editSession.ChangeClientReceivesLoyaltySystemNotifications(data.Client.Consent_pd.Value, client);
            }
        }

        /// <summary>
        /// Throws if the booking cannot be placed; returns normally otherwise. isBanquet only
        /// changes the word in the message ("banquet" or "reserve"), not the checks. Only reserves
        /// without a cancel reason that share at least one requested table are tested for overlap.
        /// </summary>
        void Validate(bool isBanquet, Guid[] tablesIds, DateTime startDate, DateTime endDate)
        {
            if (PluginContext.Operations.GetReserves().Where(x => !x.CancelReason.HasValue && x.Tables.Select(y => y.Id).Intersect(tablesIds).Count() > 0).Where(x =>
            {
                // A clash is counted when the new start falls inside an existing slot, or the new
                // end does, or an existing slot lies strictly inside the new one. Existing slots
                // run from start inclusive to start plus duration exclusive, and the new one ends
                // exclusive too. For example, an existing reserve at 18:00 for 2 h clashes with a
                // new 19:00–21:00 booking, but not with one starting at 20:00 or ending at 18:00.
                return (x.EstimatedStartTime <= startDate && startDate < x.EstimatedStartTime + x.Duration) || (x.EstimatedStartTime < endDate && endDate <= x.EstimatedStartTime + x.Duration) ||
                        (x.EstimatedStartTime > startDate && x.EstimatedStartTime + x.Duration < endDate);
            }).ToList().Any())
            {
                throw new Exception("Невозможно создать " + (isBanquet ? "банкет" : "резерв") + " на указанное время");
            }

            // Only active tables among the requested ids are grouped by section, so inactive or
            // unknown ids are ignored. Tables from two halls give two groups and throw ("all
            // tables must be from one hall"), while an empty id list gives zero groups and passes.
            if (PluginContext.Operations.GetTables()
                .Where(x => tablesIds.Contains(x.Id) && x.IsActive == true)
                .GroupBy(x => x.RestaurantSection)
                .Count() > 1)
            {
                throw new Exception("Невозможно создать " + (isBanquet ? "банкет" : "резерв") + ". Все столы должны быть из одного зала.");
            }
        }

        /// <summary>
        /// Loads the order and the reserve linked to it, then builds the message from both. The
        /// reserve supplies date, time, guests, duration, comment and client, while the order
        /// supplies tables and items.
        /// </summary>
        public void ChangeOrder(Guid orderId)
        {
            var order = PluginContext.Operations.GetOrderById(orderId);
            var reserve = PluginContext.Operations.GetReserveById(order.ReserveId.GetValueOrDefault());

            // total_persons is always sent as 0, and the guest count goes in total_guests. The
            // date and time are split from the reserve's start, and server_time uses local time.
            // order_items holds exactly one entry for this order: its product items with nested
            // modifiers. Compound items are not included because OfType keeps only
            // IOrderProductItem. consent_pd is read from the loyalty notification flag, which
            // CreateClient sets together with the promotional one.
            string response_string = JsonConvert.SerializeObject(new
            {
                type = "change_order",
                timestamp = GenerateTimestamp(),
                data = new
                {
                    tables_ids = order.Tables.Select(t => t.Id).ToArray(),
                    total_persons = 0,
                    reservation_date = reserve.EstimatedStartTime.ToString("yyyy-MM-dd"),
                    reservation_time = reserve.EstimatedStartTime.ToString("HH:mm:ss"),
                    server_time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    total_guests = reserve.GuestsCount,
                    duration_min = reserve.Duration.TotalMinutes,
                    reservation_comment = reserve.Comment,
                    order_items = new object[] {
                        new { new_order_id = order.Number, order_id = order.Id, waiter_id = order.Waiter?.Id,
                        items = order.Items.OfType<IOrderProductItem>().Select( i => new {
                            item_number = i.Product.Number, quantity = i.Amount, modifiers = i.AssignedModifiers.Select(mod => new { item_number = mod.Product.Number, quantity = mod.Amount }).ToArray() }).ToArray()
                         }
                    },
                    client = new
                    {
                        phones = reserve.Client.Phones,
                        name = reserve.Client.Name,
                        birth_date = reserve.Client.BirthDate?.ToString("yyyy-MM-dd"),
                        gender = reserve.Client.Gender,
                        consent_pd = reserve.Client.ReceivesLoyaltySystemNotifications
                    }
                }
            });

            SendText(response_string);
        }

        /// <summary>
        /// Seconds since the Unix epoch in UTC, e.g. 1970-01-01 00:01:40 UTC gives 100.
        /// </summary>
        long GenerateTimestamp()
        {
            return new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds();
        }

        /// <summary>
        /// The use_native_websocket setting decides which socket is used. If that socket is not
        /// open, the message is dropped without a retry or queue. The send is not awaited: errors
        /// go through LogExceptions and cancelling source aborts it. Each call sends one complete
        /// UTF-8 text message.
        /// </summary>
        private void SendText(string response_string)
        {
            if (Settings.Default.use_native_websocket)
            {
                if (ws_native.State == WebSocketState.Open)
                {
                    ws_native.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(response_string)), WebSocketMessageType.Text, true, source.Token).LogExceptions();
                }
            }
            else
            {
                if (ws.State == WebSocketState.Open)
                {
                    ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(response_string)), WebSocketMessageType.Text, true, source.Token).LogExceptions();
                }
            }
        }

        private static Dictionary<Guid, Guid> order_id_mapping = new Dictionary<Guid, Guid>();
        /// <summary>
        /// Keyed by the local order id. When an entry exists, ConvertToYandexOrder sends its value
        /// as order_uuid instead of the order's own id.
        /// </summary>
        private static Dictionary<Guid, Guid> order_reverse_id_mapping = new Dictionary<Guid, Guid> ();

        /// <summary>
        /// Authenticates with the PIN stored in settings and returns the resulting credentials.
        /// </summary>
        public static ICredentials GetCredentials()
        {
            return PluginContext.Operations.AuthenticateByPin(Settings.Default.pin);
        }

        /// <summary>
        /// Status maps New to NEW, Bill to BILLED and every other status to CLOSED. discount_val is
        /// the full sum minus the result sum, e.g. 1000 and 900 give 100. Waiter id and name fall
        /// back to the cashier, but tips_link is the waiter's cell phone only and is null without a
        /// waiter. table_id is the first table or null, and pos is passed on so items can get an
        /// inn by point-of-sale name.
        /// </summary>
        public static Order ConvertToYandexOrder(IOrder a, IPointOfSale pos = null)
        {
            Order order = new Order()
            {
                table_id = a.Tables.FirstOrDefault()?.Id.ToString(),
                order_uuid = order_reverse_id_mapping.ContainsKey(a.Id) ? order_reverse_id_mapping[a.Id].ToString() : a.Id.ToString(),
                inner_order_id = a.Number.ToString(),
                status = a.Status == OrderStatus.New ? State.NEW : a.Status == OrderStatus.Bill ? State.BILLED : State.CLOSED,
                amount = a.ResultSum,
                amount_total = a.FullSum,
                discount_val = a.FullSum - a.ResultSum,
                items = GetOrderItems(a.Items, pos),
                waiter_id = (a.Waiter ?? a.Cashier)?.Id.ToString(),
                waiter_name = a.Waiter?.Name ?? a.Cashier?.Name,
                pos_order_type = GetOrderType(a),
                tips_link = a.Waiter?.CellPhone
            };

            return order;

        }

        /// <summary>
        /// Delivery is tested first, so a delivery order is reported as "delivery" even when it is
        /// also a banquet.
        /// </summary>
        private static string GetOrderType(IOrder a)
        {
            if(a is IDeliveryOrder)
            {
                return "delivery";
            }

            if(a.IsBanquetOrder)
            {
                return "banquet";
            }

            return "table-order";
        }

        /// <summary>
        /// Builds a flat list in order: each product item followed by its assigned modifiers; each
        /// compound item as primary component, its modifiers, secondary component, its modifiers,
        /// then common modifiers. Deleted root items are skipped whole. For every entry, price is
        /// the result sum per unit and discount_val is the list price minus that.
        /// </summary>
        public static List<Item> GetOrderItems(IReadOnlyList<IOrderRootItem> items, IPointOfSale pos = null)
        {
            List<Item> goods_items = new List<Item>();
            foreach (IOrderRootItem item in items)
            {
                //Deleted
                if (item.Deleted) continue;

                if (item is IOrderProductItem)
                {
                    var product_item = (item as IOrderProductItem);
                    // Worked example: Price 200, Amount 2, ResultSum 360 gives price 180 and
                    // discount_val 20. The inn is taken from the cache first, and only on a miss
                    // from the settings by point-of-sale name, which then caches it.
                    goods_items.Add(new Item()
                    {
                        id = product_item.Id.ToString(),
                        title = product_item.Product.Name,
                        vat = product_item.TaxPercent ?? 0,
                        amount = product_item.ResultSum,
                        quantity = product_item.Amount,
                        description = product_item.Product.Description,
                        base_price = product_item.Price,
                        price = product_item.ResultSum / product_item.Amount,
                        discount_val = product_item.Price - (product_item.ResultSum / product_item.Amount),
                        thumb = "",
                        inn = GetInn(product_item.Id) ?? GetInn(product_item.Id, pos?.Name)
                    });

                    foreach (IOrderModifierItem modifier_item in product_item.AssignedModifiers)
                    {
                        goods_items.Add(new Item()
                        {
                            id = modifier_item.Id.ToString(),
                            title = modifier_item.Product.Name,
                            vat = modifier_item.TaxPercent ?? 0,
                            amount = modifier_item.ResultSum,
                            quantity = modifier_item.Amount,
                            description = modifier_item.Product.Description,
                            base_price = modifier_item.Price,
                            price = modifier_item.ResultSum / modifier_item.Amount,
                            discount_val = modifier_item.Price - (modifier_item.ResultSum / modifier_item.Amount),
                            thumb = "",
                            inn = GetInn(modifier_item.Id) ?? GetInn(modifier_item.Id, pos?.Name)
                        });
                    }
                }
                else if (item is IOrderCompoundItem)
                {

                    // A compound item has no price line of its own; only its components and
                    // modifiers produce entries.
                    var product_item = (item as IOrderCompoundItem);
                    //Main part
                    if (product_item.PrimaryComponent != null)
                    {
                        // Component quantity comes from the compound item's Amount, not the
                        // component's, and the component's result sum is divided by that same
                        // amount to get the unit price.
                        goods_items.Add(new Item()
                        {
                            id = product_item.PrimaryComponent.Id.ToString(),
                            title = product_item.PrimaryComponent.Product.Name,
                            vat = product_item.PrimaryComponent.TaxPercent ?? 0,
                            amount = product_item.PrimaryComponent.ResultSum,
                            quantity = product_item.Amount,
                            description = product_item.PrimaryComponent.Product.Description,
                            base_price = product_item.PrimaryComponent.Price,
                            price = product_item.PrimaryComponent.ResultSum / product_item.Amount,
                            discount_val = product_item.PrimaryComponent.Price - (product_item.PrimaryComponent.ResultSum / product_item.Amount),
                            thumb = "",
                            inn = GetInn(product_item.PrimaryComponent.Id) ?? GetInn(product_item.PrimaryComponent.Id, pos?.Name)
                        });

                        if (product_item.PrimaryComponent.Modifiers.Count > 0)
                        {
                            foreach (IOrderModifierItem modifier_item in product_item.PrimaryComponent.Modifiers)
                            {
                                goods_items.Add(new Item()
                                {
                                    id = modifier_item.Id.ToString(),
                                    title = modifier_item.Product.Name,
                                    vat = modifier_item.TaxPercent ?? 0,
                                    amount = modifier_item.ResultSum,
                                    quantity = modifier_item.Amount,
                                    description = modifier_item.Product.Description,
                                    base_price = modifier_item.Price,
                                    price = modifier_item.ResultSum / modifier_item.Amount,
                                    discount_val = modifier_item.Price - (modifier_item.ResultSum / modifier_item.Amount),
                                    thumb = "",
                                    inn = GetInn(modifier_item.Id) ?? GetInn(modifier_item.Id, pos?.Name)
                                });
                            }
                        }
                    }

                    //Second part
                    if (product_item.SecondaryComponent != null)
                    {
                        // Same layout as the primary component, using the compound item's amount
                        // for quantity and unit price.
                        goods_items.Add(new Item()
                        {
                            id = product_item.SecondaryComponent.Id.ToString(),
                            title = product_item.SecondaryComponent.Product.Name,
                            vat = product_item.SecondaryComponent.TaxPercent ?? 0,
                            amount = product_item.SecondaryComponent.ResultSum,
                            quantity = product_item.Amount,
                            description = product_item.SecondaryComponent.Product.Description,
                            base_price = product_item.SecondaryComponent.Price,
                            price = product_item.SecondaryComponent.ResultSum / product_item.Amount,
                            discount_val = product_item.SecondaryComponent.Price - (product_item.SecondaryComponent.ResultSum / product_item.Amount),
                            thumb = "",
                            inn = GetInn(product_item.SecondaryComponent.Id) ?? GetInn(product_item.SecondaryComponent.Id, pos?.Name)
                        });

                        if (product_item.SecondaryComponent.Modifiers.Count > 0)
                        {
                            foreach (IOrderModifierItem modifier_item in product_item.SecondaryComponent.Modifiers)
                            {
                                goods_items.Add(new Item()
                                {
                                    id = modifier_item.Id.ToString(),
                                    title = modifier_item.Product.Name,
                                    vat = modifier_item.TaxPercent ?? 0,
                                    amount = modifier_item.ResultSum,
                                    quantity = modifier_item.Amount,
                                    description = modifier_item.Product.Description,
                                    base_price = modifier_item.Price,
                                    price = modifier_item.ResultSum / modifier_item.Amount,
                                    discount_val = modifier_item.Price - (modifier_item.ResultSum / modifier_item.Amount),
                                    thumb = "",
                                    inn = GetInn(modifier_item.Id) ?? GetInn(modifier_item.Id, pos?.Name)
                                });
                            }
                        }
                    }

                    //Common Modifiers
                    foreach (IOrderModifierItem modifier_item in product_item.CommonModifiers)
                    {
                        // Common modifiers belong to the compound item as a whole and are added
                        // after both components.
                        goods_items.Add(new Item()
                        {
                            id = modifier_item.Id.ToString(),
                            title = modifier_item.Product.Name,
                            vat = modifier_item.TaxPercent ?? 0,
                            amount = modifier_item.ResultSum,
                            quantity = modifier_item.Amount,
                            description = modifier_item.Product.Description,
                            base_price = modifier_item.Price,
                            price = modifier_item.ResultSum / modifier_item.Amount,
                            discount_val = modifier_item.Price - (modifier_item.ResultSum / modifier_item.Amount),
                            thumb = "",
                            inn = GetInn(modifier_item.Id) ?? GetInn(modifier_item.Id, pos?.Name)
                        });
                    }
                }
                else
                {
                    // Any other root item kind is logged with its id and type name and adds
                    // nothing to the list.
                    PluginContext.Log.Info(item.Id.ToString() + " " + item.GetType().FullName);
                }
            }
            return goods_items;
        }

        /// <summary>
        /// First() throws InvalidOperationException when the order has no tables, so callers need
        /// an order with at least one table.
        /// </summary>
        public static bool NeedFiscalCheckBeforePayment(IOrder order)
        {
            //Берем из настроек зала первого стола заказа
            return order.Tables.First().RestaurantSection.FiscalChequeBeforePaymentEnabled;
        }

        /// <summary>
        /// Cache lookup only; returns null when the item has no inn cached yet.
        /// </summary>
        private static string GetInn(Guid id)
        {
            if (order_items_inns.ContainsKey(id))
            {
                return order_items_inns[id];
            }

            return null;
        }

        /// <summary>
        /// Returns null for a null or empty point-of-sale name, so such items get no inn. Each
        /// pos_inn entry is read as "name|inn". The name is trimmed and compared
        /// case-insensitively, and the first match wins, e.g. "Bar|123" matches "bar" and yields
        /// "123". The inn part is not trimmed.
        /// </summary>
        private static string GetInn(Guid id, string atPointOfSaleName)
        {
            if (string.IsNullOrEmpty(atPointOfSaleName))
                return null;

            foreach (string pair in Settings.Default.pos_inn)
            {
                if (string.Equals(pair.Split('|')[0].Trim(), atPointOfSaleName, StringComparison.OrdinalIgnoreCase))
                {
                    // Callers reach this only after a cache miss, so the id is not already present
                    // when Add runs. An entry with no '|' throws here once its name matches.
                    order_items_inns.Add(id, pair.Split('|')[1]);
                    return pair.Split('|')[1];
                }
            }

            return null;
        }
    }
}
