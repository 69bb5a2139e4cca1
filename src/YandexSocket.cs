/*
 * Keeps one WebSocket connection from the point-of-sale plugin to a remote service, and turns the
 * service's text messages into menu, order and settings actions. The constructor stores the
 * connection parameters. InitAsync opens either the native or the managed socket, as
 * use_native_websocket selects, and starts the matching receive loop. That loop gathers frames
 * into whole messages and hands each one to HandleMessageAsync; a socket found not open makes the
 * loop wait, call InitAsync again and end, so each reconnect replaces both the socket and its
 * loop. UpdateReservation applies an edit to a reserve or banquet through plugin edit sessions.
 */
using System;
using System.Collections.Concurrent;
using System.Data.SqlTypes;
using System.Linq;
using System.Net.Security;
using System.Net.WebSockets;
using System.Runtime.Remoting.Proxies;
using System.Security.Cryptography.X509Certificates;
using System.Net.WebSockets.Managed;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Resto.Front.Api;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Brd;
using System.Net;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.Organization.Sections;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Editors;

namespace Resto.Front.Api.PelraBex
{
    public partial class YandexSocket : IDisposable
    {
        /// <summary>
        /// Managed-library socket, created anew by each InitAsync call made while
        /// use_native_websocket is false.
        /// </summary>
        private System.Net.WebSockets.Managed.ClientWebSocket ws;
        /// <summary>
        /// Platform socket, created anew by each InitAsync call made while use_native_websocket is
        /// true.
        /// </summary>
        private System.Net.WebSockets.ClientWebSocket ws_native;

        /// <summary>
        /// One token source shared by every connect, receive and close call; Dispose cancels it,
        /// which ends the receive loops through OperationCanceledException.
        /// </summary>
        private CancellationTokenSource source = new CancellationTokenSource();
        private String server;
        private String pos_id;
        private String token;
        private String license_id;

        /// <summary>
        /// Protocol version last accepted from the server. It starts at "2.0" and is set by
        /// CreatePos, UpdateMenu and UpdateMenuItems; UpdateMenuItems rejects a payload whose
        /// version differs from it.
        /// </summary>
        private String last_version = "2.0";



        /// <summary>
        /// Only stores the parameters; no connection is made until InitAsync. The query is appended
        /// to server after a '?', so server is expected to carry no query of its own.
        /// </summary>
        public YandexSocket(String server, String pos_id, String license_id, String token)
        {
            PluginContext.Log.Info("Start socket");


            this.server = server;
            this.pos_id = pos_id;
            this.token = token;
            this.license_id = license_id;
            // Publishes this object through Instance; constructing another YandexSocket replaces
            // it.
            Instance = this;

        }


