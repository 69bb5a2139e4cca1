/*
 * Creates reserves and banquets in the front office through plugin edit sessions and answers an
 * external booking channel with response objects built from the saved data. GetReserves reads
 * every reserve and every order not bound to a reserve. It narrows both by tables, date range,
 * fiscal cheques, a reserve flag and status codes, logging each stage as JSON. CreateBanquet and
 * CreateReserve run in the same order: ValidateData, then Validate, then one edit session where
 * every change is staged on stubs, then a single SubmitChanges, then ConvertToResponse on the
 * committed objects. GetReservationStatus maps a reserve to a banquet or reservation status enum,
 * and CheckStatus and ConvertToResponse both rely on that mapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.PelraBex.CustomExtensions;

namespace Resto.Front.Api.PelraBex
{
    public partial class YandexSocket : IDisposable
	{
	    /// <summary>
	    /// Проверка возможности редактирования резервов
	    /// </summary>
		void CheckStatus(IReserve reserve)
        {
            // The result is a boxed Enum, so the two pattern matches below choose the branch: a
            // plain reserve yields ReservStatusCode and a banquet yields BanquetStatusCode, never
            // both.
            var reservationStatus = GetReservationStatus(reserve);
            if (reservationStatus is ReservStatusCode rc)
            {
                switch (rc)
                {
                    case ReservStatusCode.Completed:
                    case ReservStatusCode.Canceled:
                        // Late and Active reserves pass without an exception; only a Completed or
                        // Canceled reserve blocks editing.
                        throw new Exception($"Невозможно отредактировать резерв в статусе {rc.GetDescription()}");
                }
            }
            if (reservationStatus is BanquetStatusCode bc)
            {
                switch (bc)
                {
                    case BanquetStatusCode.Completed:
                    case BanquetStatusCode.Canceled:
                    // For banquets, Start (platform status Timeout) also blocks editing, on top of
                    // the two finished states.
                    case BanquetStatusCode.Start:
                        throw new Exception($"Невозможно отредактировать банкет в статусе {bc.GetDescription()}");
                }
            }
        }

	    /// <summary>
		/// Получить резервы, соответствующие условиям фильтрации
		/// </summary>
		(IEnumerable<IReserve> reserves, IEnumerable<IOrder> orders) GetReserves(Filter filter)
        {
            // Only orders whose ReserveId is null are kept, so the orders half of the result never
            // contains an order bound to a reserve.
            var orders = PluginContext.Operations.GetOrders().AsEnumerable() //список всех заказов
                .Where(x => x.ReserveId == null); //без привязки к резерву

            //Получить список резервов
            var reserves = PluginContext.Operations.GetReserves().AsEnumerable();
            
            // An empty TablesIds list means no table filter; otherwise a reserve or order is kept
            // when at least one of its tables is in the list.
            if (filter.TablesIds.Any())
            {
                PluginContext.Log.Info("фильтруем по TablesIds");
                // ToList materialises the filtered set, so the Count and serialisation below do
                // not run the query again.
                reserves = reserves.Where(r => r.Tables.Any(t => filter.TablesIds.Contains(t.Id)))
                    .ToList();
                PluginContext.Log.Info("reserves: " + reserves.Count()); 
                // ReferenceLoopHandling.Ignore makes Json.NET skip back-references between API
                // objects instead of throwing on a self-referencing loop.
                PluginContext.Log.Info(JsonConvert.SerializeObject(reserves, new JsonSerializerSettings() {
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                }));
                
                orders = orders.Where(o => o.Tables.Any(t => filter.TablesIds.Contains(t.Id)))
                    .ToList();
                PluginContext.Log.Info("orders: " + orders.Count());
                PluginContext.Log.Info(JsonConvert.SerializeObject(orders, new JsonSerializerSettings() {
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                }));
            }

            //Применить фильтрацию
            reserves = reserves
                .Where(x => !filter.DateFrom.HasValue || x.EstimatedStartTime >= filter.DateFrom.Value) //с даты
                .Where(x => !filter.DateTo.HasValue || x.EstimatedStartTime <= filter.DateTo.Value) //по дату
                .ToList();
            
            // Both date bounds above are inclusive and compare EstimatedStartTime; a null DateFrom
            // or DateTo leaves that side open.
            PluginContext.Log.Info("фильтруем по дате");
            PluginContext.Log.Info("reserves: " + reserves.Count()); 
            PluginContext.Log.Info(JsonConvert.SerializeObject(reserves, new JsonSerializerSettings() {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore
            }));
            
            PluginContext.Log.Info("фильтруем по дате");
            // Orders get the same inclusive bounds, but compared on OpenTime.
            orders = orders
                .Where(x => !filter.DateFrom.HasValue || x.OpenTime >= filter.DateFrom.Value) //с даты
                .Where(x => !filter.DateTo.HasValue || x.OpenTime <= filter.DateTo.Value) //по дату
                .ToList();
            PluginContext.Log.Info("orders: " + orders.Count()); 
            PluginContext.Log.Info(JsonConvert.SerializeObject(orders, new JsonSerializerSettings() {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore
            }));

            if (filter.Fiscale.HasValue) {
                PluginContext.Log.Info("фильтруем по Fiscale"); 
                var hasFiscal = filter.Fiscale.Value;
                // A reserve with no order always passes. A reserve with an order is kept only when
                // "has any fiscal cheque number" equals the requested flag, e.g. Fiscale=false
                // keeps reserves whose order has no cheque numbers.
                reserves = reserves.Where(x => x.Order == null || x.Order.FiscalChequeNumbers.Any() == hasFiscal).ToList();
                PluginContext.Log.Info("reserves: " + reserves.Count()); 
                PluginContext.Log.Info(JsonConvert.SerializeObject(reserves, new JsonSerializerSettings() {
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                }));
                
                // Unbound orders get the same test with no exemption, and this query stays lazy
                // until the final ToList.
                orders = orders.Where(x => x.FiscalChequeNumbers.Any() == hasFiscal);
            }

            // Reserve=false empties the reserves and leaves only unbound orders; Reserve=true or
            // null leaves the reserves untouched.
            if (filter.Reserve.HasValue) {
                if (!filter.Reserve.Value) {
                    reserves = Enumerable.Empty<IReserve>();
                    PluginContext.Log.Info("reserves: " + reserves.Count()); 
                }
            }

            //Применить фильтрацию для статусов резервов, если таковая имеется
            if (filter.StatusCode.Any())
            {
                PluginContext.Log.Info("фильтруем по StatusCode");
                // Each requested code filters the same input set and the matches are appended, so
                // several codes act as a logical OR.
                var result = new List<IReserve>();
                foreach (var statusCode in filter.StatusCode)
                {
                    var selected = reserves;
                    
                    switch (statusCode)
                    {
                        case ReservationFilterStatusCode.Active: // В работе
                            // Active here means the start is still ahead. A reserve that starts
                            // exactly at DateTime.Now and has no GuestsComingTime matches both
                            // this case and Late.
                            selected = selected.Where(reserve => reserve.Status == ReserveStatus.Active && reserve.EstimatedStartTime >= DateTime.Now);
                            break;
                        case ReservationFilterStatusCode.Late: //Опаздывают
                            // Late means Active, start time reached and no GuestsComingTime
                            // recorded.
                            selected = selected.Where(reserve => 
                                (reserve.Status == ReserveStatus.Active && !reserve.GuestsComingTime.HasValue && reserve.EstimatedStartTime <= DateTime.Now));
                            break;
                        case ReservationFilterStatusCode.Start: //Уже пришли
                            // A Timeout reserve is reported as the guests having arrived.
                            selected = selected.Where(reserve => reserve.Status == ReserveStatus.Timeout);
                            break;
                        case ReservationFilterStatusCode.Canceled: //Не пришли
                            // Finished reserves are split by CancelReason: a reason marks a
                            // no-show, no reason marks a closed reserve.
                            selected = selected.Where(reserve => reserve.Status == ReserveStatus.Finished && reserve.CancelReason != null);
                            break;
                        case ReservationFilterStatusCode.Completed: //Закрыты
                            selected = selected.Where(reserve => reserve.Status == ReserveStatus.Finished && reserve.CancelReason == null);
                            break;
                    }
                    // A code that no case handles leaves selected as the whole unfiltered input,
                    // so every reserve is appended.
                    result.AddRange(selected);
                }
                // Distinct drops repeats caused by overlapping or duplicated codes; e.g. codes
                // [Active, Late] for the boundary case above, or [Active, Active], yield that
                // reserve once.
                reserves = result
                    .Distinct().ToList();
                
                PluginContext.Log.Info(JsonConvert.SerializeObject(reserves, new JsonSerializerSettings() {
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                }));
                PluginContext.Log.Info("reserves: " + reserves.Count());
            }

            // Both sequences are materialised here, including the orders query left lazy by the
            // fiscal filter.
            return (reserves.ToList(), orders.ToList());
        }

	    /// <summary>
		/// Создать банкет
		/// </summary>
		/// <param name="data">Параметры банкета</param>
		object CreateBanquet(Reservation data)
        {
            try
            {
			    PluginContext.Log.Info("CreateBanquet " + JsonConvert.SerializeObject(data, new JsonSerializerSettings() {
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                })); 
                // Once ValidateData passes, Date, Time, Duration and GuestCount are non-null, and
                // the .Value reads below depend on that.
                ValidateData(data);
			    
			    // The time of day in Date is dropped and Time is added, e.g. a Date carrying 15:00
			    // with Time 19:30 and Duration 120 gives start 19:30 and end 21:30 that day.
			    var fullTime = data.Date.Value.Date.Add(data.Time.Value);
			    var startTime = fullTime;
			    var endTime = fullTime.AddMinutes(data.Duration.Value);
			    
			    var hasOrders = data.Orders.Any() || data.Orders.Count() != 0;

			    // Validate gets the computed interval and the table ids before any session is
			    // opened, so a throw here stages nothing.
			    Validate(hasOrders, data.TablesIds, startTime, endTime);
			    
                //Открываем сессию
                var session = PluginContext.Operations.CreateEditSession();

                //Создаем клиента
                CreateClient(data, session, out var client);
                
                // Requested ids that match no table are simply absent from this list.
                var tables = PluginContext.Operations.GetTables().Where(t => data.TablesIds.Contains(t.Id)).ToList(); // Получаем столы
                
                // The order is staged first because the guest, items, guest count, waiter and the
                // final binding all refer to orderStub.
                var orderStub = session.CreateOrder(tables); // Создаем заказ
                var orderGuest = session.AddOrderGuest(data.Client.Name, orderStub);
                foreach (var item in data.Orders.SelectMany(o => o.Items))
                {
                    // The menu is read again for each item; the product is the first active one
                    // whose Number equals the item's Number.
                    var product = PluginContext.Operations.GetHierarchicalMenu().Products
                        .FirstOrDefault(p => item.Number == p.Number && p.IsActive);
                    var productStub = session.AddOrderProductItem(item.Quantity.Value, product, orderStub, orderGuest);
                    foreach (var modificator in item.Modificators)
                    {
                        // Modifier ids arrive as strings and are parsed into Guid; a malformed id
                        // throws, and the catch below turns that into a failure response.
                        var modifier = PluginContext.Operations.GetProductById(new Guid(modificator.Id));
                        session.AddOrderModifierItem(modificator.Quantity, modifier, null, orderStub, productStub);
                    }
                }
                session.ChangeEstimatedOrderGuestsCount(data.GuestCount.Value, orderStub);
                // The banquet is staged on the same tables and start time as the order. Duration
                // and guest count are applied to its stub afterwards.
                var reserveStub = session.CreateBanquet(startTime, "Eda", client, tables);
                session.ChangeReserveDuration(TimeSpan.FromMinutes(data.Duration.Value), reserveStub);
                session.ChangeReserveGuestsCount(data.GuestCount.Value, reserveStub);
                if (data.WaiterId.HasValue)
                {
                    session.ChangeOrderWaiter(orderStub, PluginContext.Operations.GetUserById(data.WaiterId.Value));
                }
            
                if (!string.IsNullOrEmpty(data.Comment))
                {
                    session.ChangeReserveComment(data.Comment, reserveStub);
                }
                
                // Binding links the two stubs; neither exists in the system until SubmitChanges
                // commits the whole session.
                session.BindReserveToOrder(reserveStub, orderStub);
            
                //Фиксируем изменения
                var entities = PluginContext.Operations.SubmitChanges(session, GetCredentials());
                // entities.Get resolves a stub to its committed object, which carries the final Id
                // and values used in the response.
                var newOrder = entities.Get(orderStub);
                PluginContext.Log.Info("newOrder " + JsonConvert.SerializeObject(newOrder, new JsonSerializerSettings() {
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                }));
                var newReserve = entities.Get(reserveStub);
                PluginContext.Log.Info("newReserve " + JsonConvert.SerializeObject(newReserve, new JsonSerializerSettings() {
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                }));
                // The client staged by CreateClient is resolved the same way.
                var newClient = entities.Get(client);

                return ConvertToResponse(data, newReserve, newClient);
            }
            catch (Exception e)
            {
                // Any exception from validation, lookups or submission is returned as a failure
                // Response with code 400 and the exception text, instead of propagating to the
                // caller.
                return new Response
				{
				    headers = new Headers
				    {
				        method = "reservationCreated",
				        status = "failure",
				        Error = new Error
				        {
				            Code = 400,
                            Message = e.Message,
                        }
				    }
				};
            }
		}
        /// <summary>
        /// Проверка данных
        /// </summary>
        void ValidateData(Reservation data)
        {
            // Every problem found is appended as its own line, so one response reports all missing
            // fields at once.
            var builder = new StringBuilder();
            
            if (!data.TablesIds.Any())
                builder.AppendLine("Не заполнены стол(ы) table_id_list.");

            if (data.Type == null)
                builder.AppendLine("Не заполнен тип бронирования type.");

            if (data.Date == null)
                builder.AppendLine("Не заполнена дата бронирования date.");

            if (data.Time == null)
                builder.AppendLine("Не заполнено время бронирования time.");
                
            if (data.ServerTime == null)
                builder.AppendLine("Не заполнено серверное время источника во внешней системе в момент создания брони server_time.");

            if (data.GuestCount == null)
                builder.AppendLine("Не заполнено количество гостей guest_count.");

            if (data.Duration == null)
                builder.AppendLine("Не заполнена длительность бронирования в минутах duration.");

            // A missing or empty comment is rejected as well, so a request without a comment never
            // reaches an edit session.
            if (string.IsNullOrEmpty(data.Comment))
                builder.AppendLine("Не заполнен комментарий comment.");

            // Each item needs a Number and a Quantity; CreateBanquet reads Quantity.Value and
            // matches on Number only after this check.
            if (data.Orders.Any(order =>
                order.Items.Any(item => string.IsNullOrEmpty(item.Number) || item.Quantity == null)))
                builder.AppendLine("Не корректно заполнены items.");

            // A single exception carries every collected message, e.g. a missing date and a
            // missing duration give a two-line message.
            if (builder.Length > 0) throw new Exception(builder.ToString());
        }
        
        /// <summary>
        /// Создать резерв
        /// </summary>
        /// <param name="data">Параметры банкета</param>
        private object CreateReserve(Reservation data)
        {
            try
            {
                PluginContext.Log.Info("CreateReserve " + JsonConvert.SerializeObject(data, new JsonSerializerSettings() {
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                })); 
                ValidateData(data);
                
                var fullTime = data.Date.Value.Date.Add(data.Time.Value); //фактическое время

                var tables = PluginContext.Operations.GetTables().Where(t => data.TablesIds.Contains(t.Id)).ToList(); // Получаем столы
                // An empty table match is rejected here, with the requested ids joined by commas
                // in the message.
                if (!tables.Any())
                    throw new Exception($"Не найдены столы {string.Join(", ", data.TablesIds)}");
                
                var startTime = fullTime;
                var endTime = startTime.AddMinutes(data.Duration.Value);
                
                // The order-presence flag passed to Validate comes from the request, even though
                // this method stages no order items.
                Validate(data.Orders.Any() || data.Orders.Count() != 0, data.TablesIds, startTime, endTime);
                
                var session = PluginContext.Operations.CreateEditSession(); //Открываем сессию
                CreateClient(data, session, out var client); //Создаем клиента
                
                // A plain reserve takes no pre-order items from the request.
                var reserveStub = session.CreateReserve(startTime, "Eda", client, tables); //Создаем резерв
                session.ChangeReserveDuration(TimeSpan.FromMinutes(data.Duration.Value), reserveStub);
                session.ChangeReserveGuestsCount(data.GuestCount.Value, reserveStub);
                if (!string.IsNullOrEmpty(data.Comment))
                {
                    session.ChangeReserveComment(data.Comment, reserveStub);
                }

                //Фиксируем изменения
                var entities = PluginContext.Operations.SubmitChanges(session, GetCredentials());
                // The committed reserve and client are resolved from the submitted stubs before
                // the response is built.
                var newReserve = entities.Get(reserveStub);
                PluginContext.Log.Info("newReserve " + JsonConvert.SerializeObject(newReserve, new JsonSerializerSettings() {
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                }));
                var newClient = entities.Get(client);
               
                return ConvertToResponse(data, newReserve, newClient);
            }
            catch (Exception e)
            {
                // On failure the result is an anonymous object with the same headers plus an extra
                // code field of 400.
                return new
				{
				    headers = new Headers
				    {
				        method = "reservationCreated",
				        status = "failure",
				        Error = new Error()
				        {
				            Code = 400,
                            Message = e.Message,
                        },
				        code = 400
				    }
				};
            }
		}
		
		/// <summary>
        /// Создать ответ
        /// </summary>
		private object ConvertToResponse(Reservation data, IReserve newReserve, IClient newClient)
		{
		    // The status is computed from the committed reserve, so a start time already past can
		    // report Late straight away.
		    var reservationStatus = GetReservationStatus(newReserve);
            // created_at echoes the request's ServerTime and table_id_list echoes the requested
            // ids. Guest count, duration and comment are read back from the saved reserve, and
            // duration_minutes is TotalMinutes, a double.
            var result = new
            {
                method = "create_reservation",
                timestamp = GenerateTimestamp(),
                status = "success",
                data = new
                {
                    reservation_id = newReserve.Id,
                    created_at = data.ServerTime, //Создаем резерв датой из json
                    type = data.Type,
                    table_id_list = data.TablesIds, // Столы резерва
                    guests_count = newReserve.GuestsCount, // Кол-во гостей
                    duration_minutes = newReserve.Duration.TotalMinutes, // Длинна резервирования
                    comment = newReserve.Comment,
                    client = new
                    {
                        phones = newClient.Phones,
                        name = newClient.Name,
                        birth_date = newClient.BirthDate,
                        gender = newClient.Gender,
                        is_promobot_notification_enabled = newClient.ReceivesPromotionalNotifications
                    },
                    items = Array.Empty<object>(), //// резерв не содержит позиций заказа
                    status_code = reservationStatus,
                    status_description = reservationStatus.GetDescription(),
                }
            };
            
            
            // The full response is logged before it is returned.
            PluginContext.Log.Info(JsonConvert.SerializeObject(result, new JsonSerializerSettings() {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore
            }));
            return result;
        }
        
        /// <summary>
        /// Получить статус резервирования
        /// </summary>
        private Enum GetReservationStatus(IReserve reserve)
        {
            // IsBanquet decides which enum type is returned; callers receive it as Enum and must
            // pattern-match or call GetDescription on it.
            return reserve.IsBanquet
                ? GetBanquetStatus(reserve)
                : GetReservStatus(reserve);
        }
        
        /// <summary>
        /// Получить статус банкета
        /// </summary>
        private BanquetStatusCode GetBanquetStatus(IReserve reserve)
        {
            // The Late check comes first because a late banquet is also Active; after the next
            // check it would never be reached.
            if (reserve.Status == ReserveStatus.Active) { //Опаздывают
                if (!reserve.GuestsComingTime.HasValue && reserve.EstimatedStartTime <= DateTime.Now){
                    return BanquetStatusCode.Late;
                }
            } 
            
            if (reserve.Status == ReserveStatus.Active)
            {
                return BanquetStatusCode.Active;
            }

            // Timeout maps to Start, meaning the guests have arrived.
            if (reserve.Status == ReserveStatus.Timeout)
            {
                return  BanquetStatusCode.Start;
            }
            
            if (reserve.Status == ReserveStatus.Finished)
            {
                if (reserve.CancelReason == null)
                {
                    return BanquetStatusCode.Completed;
                }
            }
            
            // Any remaining case, including Finished with a CancelReason, ends as Canceled.
            return BanquetStatusCode.Canceled;
        }
        
        /// <summary>
        /// Получить статус резервирования
        /// </summary>
        private ReservStatusCode GetReservStatus(IReserve reserve)
        {
            // Same first check as for banquets: Active, start reached, no arrival recorded gives
            // Late.
            if (reserve.Status == ReserveStatus.Active) { //Опаздывают
                if (!reserve.GuestsComingTime.HasValue && reserve.EstimatedStartTime <= DateTime.Now){
                    return ReservStatusCode.Late;
                }
            } 
            if (reserve.Status == ReserveStatus.Active) {
                return ReservStatusCode.Active;
            }
            if (reserve.Status == ReserveStatus.Finished) {
                if (reserve.CancelReason == null)
                {
                    return ReservStatusCode.Completed;
                }
            }
            // Finished with a CancelReason, and any status not tested above, ends as Canceled;
            // this mapping produces no Start value.
            return ReservStatusCode.Canceled;
        }
    }
}
