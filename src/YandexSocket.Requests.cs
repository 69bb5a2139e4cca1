/*
 * Dispatches each JSON message received on the socket to a handler chosen by API version and
 * method, runs the matching order, payment, reservation or hall-plan operations through
 * PluginContext.Operations, and replies on the open socket. HandleRequestAsync deserializes the
 * text into a Request and prepares a Response that echoes message_uuid with code 200. Each case
 * fills the body or changes the code. Exceptions raised inside a case are mapped to status codes
 * by typed catch blocks, and a finally block serializes and sends whatever Response exists at that
 * point. Version 1.0 calls share order_id_mapping with the split logic, so pay_order can reach an
 * order that get_table merged under a new id.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.DataTransferObjects;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.PelraBex.CustomExtensions;
using System;
using System.CodeDom;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Threading;

namespace Resto.Front.Api.PelraBex
{
    public partial class YandexSocket : IDisposable
    {
        /// <summary>
        /// Handles one incoming text message. Failures before the inner try, such as malformed JSON
        /// or a message without headers, go to the outer catch, which only logs, so the sender gets
        /// no reply for them. Everything after the version is resolved is answered through the
        /// inner finally block.
        /// </summary>
        public async Task HandleRequestAsync(string text)
        {
            try
            {
                PluginContext.Log.Info("Handle message: " + text);
                // Invalid JSON throws here. Text that deserializes to null fails on
                // request.message_uuid instead. Both reach the outer catch, so no reply is sent.
                Request request = JsonConvert.DeserializeObject<Request>(text);
                // The reply starts as a success and carries the request's message_uuid, which ties
                // the reply to its request. Code 200 stays unless a case or a catch block
                // overwrites it.
                Response response = new Response()
                {
                    message_uuid = request.message_uuid,
                    type = "response",
                    headers = new Headers()
                    {
                        code = 200
                    }
                };
                // A request without an XAPIVersion header falls back to last_version, a field of
                // this class. Any value other than 1, 1.0 or 2.0 ends in the default branch with
                // code 406.
                string version = request.headers.XAPIVersion ?? last_version;
                PluginContext.Log.Info("Version: " + version);
                if (version == "1")
                {
                    // Only the short form "1" is normalized, so it takes the 1.0 branch. A header
                    // of "2" is not normalized and is answered with 406.
                    version = "1.0";
                }
                try
                {
                    // A method unknown to its version falls through to the inner default. The
                    // reply is then 200 with no body, because null members are dropped when
                    // serializing.
                    switch (version)
                    {
                        case "1.0":
                            switch (request.headers.method)
                            {
                                // Version 1.0 identifies a table by its number as text, e.g. table
                                // 12 is requested as "12". A value equal to the ff_table setting
                                // is answered from FastFood.CurrentOrder instead of the hall
                                // lists. With no current order, the list is empty rather than a
                                // 404.
                                case "get_table":
                                    {
                                        string table_number = (request.headers.args.ContainsKey("table_id") ? request.headers.args["table_id"] : "");
                                        // This comparison runs before the empty check below, so an
                                        // empty table_id matches an empty ff_table setting and
                                        // takes the fast-food path.
                                        if (Properties.Settings.Default.ff_table == table_number)
                                        {
                                            PluginContext.Log.Info("FastFood");
                                            if (FastFood.CurrentOrder == null)
                                            {
                                                response.body = new
                                                {
                                                    orders = new List<Order>() { }
                                                };
                                            }
                                            else
                                            {
                                                response.body = new
                                                {
                                                    orders = new List<Order>() { ConvertToYandexOrder(FastFood.CurrentOrder) }
                                                };
                                            }
                                            // Ends the case early, so the fast-food table is never
                                            // checked against the hall plan.
                                            break;
                                        }
                                        // Numbers of all tables across all sections, compared as
                                        // strings with the requested value.
                                        var tables_numbers = PluginContext.Operations.GetRestaurantSections().SelectMany(a => a.Tables).Select(a => a.Number.ToString() ?? "").ToList();
                                        // A missing table_id throws a plain Exception, which the
                                        // generic handler below turns into code 500 with this
                                        // message.
                                        if (String.IsNullOrEmpty(table_number))
                                        {
                                            throw new Exception("Не указан стол");
                                        }
                                        if (!tables_numbers.Contains(table_number))
                                        {
                                            // A table number not found in any section is answered
                                            // with 404 and no body.
                                            response.headers.code = 404;
                                            break;
                                        }
                                        // Only orders in New or Bill state that include the
                                        // requested table are listed. An order spanning several
                                        // tables is found from any one of them.
                                        var orders = PluginContext.Operations.GetOrders(false, false).Where(a => a.Status == OrderStatus.New || a.Status == OrderStatus.Bill).Where(a => a.Tables.FirstOrDefault(b => b.Number.ToString() == table_number) != null).ToList();
                                        List<Order> yandexes = new List<Order>();
                                        // Orders whose ResultSum is zero or negative are left out
                                        // of the reply.
                                        foreach (var order in orders.Where(a => a.ResultSum > 0))
                                        {
                                            Order yandex = ConvertToYandexOrder(order);
                                            // When at least one converted item lacks an inn, the
                                            // host is asked whether the order must be split
                                            // between cash registers. Orders whose items all carry
                                            // an inn are added as converted.
                                            if (yandex.items.Any(a => String.IsNullOrEmpty(a.inn)))
                                            {
                                                PluginContext.Log.Info("No inn for each item");
                                                // The split check result is logged in full.
                                                // ReferenceLoopHandling.Ignore skips any reference
                                                // that loops back to an object already being
                                                // written, instead of throwing.
                                                var split = PluginContext.Operations.NeedToSplitOrderBeforePayment(order);
                                                PluginContext.Log.Info(JsonConvert.SerializeObject(split, new JsonSerializerSettings() { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
                                                if (split.CheckSplitRequiredResult == CheckSplitRequiredResult.Split)
                                                {
                                                    PluginContext.Log.Info("Split requred");
                                                    // A billed order has its bill cancelled before
                                                    // splitting, using the credentials from
                                                    // GetCredentials.
                                                    if (order.Status == OrderStatus.Bill)
                                                    {
                                                        PluginContext.Log.Info("Cancel bill");
                                                        PluginContext.Operations.CancelBill(order, GetCredentials());
                                                    }
                                                    // The split is given a freshly read order, because
                                                    // CancelBill may have changed the one held in the
                                                    // loop.
                                                    var res = PluginContext.Operations.SplitOrderBetweenCashRegisters(PluginContext.Operations.GetOrderById(order.Id), GetCredentials());
                                                    foreach (var o in res)
                                                    {
                                                        split = PluginContext.Operations.NeedToSplitOrderBeforePayment(o);
                                                        ConvertToYandexOrder(o, split.PointOfSale);
                                                    }
                                                    // The last part becomes the surviving order: every
                                                    // item of each earlier part is moved to its first
                                                    // guest, and the emptied part is deleted. E.g. a
                                                    // split into A, B and C moves the items of A and B
                                                    // into C and deletes A and B, leaving C as the
                                                    // single order.
                                                    var last = res.LastOrDefault();
                                                    foreach (var o in res.Take(res.Count - 1))
                                                    {
                                                        foreach (var item in o.Items)
                                                        {
                                                            // The source and target orders are re-read by id for
                                                            // every move, so each call sees the state left by
                                                            // the previous one.
                                                            PluginContext.Operations.MoveOrderItemToAnotherOrder(item, PluginContext.Operations.GetOrderById(o.Id), last.Guests.FirstOrDefault(), PluginContext.Operations.GetOrderById(last.Id), GetCredentials());
                                                        }
                                                        PluginContext.Operations.DeleteOrder(PluginContext.Operations.GetOrderById(o.Id), GetCredentials());
                                                    }
                                                    // The two maps link the original id and the merged
                                                    // order's id in both directions. pay_order in
                                                    // version 1.0 looks up order_id_mapping, so a
                                                    // request carrying the original id is paid on the
                                                    // merged order.
                                                    order_id_mapping.Add(order.Id, last.Id);
                                                    order_reverse_id_mapping.Add(last.Id, order.Id);
                                                    // The reply carries the merged order, read again
                                                    // after all moves and deletions.
                                                    yandex = ConvertToYandexOrder(PluginContext.Operations.GetOrderById(last.Id));
                                                }
                                                else
                                                {
                                                    // No split is required, so the order is converted
                                                    // again using the point of sale returned by the
                                                    // check.
                                                    yandex = ConvertToYandexOrder(order, split.PointOfSale);
                                                }
                                            }
                                            yandexes.Add(yandex);
                                        }
                                        response.body = new
                                        {
                                            orders = yandexes
                                        };
                                        break;
                                    }
                                // Freezing prints any cooking items not yet printed and then bills
                                // the order, passing 30 as orderHandlesBlockTimeMinutes. An order
                                // already in Bill state is only reported back.
                                case "freeze_order":
                                    {
                                        string order_uuid = request.headers.args.ContainsKey("order_uuid") ? request.headers.args["order_uuid"] : "";
                                        // A missing order_uuid leaves an empty string, and
                                        // Guid.Parse then throws a FormatException, which the
                                        // generic handler answers with 500.
                                        var order = PluginContext.Operations.GetOrderById(Guid.Parse(order_uuid));
                                        if (order.Status != OrderStatus.Bill)
                                        {
                                            // Errors from printing or billing are logged and
                                            // swallowed here. The reply is then still 200 and
                                            // carries the order in its current state.
                                            try
                                            {
                                                // Cooking items without a PrintTime have not been
                                                // printed yet, and only those are sent to print.
                                                var items = order.Items.OfType<IOrderCookingItem>().Where(a => !a.PrintTime.HasValue).ToList();
                                                if (items.Count > 0)
                                                {

                                                    PluginContext.Operations.PrintOrderItems(order, items, GetCredentials());
                                                }
                                                PluginContext.Operations.BillOrder(order, orderHandlesBlockTimeMinutes: 30, credentials: GetCredentials());
                                            }
                                            catch (Exception ex)
                                            {
                                                PluginContext.Log.Error(ex.Message);
                                            }
                                        }
                                        // The order is re-read after billing so the reply reflects
                                        // the new status.
                                        response.body = ConvertToYandexOrder(PluginContext.Operations.GetOrderById(order.Id));
                                        break;
                                    }
                                // Paying adds an external payment of PelraBex.PaymentType for the
                                // order's ResultSum, prints a cheque when one is needed and then
                                // pays the order.
                                case "pay_order":
                                    {
                                        // Without order_uuid, the id becomes Guid.Empty and is
                                        // looked up like any other id. An original id that
                                        // get_table merged is replaced through order_id_mapping by
                                        // the merged order's id.
                                        Guid order_uuid = System.Guid.Parse(request.headers.args.ContainsKey("order_uuid") ? request.headers.args["order_uuid"] : System.Guid.Empty.ToString());
                                        if (order_id_mapping.ContainsKey(order_uuid))
                                        {
                                            order_uuid = order_id_mapping[order_uuid];
                                        }
                                        var order = PluginContext.Operations.TryGetOrderById(order_uuid);
                                        // The default body is an empty object, which serializes as
                                        // {} rather than being omitted.
                                        response.body = new { };
                                        // If no order is found, the order is closed, it already
                                        // has processed payments, or the body lacks success =
                                        // true, the reply is 200 with the empty body. A repeated
                                        // request for an already paid order therefore changes
                                        // nothing.
                                        if (order == null || order.Status == OrderStatus.Closed || order.ProcessedPaymentsSum > 0 || !(request.body?.success ?? false))
                                        {
                                            break;
                                        }
                                        // For the current fast-food order, this method only sets
                                        // FastFood.Paid and does not pay the order itself. It then
                                        // pauses this thread for one second and re-reads the order
                                        // for the reply.
                                        if (FastFood.CurrentOrder?.Id == order.Id)
                                        {
                                            PluginContext.Log.Info("Pay fastfood");
                                            FastFood.Paid = true;
                                            Thread.Sleep(1000);
                                            response.body = new
                                            {
                                                order = ConvertToYandexOrder(PluginContext.Operations.GetOrderById(order_uuid))
                                            };
                                            break;
                                        }
                                        var split = PluginContext.Operations.NeedToSplitOrderBeforePayment(order);
                                        PluginContext.Log.Info(JsonConvert.SerializeObject(split, new JsonSerializerSettings() { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
                                        // When the host requires a split, each part is paid on its
                                        // own. The original order is converted first so the reply
                                        // keeps its header fields; its item list is then cleared
                                        // and refilled with the items of all parts.
                                        if (split.CheckSplitRequiredResult == CheckSplitRequiredResult.Split)
                                        {
                                            var answer = ConvertToYandexOrder(order);
                                            var orders = PluginContext.Operations.SplitOrderBetweenCashRegisters(order, GetCredentials());
                                            answer.items.Clear();
                                            foreach (var o in orders)
                                            {
                                                PluginContext.Log.Info("AddExternalPaymentItem " + o.ResultSum);
                                                // A payment of the plugin's type is added for the
                                                // part's ResultSum only if the part has none yet, so
                                                // a part that already carries one is not charged
                                                // again. The payment is tagged with fixed custom
                                                // data.
                                                if (!o.Payments.Any(x => x.Type.Id == PelraBex.PaymentType.Id))
                                                {
                                                    PluginContext.Operations.AddPaymentItem(o.ResultSum, new ExternalPaymentItemAdditionalData() { CustomData = "Yandex" }, PelraBex.PaymentType, PluginContext.Operations.GetOrderById(o.Id), GetCredentials());
                                                }
                                                // A cheque is printed before payment only for a part
                                                // that is not already fiscalized and for which
                                                // NeedFiscalCheckBeforePayment returns true. A
                                                // printing error is logged, and payment continues.
                                                if (!o.IsFiscalizedBeforePayment)
                                                {
                                                    if (NeedFiscalCheckBeforePayment(o))
                                                    {
                                                        try
                                                        {
                                                            PluginContext.Log.Info("PrintFiskalCheck " + o.Id);
                                                            PluginContext.Operations.PrintFiscalChequeBeforePaymentOrder(PluginContext.Operations.GetOrderById(o.Id), false, GetCredentials());
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            PluginContext.Log.Info("При печати фискального чека возникала ошибка:" + ex.Message);
                                                        }
                                                    }
                                                }
                                                PluginContext.Log.Info("PayOrder " + o.Id);
                                                // PayOrder receives the part re-read by id, so it
                                                // sees the payment item and cheque added just
                                                // before.
                                                PluginContext.Operations.PayOrder(PluginContext.Operations.GetOrderById(o.Id), true, GetCredentials());
                                                answer.items.AddRange(ConvertToYandexOrder(o).items);
                                            }
                                            response.body = new
                                            {
                                                order = answer
                                            };
                                            break;
                                        }
                                        PluginContext.Log.Info("AddExternalPaymentItem " + order.ResultSum);
                                        // Without a split, pending external payments that were not
                                        // processed externally are removed first.
                                        // DeletePaymentItem is tried first, and only if it throws
                                        // is DeleteExternalPaymentItem tried. A failure of both is
                                        // just logged, and the loop goes on.
                                        foreach (var payment in order.Payments.Where(a => a.Status == PaymentStatus.WaitingForExternalPayment && !a.IsProcessedExternally))
                                        {
                                            try
                                            {
                                                PluginContext.Log.Info("Delete: " + payment.Type.Name);
                                                PluginContext.Operations.DeletePaymentItem(payment, PluginContext.Operations.GetOrderById(order.Id), GetCredentials());
                                                continue;
                                            }
                                            catch (Exception ex)
                                            {
                                                PluginContext.Log.Error(ex.ToString());
                                            }
                                            try
                                            {
                                                PluginContext.Log.Info("Delete external: " + payment.Type.Name);
                                                PluginContext.Operations.DeleteExternalPaymentItem(payment, PluginContext.Operations.GetOrderById(order.Id), GetCredentials());
                                            }
                                            catch (Exception ex)
                                            {
                                                PluginContext.Log.Error(ex.ToString());
                                            }
                                        }
                                        // The order is re-read after the deletions so the check
                                        // below sees them. E.g. an order holding a waiting payment
                                        // of the plugin's type loses it in the loop, has none
                                        // afterwards, and gets a new one for the full ResultSum.
                                        order = PluginContext.Operations.GetOrderById(order.Id);
                                        if (!order.Payments.Any(x => x.Type.Id == PelraBex.PaymentType.Id))
                                        {
                                            PluginContext.Operations.AddPaymentItem(order.ResultSum, new ExternalPaymentItemAdditionalData() { CustomData = "Yandex" }, PelraBex.PaymentType, order, GetCredentials());
                                        }
                                        // Same rule as for split parts: a cheque is printed only
                                        // for an order that is not yet fiscalized and needs one,
                                        // and a printing error does not stop payment.
                                        if (!order.IsFiscalizedBeforePayment)
                                        {
                                            if (NeedFiscalCheckBeforePayment(order))
                                            {
                                                try
                                                {
                                                    PluginContext.Log.Info("PrintFiskalCheck " + order.Id);
                                                    PluginContext.Operations.PrintFiscalChequeBeforePaymentOrder(PluginContext.Operations.GetOrderById(order.Id), false, GetCredentials());
                                                }
                                                catch (Exception ex)
                                                {
                                                    PluginContext.Log.Info("При печати фискального чека возникала ошибка:" + ex.Message);
                                                }
                                            }
                                        }
                                        PluginContext.Log.Info("PayOrder");
                                        // Payment is made on the order read again after the
                                        // payment item and cheque steps.
                                        PluginContext.Operations.PayOrder(PluginContext.Operations.GetOrderById(order.Id), true, GetCredentials());
                                        response.body = new
                                        {
                                            order = ConvertToYandexOrder(order)
                                        };
                                        break;
                                    }
                                default:
                                    break;
                            }
                            break;
                        // Version 2.0 logs the method name and dispatches on it. Tables and orders
                        // are looked up by id here, with no id mapping and no splitting.
                        case "2.0":
                            PluginContext.Log.Info(request.headers.method);
                            switch (request.headers.method)
                            {
                                // Resets setting_completed and clears the stored api_key, hash and
                                // token, then persists them with Save. The reply has no body,
                                // because null members are dropped.
                                case "force_reinit":
                                    {
                                        PluginContext.Log.Info("Очищаем ранее полученные данные для соединения");
                                        Properties.Settings.Default.setting_completed = false;
                                        Properties.Settings.Default.api_key = null;
                                        Properties.Settings.Default.hash = null;
                                        Properties.Settings.Default.token = null;
                                        Properties.Settings.Default.Save();
                                        break;
                                    }
                                case "get_table":
                                    {
                                        // Version 2.0 matches tables by id as text. Guid.ToString
                                        // gives the lowercase hyphenated form, so table_id must be
                                        // sent in exactly that form; any other spelling of the
                                        // same id gets 404.
                                        string table_id = (request.headers.args.ContainsKey("table_id") ? request.headers.args["table_id"] : "");
                                        if (string.IsNullOrEmpty(table_id))
                                        {
                                            throw new Exception("Не указан стол");
                                        }
                                        var tables_ids = PluginContext.Operations.GetRestaurantSections().SelectMany(a => a.Tables).Select(a => a.Id.ToString() ?? "").ToList();
                                        if (String.IsNullOrEmpty(table_id))
                                        {
                                            throw new Exception("Не указан стол");
                                        }
                                        if (!tables_ids.Contains(table_id))
                                        {
                                            response.headers.code = 404;
                                            break;
                                        }
                                        // Delivery orders are excluded. Unlike version 1.0, orders
                                        // with zero sums are listed and none is split.
                                        var orders = PluginContext.Operations.GetOrders(false, false).Where(a => !(a is IDeliveryOrder)).Where(a => a.Status == OrderStatus.New || a.Status == OrderStatus.Bill).Where(a => a.Tables.FirstOrDefault(b => b.Id.ToString() == table_id) != null).ToList();
                                        response.body = new
                                        {
                                            orders = orders.Select(a => ConvertToYandexOrder(a)).ToList()
                                        };
                                        break;
                                    }
                                // Same steps as the version 1.0 freeze, but without a local catch.
                                // Exceptions from printing or billing reach the handlers below,
                                // e.g. EntityAlreadyInUseException becomes 400.
                                case "freeze_order":
                                    {
                                        string order_uuid = request.headers.args.ContainsKey("order_uuid") ? request.headers.args["order_uuid"] : "";
                                        var order = PluginContext.Operations.GetOrderById(Guid.Parse(order_uuid));
                                        if (order.Status != OrderStatus.Bill)
                                        {
                                            var items = order.Items.OfType<IOrderCookingItem>().Where(a => !a.PrintTime.HasValue).ToList();
                                            if (items.Count > 0)
                                            {

                                                PluginContext.Operations.PrintOrderItems(order, items, GetCredentials());
                                            }
                                            PluginContext.Operations.BillOrder(order, orderHandlesBlockTimeMinutes: 30, credentials: GetCredentials());
                                        }
                                        response.body = ConvertToYandexOrder(PluginContext.Operations.GetOrderById(order.Id));
                                        break;
                                    }
                                // Unlike version 1.0, the id is not mapped, and a missing
                                // order_uuid makes Guid.Parse throw, ending in 500.
                                case "pay_order":
                                    {
                                        string order_uuid = request.headers.args.ContainsKey("order_uuid") ? request.headers.args["order_uuid"] : "";
                                        var order = PluginContext.Operations.GetOrderById(Guid.Parse(order_uuid));
                                        response.body = new { };
                                        // A closed order or one with processed payments is
                                        // answered with the empty body and left unchanged.
                                        if (order.Status == OrderStatus.Closed || order.ProcessedPaymentsSum > 0)
                                        {
                                            break;
                                        }
                                        // A body without success = true pays nothing, but the
                                        // order is still re-read and logged below.
                                        if (request.body?.success ?? false)
                                        {
                                            PluginContext.Log.Info("AddExternalPaymentItem " + order.ResultSum);
                                            // The check uses the order as read at the start of the
                                            // case, and a payment for its ResultSum is added only
                                            // when none of the plugin's type exists.
                                            if (!order.Payments.Any(x => x.Type.Id == PelraBex.PaymentType.Id))
                                            {
                                                PluginContext.Operations.AddPaymentItem(order.ResultSum, new ExternalPaymentItemAdditionalData() { CustomData = "Yandex" }, PelraBex.PaymentType, PluginContext.Operations.GetOrderById(order.Id), GetCredentials());
                                            }
                                            if (!order.IsFiscalizedBeforePayment)
                                            {
                                                if (NeedFiscalCheckBeforePayment(order))
                                                {
                                                    try
                                                    {
                                                        PluginContext.Log.Info("PrintFiskalCheck " + order.Id);
                                                        PluginContext.Operations.PrintFiscalChequeBeforePaymentOrder(PluginContext.Operations.GetOrderById(order.Id), false, GetCredentials());
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        PluginContext.Log.Info("При печати фискального чека возникала ошибка:" + ex.Message);
                                                    }
                                                }
                                            }
                                            PluginContext.Log.Info("PayOrder");
                                            PluginContext.Operations.PayOrder(PluginContext.Operations.GetOrderById(order.Id), true, GetCredentials());
                                        }
                                        // This final read only feeds the log; the reply body stays
                                        // the empty object.
                                        order = PluginContext.Operations.GetOrderById(Guid.Parse(order_uuid));
                                        PluginContext.Log.Info(JsonConvert.SerializeObject(order, new JsonSerializerSettings() { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
                                        break;
                                    }
                                // The payload is read from the raw message's data field, not from
                                // Request. JToken.ToString returns the inner text of a string
                                // token and JSON text for an object, so data may arrive either as
                                // an object or as a JSON-encoded string.
                                case "get_order":
                                    {
                                        string data = JObject.Parse(text)["data"]?.ToString();
                                        JObject jData = null;
                                        if (!String.IsNullOrEmpty(data))
                                        {
                                            jData = JObject.Parse(data);
                                        }
                                        string order_uuid = jData?["order_uuid"]?.ToString();
                                        // A missing or unparsable order_uuid is rejected with 400,
                                        // status failure and a message, before any host call is
                                        // made.
                                        if (String.IsNullOrEmpty(order_uuid))
                                        {
                                            response.headers.status = "failure";
                                            response.headers.code = 400;
                                            response.body = new { message = "Не заполнен order_uuid" };
                                            break;
                                        }
                                        if (!Guid.TryParse(order_uuid, out Guid orderId))
                                        {
                                            response.headers.status = "failure";
                                            response.headers.code = 400;
                                            response.body = new { message = "Не корректный order_uuid" };
                                            break;
                                        }
                                        IOrder order = PluginContext.Operations.GetOrderById(orderId);
                                        // The point of sale name is looked up only for orders that
                                        // are neither closed nor deleted. It is passed to GetInn
                                        // as a fallback when an item has no inn by id alone.
                                        var pos = order.Status == OrderStatus.Closed || order.Status == OrderStatus.Deleted ? null : PluginContext.Operations.NeedToSplitOrderBeforePayment(order)?.PointOfSale.Name;
                                        string hostCurrencyIsoName = PluginContext.Operations.GetHostRestaurant().Currency.IsoName;
                                        // A reserve is read only when the order carries a
                                        // ReserveId. Its GuestsCount and client, when present,
                                        // take precedence over the order's own guests.
                                        IReserve reserve = order.ReserveId == null ? null : PluginContext.Operations.GetReserveById(order.ReserveId.Value);
                                        if (reserve == null)
                                        {
                                            PluginContext.Log.Info("reserve not found");
                                        }
                                        // The reply body nests its own method, timestamp, status
                                        // and body fields inside response.body. prepayment_sum is
                                        // ResultSum only while the order is in Bill state, and
                                        // otherwise null and omitted. auto_service_charge_amount
                                        // is FullSum minus ResultSum, e.g. 1000 and 900 give 100.
                                        response.body = new
                                        {
                                            method = "get_order",
                                            timestamp = GenerateTimestamp(),
                                            status = "success",
                                            body = new
                                            {
                                                order_uuid,
                                                number = order.Number,
                                                full_sum = order.FullSum,
                                                status = order.Status,
                                                guests_count = reserve?.GuestsCount ?? order.Guests.Count,
                                                result_sum = order.ResultSum,
                                                prepayment_sum = order.Status == OrderStatus.Bill ? (decimal?)order.ResultSum : null,
                                                currency_code = hostCurrencyIsoName,
                                                auto_service_charge_amount = order.FullSum - order.ResultSum,
                                                waiter_id = order.Waiter?.Id,
                                                waiter_name = order.Waiter?.Name,
                                                guests = reserve?.Client == null ? (order != null ? order.Guests.Select(guest => new
                                                {
                                                    name = guest.Name
                                                }).ToArray() : Array.Empty<object>()) : new[] { new
                                                {
                                                    // With a reserve client, guests is a one-element
                                                    // array built from that client, with the birth date
                                                    // as yyyy-MM-dd. In the item list below, unit_sum is
                                                    // ResultSum divided by Amount, e.g. 300 for 2 gives
                                                    // 150. It falls back to Price when Amount is 0,
                                                    // where decimal division would throw
                                                    // DivideByZeroException.
                                                    name = reserve.Client.Name,
                                                    phones = reserve.Client.Phones,
                                                    birth_date = reserve.Client.BirthDate?.ToString("yyyy-MM-dd"),
                                                    gender = reserve.Client.Gender,
                                                    comment = reserve.Client.Comment
                                                } },
                                                opening_time = order.OpenTime,
                                                closing_time = order.CloseTime,
                                                tables = order.Tables.Select(t => t.Id).Distinct().ToArray(),
                                                items = order.Items.
                                                    OfType<IOrderProductItem>().
                                                    Select(item => new
                                                    {
                                                        product_uuid = item.Id,
                                                        external_id = item.Product.Number,
                                                        name = item.Product.Name,
                                                        sum = item.ResultSum,
                                                        description = item.Product.Description,
                                                        quantity = item.Amount,
                                                        original_sum = item.ResultSum,
                                                        original_unit_sum = item.Price,
                                                        unit_sum = item.Amount != 0 ? item.ResultSum / item.Amount : item.Price,
                                                        guest_name = item.Guest.Name,
                                                        inn = GetInn(item.Id) ?? GetInn(item.Id, atPointOfSaleName: pos)
                                                    }).
                                                    ToArray()
                                            }
                                        };
                                    }
                                    break;
                                // Reads an optional filters object from the raw message, the same
                                // way get_order reads data. With no filters, a default Filter is
                                // used, and the filter actually applied is logged.
                                case "get_tables_status":
                                    {
                                        string data = JObject.Parse(text)["filters"]?.ToString();
                                        JObject jData = null;
                                        if (!string.IsNullOrEmpty(data))
                                        {
                                            PluginContext.Log.Info("фильтр строкой: " + data);
                                            jData = JObject.Parse(data);
                                        }
                                        var filter = jData?.ToObject<Filter>() ?? new Filter();
                                        PluginContext.Log.Info("фильтр:" + JsonConvert.SerializeObject(filter, new JsonSerializerSettings() { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
                                        // GetReserves returns the reserves and the orders selected
                                        // by the filter as a pair.
                                        var (reserves, orders) = GetReserves(filter);
                                        

                                        // Each reserve contributes one entry per table, carrying
                                        // the reserve's own order, and each returned order
                                        // contributes one entry per table with no reserve. Entries
                                        // are grouped by section name. A reserve on two tables of
                                        // one hall gives two rows in that section, and sections
                                        // that share a name are merged.
                                        var tables = reserves.SelectMany(r => r.Tables
                                                                .Select(t => new { Table = t, Order = r.Order, Reserve = r }))
                                                             .Concat(orders.SelectMany(o => o.Tables
                                                                .Select(t => new { Table = t, Order = o, Reserve = (IReserve)null })))
                                                             .GroupBy(x => x.Table.RestaurantSection.Name);

                                        // In each row, times are formatted with PelraBex.offset,
                                        // and money fields default to 0 when there is no order.
                                        // guests_count prefers the reserve's count over the number
                                        // of order guests. prepayments lists IsPrepay payments
                                        // only for a prepaid order; otherwise it is null and
                                        // omitted.
                                        response.body = new
                                        {
                                            method = "get_tables_status",
                                            timestamp = GenerateTimestamp(),
                                            status = "success",
                                            body = tables.Select(section => new
                                            {
                                                name = section.Key,
                                                tables = section.Select(x => new
                                                {
                                                    table_uuid = x.Table?.Id,
                                                    table_number = x.Table?.Number,
                                                    reserve_uuid = x.Reserve?.Id,
                                                    reserve_type = x.Reserve != null ? (x.Reserve.IsBanquet ? ReservationType.Banquet : ReservationType.Reserve) : null as ReservationType?,
                                                    start_time = x.Reserve?.EstimatedStartTime.FormatIsoDateTimeWithOffset(PelraBex.offset),
                                                    start_date = x.Reserve?.EstimatedStartTime.ToString("yyyy-MM-dd"),
                                                    start_time_new = x.Reserve?.EstimatedStartTime.FormatIsoTimeWithOffset(PelraBex.offset),
                                                    order_datetime = x.Order?.OpenTime,
                                                    order_time = x.Order?.OpenTime.FormatIsoTimeWithOffset(PelraBex.offset),
                                                    order_date = x.Order?.OpenTime.ToString("yyyy-MM-dd"),
                                                    close_time = x.Order?.CloseTime,
                                                    order_uuid = x.Order?.Id,
                                                    has_fiscal_cheque_numbers = x.Order?.FiscalChequeNumbers?.Any() == true,
                                                    waiter_id = x.Order?.Waiter?.Id,
                                                    waiter_name = x.Order?.Waiter?.Name,
                                                    prepayments = x.Order?.WasPrepaid == true ? x.Order.Payments
                                                            .Where(p => p.IsPrepay)
                                                            .Select(p => new
                                                            {
                                                                sum = p.Sum,
                                                                payment_code = p.OrganizationDetailsInfo?.Code
                                                            })
                                                            .ToArray() : null,
                                                    guest_name = x.Reserve?.Client?.Name,
                                                    guest_phone = x.Reserve?.Client?.Phone,
                                                    order_sum = x.Order?.FullSum ?? 0,
                                                    order_sum_after_discounts = x.Order?.ResultSum ?? 0,
                                                    order_service_charge_amount = (x.Order?.FullSum ?? 0) - (x.Order?.ResultSum ?? 0),
                                                    guests_count = x.Reserve != null ? (int?)x.Reserve.GuestsCount : x.Order?.Guests.Count,
                                                    reserve_status = x.Reserve?.Status.ToString(),
                                                    guests = x?.Reserve?.Client == null ? (x.Order != null ? x.Order.Guests.Select(guest => new
                                                    {
                                                        name = guest.Name
                                                    }).ToArray() : Array.Empty<object>()) : new[] { new
                                                    {
                                                        // A reserve with a client yields a single guest
                                                        // built from that client. Without one, the order
                                                        // guests' names are used, or an empty array when the
                                                        // row has no order.
                                                        name = x.Reserve.Client?.Name,
                                                        phones = x.Reserve.Client?.Phones,
                                                        birth_date = x.Reserve.Client?.BirthDate?.ToString("yyyy-MM-dd"),
                                                        gender = x.Reserve.Client?.Gender,
                                                        comment = x.Reserve.Client?.Comment
                                                    } },
                                                }).ToArray()
                                            }).ToArray()
                                        };
                                    }
                                    break;
                                // Without a data field, the case ends with 200 and no body. A
                                // reservation carrying any orders is forced to the Banquet type
                                // and created by CreateBanquet; otherwise CreateReserve handles
                                // it. Either result becomes the body.
                                case "create_reservation":
                                    {
                                        string data = JObject.Parse(text)["data"]?.ToString();
                                        if (String.IsNullOrEmpty(data))
                                        {
                                            PluginContext.Log.Info("data не найдено");
                                            break;
                                        }
                                        Reservation reservation = JObject.Parse(data).ToObject<Reservation>();
                                        if (reservation.Orders.Any())
                                        {
                                            reservation.Type = ReservationType.Banquet;
                                            response.body = CreateBanquet(reservation);
                                        }
                                        else
                                        {
                                            response.body = CreateReserve(reservation);
                                        }
                                    }
                                    break;
                                // Missing data ends the case with 200 and no body. Otherwise the
                                // edit is applied through UpdateReservation.
                                case "update_reservation":
                                    {
                                        string data = JObject.Parse(text)["data"]?.ToString();
                                        if (String.IsNullOrEmpty(data))
                                        {
                                            PluginContext.Log.Info("data не найдено");
                                            break;
                                        }
                                        EditReservation edit = JObject.Parse(data).ToObject<EditReservation>();
                                        var resv = PluginContext.Operations.GetReserveById(edit.Id);
                                        UpdateReservation(resv, edit);
                                        // The reserve is read again after the update, so the reply
                                        // reflects the stored result rather than the request.
                                        var reserve = PluginContext.Operations.GetReserveById(edit.Id);
                                        // The status from GetReservationStatus is sent both as a
                                        // value and as its GetDescription text.
                                        var status = GetReservationStatus(reserve);
                                        // daytime wraps EstimatedStartTime in a DateTimeOffset,
                                        // which uses the local offset unless the DateTime's Kind
                                        // is Utc. orders always holds exactly one entry, whose
                                        // fields are null when the reserve has no order. Its
                                        // products list the product items with their modifiers,
                                        // using empty arrays where there are none.
                                        response.body = new
                                        {
                                            method = "update_reservation",
                                            timestamp = GenerateTimestamp(),
                                            status = "success",
                                            data = new
                                            {
                                                reserve_uuid = reserve.Id,
                                                daytime = new DateTimeOffset(reserve.EstimatedStartTime),
                                                type = reserve.IsBanquet ? ReservationType.Banquet : ReservationType.Reserve,
                                                table_uuids = reserve.Tables.Select(t => t.Id).ToArray(),
                                                guests_count = reserve.GuestsCount,
                                                duration = reserve.Duration.TotalMinutes,
                                                comment = reserve.Comment,
                                                lead_guest = new
                                                {
                                                    phones = reserve.Client.Phones,
                                                    name = reserve.Client.Name,
                                                    birth_date = reserve.Client.BirthDate,
                                                    gender = reserve.Client.Gender,
                                                    receives_promotional_notifications = reserve.Client.ReceivesPromotionalNotifications
                                                },
                                                orders = new object[]
                                                {
                                                    new
                                                    {
                                                        // auto_service_charge treats missing sums as 0, e.g.
                                                        // it is 0 when no order is attached and 150 for sums
                                                        // of 1150 and 1000.
                                                        order_uuid = reserve.Order?.Id,
                                                        number = reserve.Order?.Number,
                                                        waiter_uuid = reserve.Order?.Waiter?.Id,
                                                        reserve_status = reserve.Status,
                                                        full_sum = reserve.Order?.FullSum,
                                                        result_sum = reserve.Order?.ResultSum,
                                                        auto_service_charge = (reserve.Order?.FullSum ?? 0) - (reserve.Order?.ResultSum ?? 0),
                                                        products = reserve.Order?.Items.OfType<IOrderProductItem>().Select(x => new {
                                                            external_id = x.Product.Number,
                                                            quantity = x.Amount,
                                                            modifiers = x.AssignedModifiers?.Select(m => new {
                                                                external_id = m.Id,
                                                                quantity = m.Amount
                                                            }).ToArray() ?? Array.Empty<object>()
                                                        }).ToArray() ?? Array.Empty<object>()
                                                    }
                                                }
                                            },
                                            reservation_status = status,
                                            reservation_status_description = status.GetDescription()
                                        };
                                    }
                                    break;
                                // Missing data ends the case with 200 and no body.
                                case "remove_reservation":
                                    {
                                        string data = JObject.Parse(text)["data"]?.ToString();
                                        if (String.IsNullOrEmpty(data))
                                        {
                                            break;
                                        }
                                        CancelReservationRequest cancel = JObject.Parse(data).ToObject<CancelReservationRequest>();
                                        // The given id is first matched against reserve ids and,
                                        // if none matches, tried as an external id.
                                        IReserve reserve = PluginContext.Operations.GetReserves().FirstOrDefault(r => r.Id == cancel.ReserveId) ?? PluginContext.Operations.TryGetReserveByExternalId(cancel.ReserveId);
                                        // Each failed precondition throws. A reserve that is not
                                        // found is answered by the 404 handler, and a closed
                                        // reserve or a started banquet by the 409 handler with its
                                        // message.
                                        if (reserve == null) throw new EntityNotFoundException(cancel.ReserveId, $"Не найдено бронирование");
                                        if (reserve.Status == ReserveStatus.Closed) throw new InvalidOperationException("Бронирование уже закрыто");
                                        if (reserve.IsBanquet && reserve.Status == ReserveStatus.Started) throw new InvalidOperationException("Банкет уже начался");
                                        PluginContext.Operations.CancelReserve(reserve, cancel.CancelReasonCode, GetCredentials());
                                        response.body = new
                                        {
                                            reserve_uuid = cancel.ReserveId,
                                            reserve_cancel_reason_code = cancel.CancelReasonCode,
                                            message = "Бронь успешно отменена"
                                        };
                                    }
                                    break;
                                // Lists every section with its tables and, where a section schema
                                // exists, their positions. A section without a schema is logged
                                // and gets a null scheme, which is omitted from the JSON.
                                // table_position is an empty array when the schema has no table
                                // elements.
                                case "get_hall_plan":
                                    {
                                        IReadOnlyList<IRestaurantSection> sections = PluginContext.Operations.GetRestaurantSections();
                                        response.body = new
                                        {
                                            sections = sections.Select(restaurantSection =>
                                            {
                                                ISectionSchema schema = PluginContext.Operations.TryGetSectionSchemaByRestaurantSection(restaurantSection);
                                                if (schema == null)
                                                {
                                                    PluginContext.Log.Info($"Схема для секции {restaurantSection.Name} не заполнена");
                                                }
                                                return new
                                                {
                                                    section = new
                                                    {
                                                        uuid = restaurantSection.Id.ToString(),
                                                        name = restaurantSection.Name,
                                                        terminal_id = restaurantSection.TerminalsGroup.Id
                                                    },
                                                    tables = restaurantSection.Tables.Select(table =>
                                                        {
                                                            // external_id is the pos_id setting, so every table
                                                            // carries the same value.
                                                            return new
                                                            {
                                                                uuid = table.Id,
                                                                name = table.Name,
                                                                number = table.Number,
                                                                seats = table.SeatingCapacity,
                                                                external_id = Properties.Settings.Default.pos_id
                                                            };
                                                        }).ToArray(),
                                                    scheme = schema == null ? null : new
                                                    {
                                                        width = schema.Width,
                                                        height = schema.Height,
                                                        table_position = schema.TableElements?.Select(tableElement => new
                                                        {
                                                            uuid = tableElement.Table?.Id,
                                                            x_position = tableElement.X,
                                                            y_position = tableElement.Y,
                                                            z_position = tableElement.Z,
                                                            angle = tableElement.Angle,
                                                            width = tableElement.Width,
                                                            height = tableElement.Height
                                                        }).ToArray() ?? new object[0]
                                                    }
                                                };
                                            }).ToArray()
                                        };
                                    }
                                    break;
                                default:
                                    break;
                            }
                            break;
                        default:
                            // Unrecognized versions get 406 with a message.
                            response.headers.code = 406;
                            response.body = new
                            {
                                message = "Некорректно указан номер версии"
                            };
                            break;
                    }
                }
                catch (EntityNotFoundException ex)
                {
                    // These handlers run only for failures inside the version switch. Each
                    // replaces the code and body set so far, and the finally block then sends the
                    // result.
                    response.headers.code = 404;
                    response.body = new
                    {
                        message = ex.Message
                    };
                }
                catch (InvalidOperationException ex)
                {
                    // Also reached by exception types derived from InvalidOperationException, such
                    // as ObjectDisposedException.
                    response.headers.code = 409;
                    response.body = new
                    {
                        message = ex.Message
                    };
                }
                catch (OperationCanceledException)
                {
                    // A cancelled operation is only logged. The reply still goes out with whatever
                    // code and body were set before it.
                    PluginContext.Log.Info("Task canceled");
                }
                catch (EntityAlreadyInUseException)
                {
                    // A locked order gets 400. An error message asking the user to exit the order
                    // is also raised through AddErrorMessage.
                    PluginContext.Log.Error("Заказ заблокирован");
                    response.headers.code = 400;
                    response.body = new
                    {
                        message = "Заказ заблокирован"
                    };
                    PluginContext.Operations.AddErrorMessage("Yandex Eda - заказ заблокирован. Необходимо выйти из заказа.", "YandexEda");
                }
                catch (Exception ex)
                {
                    // Any other failure is logged in full and answered with 500 and its message.
                    // This includes the plain Exception thrown for a missing table and the
                    // FormatException from Guid.Parse.
                    PluginContext.Log.Error(ex.ToString());
                    response.headers.code = 500;
                    response.body = new
                    {
                        message = ex.Message
                    };
                }
                finally
                {
                    // Null members, such as an unset body or omitted optional fields, are dropped
                    // from the JSON.
                    string res = JsonConvert.SerializeObject(response, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore });
                    PluginContext.Log.Info("Reponse: " + res);
                    try
                    {
                        // The use_native_websocket setting picks which of the two connections
                        // carries the reply. If the chosen one is not open, the reply is only
                        // logged and never sent.
                        if (Properties.Settings.Default.use_native_websocket)
                        {
                            if (this.ws_native.State == WebSocketState.Open)
                            {
                                // The send is not awaited; its task is passed to LogExceptions.
                                // source.Token cancels the send when that source is cancelled.
                                this.ws_native.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(res)), WebSocketMessageType.Text, true, source.Token).LogExceptions();
                            }
                        }
                        else if (this.ws.State == WebSocketState.Open)
                        {
                            this.ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(res)), WebSocketMessageType.Text, true, source.Token).LogExceptions();
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure while starting the send is logged here, so it does not
                        // propagate out of the finally block.
                        PluginContext.Log.Error(ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // Only logs. No reply is built for failures that happen before the inner try, such
                // as a message that cannot be deserialized.
                PluginContext.Log.Error(ex.ToString());
            }
        }
    }
}