        /// <summary>
        /// Returns true in every case, even when the connect fails. The receive loop started
        /// afterwards finds the socket not open, waits 30 seconds and calls InitAsync again, so an
        /// unreachable server gets a new attempt roughly every half minute.
        /// </summary>
        internal async Task<bool> InitAsync()
        {
            PluginContext.Log.Info("Init start");

            // The setting picks one of two transports; ws stays null when the native one is used,
            // so the sends and the closes of HandleMessageAsync pick the socket by the same
            // setting.
            if (Properties.Settings.Default.use_native_websocket)
            {
                try
                {
                    // Disposes the socket of an earlier call, since a ClientWebSocket cannot
                    // connect a second time.
                    ws_native?.Dispose();
                    ws_native = new System.Net.WebSockets.ClientWebSocket();

                    ws_native.Options.SetRequestHeader("Authorization", token);
                    // 64 KiB buffers; ReceiveNativeTaskAsync reads into a buffer of the same size,
                    // so longer messages arrive as several chunks.
                    ws_native.Options.SetBuffer(65536, 65536);
                    ws_native.Options.KeepAliveInterval = TimeSpan.FromSeconds(10);

                    // For example, server S, pos_id 7 and license_id L give
                    // "S?pos_id=7&license_uid=L".
                    Uri uri = new Uri(String.Format("{0}?pos_id={1}&license_uid={2}", server, pos_id, license_id));

                    PluginContext.Log.Info(uri.ToString());

                    // Awaited, so a refused or unreachable server throws into the catch below
                    // before the success notification is shown.
                    await ws_native.ConnectAsync(uri, source.Token);

                    PluginContext.Operations.AddNotificationMessage("Яндекс.Еда: Соединение установлено", "YandexEda");


                    PluginContext.Log.Info("State: " + ws_native.State.ToString());

                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error(ex.ToString());
                    PluginContext.Operations.AddErrorMessage("Яндекс.Еда: Соединение не установлено. Обратитесь к администратору", "YandexEda");

                }

                try
                {
                    // Started without awaiting, so InitAsync returns while the loop keeps running
                    // on this socket.
                    ReceiveNativeTaskAsync(source.Token).LogExceptions();
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error(ex.ToString());
                }

                return true;


            }
            else
            {
                try
                {
                    // Disposes the socket of an earlier call, since a ClientWebSocket cannot
                    // connect a second time.
                    ws?.Dispose();
                    ws = new System.Net.WebSockets.Managed.ClientWebSocket();

                    ws.Options.SetRequestHeader("Authorization", token);
                    // The managed socket uses buffers of 4,096,000 bytes, matched by the buffer
                    // that ReceiveTaskAsync allocates.
                    ws.Options.SetBuffer(4096000, 4096000);
                    ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(10);

                    Uri uri = new Uri(String.Format("{0}?pos_id={1}&license_uid={2}", server, pos_id, license_id));



                    PluginContext.Log.Info(uri.ToString());

                    await ws.ConnectAsync(uri, source.Token);

                    PluginContext.Operations.AddNotificationMessage("Яндекс.Еда: Соединение установлено", "YandexEda");


                    PluginContext.Log.Info("State: " + ws.State.ToString());

                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error(ex.ToString());
                    PluginContext.Operations.AddErrorMessage("Яндекс.Еда: Соединение не установлено. Обратитесь к администратору", "YandexEda");

                }

                try
                {
                    // Started without awaiting, so InitAsync returns while the loop keeps running
                    // on this socket.
                    ReceiveTaskAsync(source.Token).LogExceptions();
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error(ex.ToString());
                }

                return true;
            }




        }

        /// <summary>
        /// The close handshakes are only started, not awaited, and the sockets are disposed right
        /// after. Any failure inside is logged and swallowed, so it does not propagate to the
        /// caller.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (ws != null)
                {
                    // Open and CloseReceived are the only states in which a close handshake can
                    // still be started.
                    if (ws.State == WebSocketState.Open || ws.State == WebSocketState.CloseReceived)
                    {
                        try
                        {
                            ws.CloseAsync(WebSocketCloseStatus.Empty, "", source.Token).LogExceptions();

                        }
                        catch (Exception ee)
                        {

                            PluginContext.Log.Error("Ошибка при закрытии сокета: " + ee.Message);
                        }

                    }
                    ws.Dispose();
                    // Cleared so that a later Dispose call skips this block.
                    ws = null;
                }

                // The native socket is closed with the same state check, so a socket that never
                // opened does not skip source.Cancel.
                if (ws_native?.State == WebSocketState.Open || ws_native?.State == WebSocketState.CloseReceived)
                {
                    ws_native.CloseAsync(WebSocketCloseStatus.Empty, "", source.Token).LogExceptions();
                }
                ws_native?.Dispose();

                // Cancelled only after the closes, because the CloseAsync calls above receive this
                // same token.
                source.Cancel();
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }


        /// <summary>
        /// Blocking watchdog for the managed socket. Every 30 seconds it checks the state and, if
        /// the socket is not open, starts ConnectAsync without awaiting it. It holds its calling
        /// thread with Thread.Sleep the whole time and returns only by throwing
        /// OperationCanceledException once the token passed in is cancelled.
        /// </summary>
        public void Ping(CancellationToken token)
        {
            while (true)
            {
                // Checked once per 30-second cycle, so a cancellation can take up to that long to
                // end the loop.
                token.ThrowIfCancellationRequested();

                try
                {
                    if (ws.State != WebSocketState.Open)
                    {

                        // Connects with source.Token, not with the token parameter.
                        ws.ConnectAsync(new Uri(String.Format("{0}?pos_id={1}&license_uid={2}", server, pos_id, license_id)), source.Token);
                    }

                    Thread.Sleep(30 * 1000);
                }
                catch
                {
                    // A used socket refuses ConnectAsync at once; the wait keeps the loop slow.
                    Thread.Sleep(30 * 1000);
                }
            }
        }

        /// <summary>
        /// Same watchdog loop as Ping, applied to the native socket.
        /// </summary>
        public void PingNative(CancellationToken token)
        {
            while (true)
            {
                token.ThrowIfCancellationRequested();

                try
                {
                    if (ws_native.State != WebSocketState.Open)
                    {

                        // The connect task is not awaited; the loop goes on to its 30-second wait
                        // at once.
                        ws_native.ConnectAsync(new Uri(String.Format("{0}?pos_id={1}&license_uid={2}", server, pos_id, license_id)), source.Token);
                    }

                    Thread.Sleep(30 * 1000);
                }
                catch
                {
                    Thread.Sleep(30 * 1000);
                }
            }
        }

        /// <summary>
        /// Receive loop for the managed socket. Each pass checks the token, polls while the socket
        /// is connecting, and reads one chunk when it is open. Text chunks are decoded and appended
        /// until EndOfMessage; the whole message then goes to HandleMessageAsync and is awaited, so
        /// messages are handled one at a time in arrival order.
        /// </summary>
        public async Task ReceiveTaskAsync(CancellationToken token)
        {
            // Holds the text of a message whose chunks have not all arrived; it lives across
            // passes of the loop.
            String buffer_string = "";
            // One decoder per loop keeps incomplete UTF-8 sequences between receives.
            Decoder decoder = Encoding.UTF8.GetDecoder();

            while (true)
            {
                try
                {
                    token.ThrowIfCancellationRequested();

                    PluginContext.Log.Info("Socket state: " + ws.State.ToString());

                    // While the socket is connecting the loop only polls; the finally block still
                    // sleeps 1 second each time.
                    if (ws.State == WebSocketState.Connecting)
                    {
                        continue;
                    }


                    // A fresh buffer is allocated on every pass, including passes that end up
                    // reconnecting.
                    var buffer = new ArraySegment<byte>(new byte[4096000]);


                    // Any state other than Open or Connecting leads to a reconnect: Closed after a
                    // failed connect, or CloseReceived after the server closes. The loop waits 30
                    // seconds, starts InitAsync without awaiting it and ends, because InitAsync
                    // starts a new loop on a new socket.
                    if (ws.State != WebSocketState.Open)
                    {
                        Thread.Sleep(30 * 1000);
                        PluginContext.Log.Info("Reconnect");
                        InitAsync().LogExceptions();
                        break;

                    }


                    if (ws.State == WebSocketState.Open)
                    {
                        // Cancelling the token during this wait throws OperationCanceledException,
                        // which ends the loop below.
                        var res = await ws.ReceiveAsync(buffer, token);

                        PluginContext.Log.Info("Result type: " + res.MessageType.ToString());


                        // Binary and Close results are logged by type only and their bytes
                        // dropped. A Close result leaves the socket in CloseReceived, which the
                        // next pass turns into a reconnect.
                        if (res.MessageType == WebSocketMessageType.Text)
                        {
                            // The decoder keeps a multi-byte UTF-8 character that is split across
                            // two frames until its last byte arrives.
                            buffer_string += Decode(decoder, buffer, res.Count);
                            // Logs the text gathered so far, including partial messages.
                            PluginContext.Log.Info("Receive: (" + res.EndOfMessage.ToString() + "): " + buffer_string);



                            if (res.EndOfMessage)
                            {
                                // Cleared before handling, so a message whose handling throws does
                                // not stay in front of the next one.
                                String message = buffer_string;
                                buffer_string = "";
                                await HandleMessageAsync(message);


                            }


                        }

                    }
                }
                catch (OperationCanceledException e)
                {
                    // Besides the reconnect path, this is the only way out of the loop; the
                    // cancellation comes from Dispose through source.
                    PluginContext.Log.Info("Task canceled");
                    break;
                }
                catch (Exception e)
                {
                    // Any other error, including one thrown while handling a message, is logged by
                    // its message only, and the loop goes on with the next receive.
                    PluginContext.Log.Error(e.Message);
                }

                finally
                {
                    // Runs after every pass, including continue and break, so each received chunk
                    // costs at least one second. A message in five chunks takes at least five
                    // seconds to assemble.
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Same loop as ReceiveTaskAsync, for the native socket with a 64 KiB buffer. A
        /// 200,000-byte message therefore arrives in at least four chunks and, with the 1-second
        /// pause per pass, takes at least four seconds to assemble.
        /// </summary>
        public async Task ReceiveNativeTaskAsync(CancellationToken token)
        {
            String buffer_string = "";
            Decoder decoder = Encoding.UTF8.GetDecoder();

            while (true)
            {
                try
                {
                    token.ThrowIfCancellationRequested();

                    PluginContext.Log.Info("Socket state: " + ws_native.State.ToString());

                    if (ws_native.State == WebSocketState.Connecting)
                    {
                        continue;
                    }


                    var buffer = new ArraySegment<byte>(new byte[65536]);


                    // Any state but Open or Connecting: wait 30 seconds, start InitAsync and end
                    // this loop in favour of the new one.
                    if (ws_native.State != WebSocketState.Open)
                    {
                        Thread.Sleep(30 * 1000);
                        PluginContext.Log.Info("Reconnect");
                        InitAsync().LogExceptions();
                        break;

                    }


                    if (ws_native.State == WebSocketState.Open)
                    {
                        // Cancelling the token during this wait throws OperationCanceledException,
                        // which ends the loop below.
                        var res = await ws_native.ReceiveAsync(buffer, token);

                        PluginContext.Log.Info("Result type: " + res.MessageType.ToString());


                        if (res.MessageType == WebSocketMessageType.Text)
                        {
                            buffer_string += Decode(decoder, buffer, res.Count);
                            PluginContext.Log.Info("Receive: (" + res.EndOfMessage.ToString() + "): " + buffer_string);           
                            if (res.EndOfMessage)
                            {
                                // Cleared before handling, so a message whose handling throws does
                                // not stay in front of the next one.
                                String message = buffer_string;
                                buffer_string = "";
                                await HandleMessageAsync(message);


                            }


                        }

                    }
                }
                catch (OperationCanceledException e)
                {
                    PluginContext.Log.Info("Task canceled");
                    break;
                }
                catch (Exception e)
                {
                    // Errors other than cancellation are logged by message and the loop continues.
                    PluginContext.Log.Error(e.Message);
                }

                finally
                {
                    Thread.Sleep(1000);
                }
            }
        }


        /// <summary>
        /// Closes whichever socket the use_native_websocket setting selects, as SendText sends on
        /// it.
        /// </summary>
        private Task CloseAsync(string description)
        {
            // Sends status InternalServerError with the given description. The receive loop then
            // finds the socket closed and reconnects after its 30-second wait.
            return Properties.Settings.Default.use_native_websocket
                ? ws_native.CloseAsync(WebSocketCloseStatus.InternalServerError, description, source.Token)
                : ws.CloseAsync(WebSocketCloseStatus.InternalServerError, description, source.Token);
        }

        /// <summary>
        /// GetCharCount sizes the array without changing the decoder's state, and GetChars then
        /// consumes the bytes. Bytes of an unfinished character stay in the decoder: a chunk that
        /// ends inside a character yields one char fewer, and the next chunk completes that
        /// character. A count of 0 gives an empty string.
        /// </summary>
        static string Decode(Decoder decoder, ArraySegment<byte> buffer, int count)
        {
            char[] chars = new char[decoder.GetCharCount(buffer.Array, buffer.Offset, count)];
            decoder.GetChars(buffer.Array, buffer.Offset, count, chars, 0);
            return new string(chars);
        }

        /// <summary>
        /// Routes one complete text message. An object with a headers key goes to
        /// HandleRequestAsync; one without data goes to HandleNoticeAsync. Otherwise the text
        /// becomes a YandexMessage whose type selects a branch, and each branch deserializes data
        /// into its own type. A type string matches at most one branch, and an unknown type does
        /// nothing. Invalid JSON throws from JToken.Parse into the receive loop, which logs it.
        /// </summary>
        public async Task HandleMessageAsync(String text)
        {

            // ReferenceLoopHandling affects only serialization; these settings are passed to every
            // deserialization below.
            JsonSerializerSettings settings = new JsonSerializerSettings()
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            };

            // Requests of the 1.0/2.0 protocol carry headers; the reservation, delivery, hall and
            // uptime notices carry no typed data.
            JObject json = JToken.Parse(text) as JObject;
            // Text that parses to an array or a scalar gives null here, and ?[] keeps it null, so
            // such text goes to HandleNoticeAsync.
            if (json?["headers"] != null)
            {
                await HandleRequestAsync(text);
                return;
            }
            if (json?["data"] == null)
            {
                await HandleNoticeAsync(text);
                return;
            }

            YandexMessage message = json.ToObject<YandexMessage>(JsonSerializer.Create(settings));

            if (message.type.Equals("CreatePos"))
            {
                // data is turned back into JSON text and parsed into the typed request; every
                // branch below uses the same round trip.
                CreatePos pos_data = JsonConvert.DeserializeObject<CreatePos>(((JToken)message.data).ToString(), settings);

                // A failed CreatePos closes the socket; last_version is still taken from the payload
                // afterwards.
                if (!Menu.worker.CreatePos(pos_data)) await CloseAsync("Initialization error");

                // Set even when CreatePos failed and the socket was closed.
                last_version = pos_data.version;
            }

            if (message.type.Equals("UpdateMenu"))
            {
                UpdateMenu menu_data = JsonConvert.DeserializeObject<UpdateMenu>(((JToken)message.data).ToString(), settings);
                Menu.worker.SetMenu(menu_data);

                last_version = menu_data.version;
                // Awaited last, after the new menu and its version are stored.
                await Menu.worker.CreateTempOrderCategories();
            }

            if (message.type.Equals("UpdateMenuItems"))
            {
                UpdateMenuItems menu_data = JsonConvert.DeserializeObject<UpdateMenuItems>(((JToken)message.data).ToString(), settings);

                // Example: with last_version "2.0", a payload version of "2.0" passes, while "2.1"
                // closes the socket with "Version error" and skips the update. A payload without a
                // version passes only while last_version is still "2.0".
                if (menu_data.version != null)
                {
                    if (!last_version.Equals(menu_data.version))
                    {
                        PluginContext.Log.Error("UpdateMenuItems" + " " + last_version);
                        await CloseAsync("Version error");

                        return;
                    }
                }
                else
                {
                    if (!last_version.Equals("2.0"))
                    {
                        await CloseAsync("Version error");

                        return;
                    }
                }

                // With no version the last one is kept.
                last_version = menu_data.version ?? last_version;

                // Reached only after the version check has passed.
                Menu.worker.SetMenuItems(menu_data);
            }

            if (message.type.Equals("OrderStatusChange"))
            {
                OrderStatusChange order_status = JsonConvert.DeserializeObject<OrderStatusChange>(((JToken)message.data).ToString(), settings);


                Orders.StatusChange(order_status);


            }

            if (message.type.Equals("RefundRequest"))
            {
                RefundRequest request = JsonConvert.DeserializeObject<RefundRequest>(((JToken)message.data).ToString(), settings);


                Orders.RefundRequest(request);

            }

            if (message.type.Equals("UpdateMenuPrice"))
            {
                UpdateMenuPrice request = JsonConvert.DeserializeObject<UpdateMenuPrice>(((JToken)message.data).ToString(), settings);

                await Menu.worker.UpdatePriceMenu(request);

            }

            if (message.type.Equals("CreateOrder"))
            {
                OrdersRequest request = JsonConvert.DeserializeObject<OrdersRequest>(((JToken)message.data).ToString(), settings);

                // The request id is taken from the envelope rather than from data and is passed
                // along with the request.
                int request_id = message.request_id;

                Orders.CreateOrder(request, request_id);

            }


            if (message.type.Equals("MenuValidation"))
            {
                MenuValidationRequest request = JsonConvert.DeserializeObject<MenuValidationRequest>(((JToken)message.data).ToString(), settings);

                int request_id = message.request_id;

                Menu.worker.MenuValidation(request, request_id);

            }

            if (message.type.Equals("OrderValidation"))
            {
                OrdersRequest request = JsonConvert.DeserializeObject<OrdersRequest>(((JToken)message.data).ToString(), settings);

                int request_id = message.request_id;

                Orders.OrderValidation(request, request_id);

            }

            if (message.type.Equals("Reservation"))
            {
                Reservation request = JsonConvert.DeserializeObject<Reservation>(((JToken)message.data).ToString(), settings);

                int request_id = message.request_id;



                // Guid.Parse throws FormatException on a malformed value; the exception reaches
                // the receive loop's catch.
                Guid emp_guid = Guid.Parse(request.brand["order_restaurant_id"]);

                PluginContext.Log.Info(emp_guid.ToString());
                // map_emp_place is read here only for logging.
                PluginContext.Log.Info(Orders.map_emp_place[emp_guid].ToString());


                PluginContext.Log.Info("Reserve request:" + request.reserve.ToString());
                PluginContext.Log.Info("Reserve request:" + request.reserve.ToString());
                // This branch always closes the socket after logging, so every Reservation message
                // leads to a reconnect.
                await CloseAsync("Reserve not found");



            }

            if (message.type.Equals("PromoCodeValidationRequest"))
            {
                PromoCodeValidationRequest request = JsonConvert.DeserializeObject<PromoCodeValidationRequest>(((JToken)message.data).ToString(), settings);

                int request_id = message.request_id;

                Orders.OnPromoCodeValidationRequest(request, request_id);

            }

            if (message.type.Equals("OrderItemCountRequest"))
            {
                OrdersRequest request = JsonConvert.DeserializeObject<OrdersRequest>(((JToken)message.data).ToString(), settings);

                int request_id = message.request_id;

                Orders.OnOrderItemCountRequest(request, request_id);

            }


            if (message.type.Equals("ResponseStatus"))
            {

                int request_id = message.request_id;

                // The notification appears only for the call that actually removes the entry, so a
                // second ResponseStatus with the same id shows nothing.
                if (Orders.request_ids.ContainsKey(request_id))
                {
                    if (Orders.request_ids.TryRemove(request_id, out YandexOrder order))
                    {
                        PluginContext.Operations.AddNotificationMessage("Заказ " + Orders.GetExternalOrderId(order.ExternalOrderId) + " отправлен", "YandexEda");
                    }
                }

            }



            if (message.type.Equals("ReboundErrorRequest"))
            {
                ReboundErrorRequest errorRequest = JsonConvert.DeserializeObject<ReboundErrorRequest>(((JToken)message.data).ToString(), settings);

                // "Cancelled" cancels the partner order with the server's message; any other
                // status marks it pending. In both cases partner_order_id must be a decimal
                // unsigned 64-bit number, or UInt64.Parse throws.
                if (errorRequest.status.Equals("Cancelled"))
                {
                    if (errorRequest.currency.Equals("RUB"))
                    {
                        // The code is appended without a separator: message "Refund 100" with
                        // currency "RUB" becomes "Refund 100RUB".
                        errorRequest.message += errorRequest.currency;
                    }
                    Orders.CancelOrder(UInt64.Parse(errorRequest.partner_order_id), errorRequest.message);
                }
                else
                {
                    Orders.PendingOrder(UInt64.Parse(errorRequest.partner_order_id));


                }

            }


            if (message.type.Equals("CashBoxStatusCheck"))
            {
                CashBoxStatusCheck cashBoxStatusCheck = JsonConvert.DeserializeObject<CashBoxStatusCheck>(((JToken)message.data).ToString(), settings);

                // The flag is stored in application settings and saved at once, so it survives a
                // restart. Any value other than true stores false.
                if (cashBoxStatusCheck.YandexVerification == true)
                {
                    Properties.Settings.Default.yandex_verification = true;
                    Properties.Settings.Default.Save();
                    PluginContext.Log.Info("YandexVerification = true");

                }
                else
                {
                    Properties.Settings.Default.yandex_verification = false;
                    Properties.Settings.Default.Save();
                    PluginContext.Log.Info("YandexVerification = false");

                }



            }







        }

        /// <summary>
        /// Applies an EditReservation to an existing reserve in up to two submitted edit sessions.
        /// The first either turns a reserve into a banquet with a new order or edits the lines of a
        /// banquet's existing order. The final session sets guests, time, comment, tables and
        /// consent. Throws when a banquet would be turned back into a plain reserve.
        /// </summary>
        private void UpdateReservation(IReserve reserve, EditReservation data)
        {
            // For banquets CheckStatus runs before any change is made.
            if (reserve.IsBanquet) CheckStatus(reserve);

            if (reserve.IsBanquet && data.Type == ReservationType.Reserve)
                throw new Exception("Не допускается преобразование, Банкета в Резерв");

            // A plain reserve becomes a banquet when the type asks for it, or when any order lines
            // are sent; sending lines alone is enough.
            if (!reserve.IsBanquet && (data.Type == ReservationType.Banquet || data.Orders.Any()))
            {
                PluginContext.Log.Info("Пытаемся преобразовать резерв в банкет");
                var session = PluginContext.Operations.CreateEditSession();
                var tables = PluginContext.Operations.GetTables(false).Where(t => data.TablesIds.Contains(t.Id)).ToList();
                // With no table ids in the data, the new order goes on the reserve's current
                // tables.
                if (!data.TablesIds.Any()) 
                    tables = reserve.Tables.ToList();
                var order = session.CreateOrder(tables, null, false);
                // The single guest is named after the reserve's client, and every new line is
                // added to that guest.
                var guest = session.AddOrderGuest(reserve.Client.Name, order);
                foreach (var item in data.Orders.SelectMany(o => o.Items))
                {
                    // Lines marked Delete are skipped, since the new order has nothing to delete
                    // yet.
                    if (!item.Delete)
                    {
                        // Products are matched by Number among active menu products, and the first
                        // match wins. A number with no active product yields null.
                        var product = PluginContext.Operations.GetHierarchicalMenu().Products.FirstOrDefault(p => item.Number == p.Number && p.IsActive);
                        var productItem = session.AddOrderProductItem(item.Quantity, product, order, guest);
                        foreach (var mod in item.Modificators)
                        {
                            var modProd = PluginContext.Operations.GetProductById(new Guid(mod.Id));
                            session.AddOrderModifierItem(mod.Quantity, modProd, null, order, productItem);
                        }
                    }
                }
                if (!string.IsNullOrEmpty(data.Comment))
                    session.ChangeReserveComment(data.Comment, reserve);
                // The binding is queued in the same session that creates the order, so both are
                // submitted together.
                session.BindReserveToOrder(reserve, order);
                if (data.WaiterId != null)
                    session.ChangeOrderWaiter(order, PluginContext.Operations.GetUserById(data.WaiterId.Value));
                // The order's estimated guests come from the reserve's current count; a new count
                // from data is applied in the final session.
                session.ChangeEstimatedOrderGuestsCount(reserve.GuestsCount, order);
                // Get(order) reads the created order back from the submit result for the log
                // entry.
                var newOrder = PluginContext.Operations.SubmitChanges(session, GetCredentials()).Get(order);
                PluginContext.Log.Info("newOrder " + Newtonsoft.Json.JsonConvert.SerializeObject(newOrder, new Newtonsoft.Json.JsonSerializerSettings()
                {
                    ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore
                }));
            }
            else if (data.Orders.Any())
            {
                // Reached only for a banquet that has order lines in the data; the order is read
                // fresh by its id.
                var order = PluginContext.Operations.GetOrderById(reserve.Order.Id);
                var session = PluginContext.Operations.CreateEditSession();
                if (data.WaiterId != null)
                    session.ChangeOrderWaiter(order, PluginContext.Operations.GetUserById(data.WaiterId.Value));
                foreach (var item in data.Orders.SelectMany(o => o.Items))
                {
                    if (!item.Delete)
                    {
                        // Existing lines are matched by product Number, and only the first match
                        // is changed.
                        var product = order.Items.OfType<IOrderProductItem>().FirstOrDefault(x => x.Product.Number == item.Number);
                        if (product != null)
                        {
                            // A quantity of 0 or less leaves the amount unchanged.
                            if (item.Quantity > 0)
                                session.ChangeOrderCookingItemAmount(item.Quantity, product, order);
                            foreach (var mod in item.Modificators)
                            {
                                if (item.Quantity > 0)
                                {
                                    // Modifiers are looked up among the line's assigned modifiers
                                    // by the Guid in mod.Id.
                                    var orderModifier = product.AssignedModifiers.FirstOrDefault(x => x.Product.Id == new Guid(mod.Id));
                                    session.ChangeOrderModifierItemAmount(item.Quantity, order, product, orderModifier);
                                }
                            }
                        }
                        else
                        {
                            var client = reserve.Client;
                            var newProduct = PluginContext.Operations.GetHierarchicalMenu().Products.FirstOrDefault(p => item.Number == p.Number && p.IsActive);
                            // A line with no existing match is added to the guest whose name
                            // equals the client's; if there is no such guest, the guest argument
                            // is null.
                            var productItem = session.AddOrderProductItem(item.Quantity, newProduct, order, order.Guests.FirstOrDefault(x => x.Name == client.Name));
                            foreach (var mod in item.Modificators)
                            {
                                var modProd = PluginContext.Operations.GetProductById(new Guid(mod.Id));
                                session.AddOrderModifierItem(mod.Quantity, modProd, null, order, productItem);
                            }
                        }
                    }
                    else
                    {
                        var product = order.Items.OfType<IOrderProductItem>().FirstOrDefault(x => x.Product.Number == item.Number);
                        // A line that is not in the order is already deleted.
                        if (product != null)
                            session.DeleteOrderItem(order, product);
                    }
                }
                // Submitted only if something was queued. For example, data holding only Delete
                // lines for items not in the order causes no submit.
                if (session.HasChanges)
                    PluginContext.Operations.SubmitChanges(session, GetCredentials());
            }

            var editSession = PluginContext.Operations.CreateEditSession();
            // Read again so that reserve.Order and the other fields reflect what the sessions
            // above submitted.
            reserve = PluginContext.Operations.GetReserveById(reserve.Id);
            if (data.GuestCount != null)
            {
                editSession.ChangeReserveGuestsCount(data.GuestCount.Value, reserve);
                // Whenever the reserve has an order, the order's guest count is kept in line with
                // the reserve's.
                if (reserve.Order != null)
                {
                    var order = PluginContext.Operations.GetOrderById(reserve.Order.Id);
                    editSession.ChangeEstimatedOrderGuestsCount(data.GuestCount.Value, order);
                }
            }

            var time = reserve.EstimatedStartTime;
            var startChanged = false;
            var durationChanged = false;
            var dur = reserve.Duration;
            var durInMinuts = (int)reserve.Duration.TotalMinutes;
            // Date and time are merged: for a start of 18:00 on day D, data.Time 19:30 with no
            // date gives 19:30 on D and sets startChanged; a time of 18:00 leaves it false.
            if (data.Date != null || data.Time != null)
            {
                var d = data.Date ?? reserve.EstimatedStartTime.Date;
                var t = data.Time ?? reserve.EstimatedStartTime.TimeOfDay;
                time = d.Add(t);
                startChanged = reserve.EstimatedStartTime != time;
            }
            // Example: a 120-minute reserve with data.Duration 90 sets dur to 90 minutes, sets
            // durationChanged, and puts endTime 90 minutes after the start.
            if (data.Duration != null)
            {
                dur = TimeSpan.FromMinutes(data.Duration.Value);
                durationChanged = durInMinuts != data.Duration.Value;
                // durInMinuts is compared with the old value before being overwritten; the order
                // matters for durationChanged.
                durInMinuts = (int)dur.TotalMinutes;
            }
            // endTime is built from whole minutes, so any seconds in the stored duration are
            // dropped.
            var endTime = time.AddMinutes(durInMinuts);

            // Validate checks the new interval before anything is queued, and both start and
            // duration are written when either one changes.
            if (startChanged || durationChanged)
            {
                Validate(data.Orders.Any(), data.TablesIds, time, endTime);
                editSession.ChangeReserveEstimatedStartTime(time, reserve);
                editSession.ChangeReserveDuration(dur, reserve);
            }

            if (!string.IsNullOrEmpty(data.Comment))
            {
                editSession.ChangeReserveComment(data.Comment, reserve);
            }

            // An empty table list keeps the current tables.
            if (data.TablesIds.Any())
            {
                var tables = PluginContext.Operations.GetTables(false).Where(t => data.TablesIds.Contains(t.Id)).ToList();
                editSession.ChangeReserveTables(tables, reserve);
            }

            // One consent flag sets both the loyalty and the promotional notification flags of the
            // reserve's client.
            if (data.ConsentPd != null)
            {
                var c = reserve.Client;
                editSession.ChangeClientReceivesLoyaltySystemNotifications((bool)data.ConsentPd, c);
                editSession.ChangeClientReceivesPromotionalNotifications((bool)data.ConsentPd, c);
            }

            // All queued reserve changes go out in this one submit, which is made even when
            // nothing was queued.
            PluginContext.Operations.SubmitChanges(editSession, GetCredentials());
        }
    }
}
