/*
 * Builds payloads from the front-end API's reserves, orders, tables and payments and hands each
 * one to SendCommandAsync under a fixed command name. SendReservationParameters and SendAllOrders
 * read switches in the static PelraBex settings to choose between detailed data and a plain hall
 * layout. LockOrders and UnlockOrders send order ids together with the ids of their combo
 * modifiers. ConvertToYandexOrder flattens one IOrder into the Order payload, reading the offset,
 * tag and payment settings from PelraBex. That payload is sent by SendAllOrders, and SendOrder can
 * also send an Order that was already built.
 */
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.PelraBex.CustomExtensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Remoting;
using System.Threading.Tasks;

namespace Resto.Front.Api.PelraBex
{
    public partial class YandexSocket : IDisposable
    {
        /// <summary>
        /// When reservation settings are on, sends one entry per table occupancy, grouped by
        /// section name; otherwise sends the hall layout with the caller's table count and the
        /// current staff id. Each reserve yields one row per table it holds, and each opened order
        /// yields one row per table with a null reserve. A table that has both a reserve and an
        /// open order can therefore appear twice in its section.
        /// </summary>
        public Task SendReservationParameters(Reserves reservesApi, Orders ordersApi, int TablesCount)
        {
            // Reservation settings are read from static state on every call, so changing the
            // switch takes effect on the next send.
            var reservation = PelraBex.reservationSettings;

            // The reservation branch returns early; the code after this block only runs when
            // reservations are off.
            if (reservation.IsOn)
            {
                // In the projection below, reserve_type is set when there is a reserve or the
                // order carries a ReserveId. Banquet versus reserve comes from the reserve's
                // IsBanquet, falling back to the order's IsBanquetOrder. For example, an open
                // order with a ReserveId and no reserve row uses IsBanquetOrder. prepayments is
                // null when there is no order or the order was not prepaid. unpaid treats a
                // missing order as zero: FullSum 1500 and ResultSum 1200 give 300. guests lists
                // order guest names unless the reserve has a client, in which case it holds a
                // single client object.
                ReservationOrder reservationOrder = new ReservationOrder();

                reservationOrder.reservations = reservesApi.GetAllReserves()
                                            .SelectMany(r => r.Tables.Select(t => new { Table = t, Order = r.Order, Reserve = r }))
                                            .Concat(ordersApi.OpenedOrders.SelectMany(o => o.Tables.Select(t => new { Table = t, Order = o, Reserve = (IReserve)null })))
                                            .GroupBy(x => x.Table.RestaurantSection.Name)
                                            .Select(section => new
                                            {
                                                section_name = section.Key,
                                                tables = section.Select(x => new
                                                {
                                                    table_id = x.Table?.Id,
                                                    shortName = x.Table?.Number,
                                                    reserve_id = x.Reserve?.Id,
                                                    reserve_type = x.Reserve != null || x.Order?.ReserveId != null ? (ReservationType?)((x.Reserve?.IsBanquet ?? x.Order.IsBanquetOrder) ? ReservationType.Banquet : ReservationType.Reserve) : null,
                                                    datetime_from = x.Reserve?.EstimatedStartTime.FormatIsoDateTimeWithOffset(PelraBex.offset),
                                                    date = x.Reserve?.EstimatedStartTime.ToString("yyyy-MM-dd"),
                                                    time_from = x.Reserve?.EstimatedStartTime.FormatIsoTimeWithOffset(PelraBex.offset),
                                                    opentime = x.Order?.OpenTime,
                                                    opentime_fromatted = x.Order?.OpenTime.FormatIsoTimeWithOffset(PelraBex.offset),
                                                    opendate = x.Order?.OpenTime.ToString("yyyy-MM-dd"),
                                                    closetime = x.Order?.CloseTime,
                                                    hasorder = x.Order?.Id,
                                                    chequeAvailable = x.Order?.FiscalChequeNumbers?.Any() ?? false,
                                                    waiter_id = x.Order?.Waiter?.Id,
                                                    waiter_name = x.Order?.Waiter?.Name,
                                                    prepayments = x.Order?.WasPrepaid == false ? null : x.Order?.Payments.Where(p => p.IsPrepay)
                                                                                                               .Select(p => new
                                                                                                               {
                                                                                                                   sum = p.Sum,
                                                                                                                   paymentType = p.OrganizationDetailsInfo?.Code
                                                                                                               })
                                                                                                               .ToArray(),
                                                    waiterId = x.Order?.Waiter?.Id,
                                                    waiterName = x.Order?.Waiter?.Name,
                                                    fullSum = x.Order?.FullSum ?? 0m,
                                                    resultSum = x.Order?.ResultSum ?? 0m,
                                                    unpaid = (x.Order?.FullSum ?? 0m) - (x.Order?.ResultSum ?? 0m),
                                                    guests_count = x.Reserve?.GuestsCount ?? x.Order?.Guests.Count,
                                                    status = x.Reserve?.Status.ToString(),
                                                    guests = x.Reserve?.Client == null
                                                        ? (x.Order?.Guests.Select(guest => new { name = guest.Name }).ToArray() ?? Array.Empty<object>())
                                                        : new object[]
                                                        {
                                                            new
                                                            {
                                                                client_name = x.Reserve.Client?.Name,
                                                                phones = x.Reserve.Client?.Phones,
                                                                birth_date = x.Reserve.Client?.BirthDate?.ToString("yyyy-MM-dd"),
                                                                gender = x.Reserve.Client?.Gender,
                                                                comment = x.Reserve.Client?.Comment
                                                            }
                                                        },
                                                }).ToArray()
                                            }).ToArray();

                // Sent under the request command name; the layout branch below uses a different
                // command name.
                return SendCommandAsync("guests.get.reservations.request", reservationOrder);
            }

            // This layout payload copies every restaurant section with its tables' ids, numbers,
            // seat limits, size and position.
            YandexOrderList orderList = new YandexOrderList();

            orderList.TablesCount = TablesCount;
            orderList.Hall = ordersApi.OrganisationRestaurantSections.Select(a => new RestaurantSection()
            {
                Name = a.Name,
                Tables = a.Tables.Select(t => new Data.View.RestaurantSectionTable()
                {
                    Id = t.Id,
                    Number = t.Number,
                    RoomId = t.RoomId,
                    MinSeats = t.MinSeats,
                    MaxSeats = t.MaxSeats,
                    Width = t.Width,
                    Height = t.Height,
                    X = t.X,
                    Y = t.Y
                }).ToArray()
            }).ToArray();
            // currentserver carries the id of the session's current staff member.
            orderList.currentserver = this.session.CurrentStaff.Id;
            return SendCommandAsync("guests.get.reservations", orderList);
        }

        /// <summary>
        /// Wraps a single id so locking follows the same path as LockOrders.
        /// </summary>
        public Task LockOrder(Orders ordersApi, Guid orderId)
        {
            return LockOrders(ordersApi, new[] { orderId });
        }

        /// <summary>
        /// Wraps a single id so unlocking follows the same path as UnlockOrders.
        /// </summary>
        public Task UnlockOrder(Orders ordersApi, Guid orderId)
        {
            return UnlockOrders(ordersApi, new[] { orderId });
        }

        /// <summary>
        /// Marks the orders as being edited. Each id is looked up through GetOrderById, and the
        /// combo modifier ids of every order are flattened into one array. Lock and unlock use the
        /// same command name; only isEditing tells them apart.
        /// </summary>
        public Task LockOrders(Orders ordersApi, IEnumerable<Guid> orderIds)
        {
            EditOrder data = new EditOrder();
            // Materialised once, so the same ids are both sent and used for the lookups below.
            data.orderIds = orderIds.ToArray();
            data.comboItemIds = data.orderIds
                .Select(orderId => ordersApi.GetOrderById(orderId))
                .SelectMany(YandexSocket.GetComboModifierItemIds)
                .ToArray();
            // true means locked; UnlockOrders sends the same shape with false.
            data.isEditing = true;
            return SendCommandAsync("edit.guests.get.orders", data);
        }

        /// <summary>
        /// Mirror of LockOrders. It sends the same order and combo ids with isEditing false, so the
        /// receiver releases them.
        /// </summary>
        public Task UnlockOrders(Orders ordersApi, IEnumerable<Guid> orderIds)
        {
            EditOrder data = new EditOrder();
            data.orderIds = orderIds.ToArray();
            data.comboItemIds = data.orderIds
                .Select(orderId => ordersApi.GetOrderById(orderId))
                .SelectMany(YandexSocket.GetComboModifierItemIds)
                .ToArray();
            // false releases the edit lock set by LockOrders.
            data.isEditing = false;
            return SendCommandAsync("edit.guests.get.orders", data);
        }

        /// <summary>
        /// Yields the id of the combo modifier attached to each item's product item. Items with no
        /// product item or no combo modifier drop out through the null filter, and Cast then
        /// unwraps the remaining Guid? values. The sequence is lazy and is only evaluated when the
        /// caller enumerates it.
        /// </summary>
        public static IEnumerable<Guid> GetComboModifierItemIds(IOrder order)
        {
            return order.Items
                .Select(item => item.ProductItem?.ComboModifier()?.Id)
                .Where(id => id != null)
                .Cast<Guid>();
        }

        /// <summary>
        /// With the order loader on, sends every opened non-delivery order in New or Bill status,
        /// converted with no item filter. Otherwise it sends only the hall layout under the
        /// reservations command, without a table count or current staff id.
        /// </summary>
        public Task SendAllOrders(Orders ordersApi)
        {
            if (PelraBex.orderLoader.IsOn)
            {
                YandexOrderList data = new YandexOrderList(
                    ordersApi.OpenedOrders
                    .Where(o => !(o is IDeliveryOrder))
                    .Where(o => o.Status == OrderStatus.New || o.Status == OrderStatus.Bill)
                    .Select(a => ConvertToYandexOrder(a, ItemId: null))
                    .ToArray()
                );

                return SendCommandAsync("guests.get.all.orders", data);
            }
            else
            {
                YandexOrderList data = new YandexOrderList();
                data.Hall = ordersApi.OrganisationRestaurantSections.Select(a => new RestaurantSection()
                {
                    Name = a.Name,
                    Tables = a.Tables.Select(t => new Data.View.RestaurantSectionTable()
                    {
                        Id = t.Id,
                        Number = t.Number,
                        RoomId = t.RoomId,
                        MinSeats = t.MinSeats,
                        MaxSeats = t.MaxSeats,
                        Width = t.Width,
                        Height = t.Height,
                        X = t.X,
                        Y = t.Y
                    }).ToArray()
                }).ToArray();
                return SendCommandAsync("guests.get.reservations", data);
            }
        }

        /// <summary>
        /// Converts one order into the outgoing Order. When ItemId is set, orderList and orders
        /// keep only the item with that id; when it is null they keep all items. Several sections
        /// are wrapped in empty catch blocks. If one of them throws, that field keeps its default
        /// and the conversion carries on.
        /// </summary>
        public static Order ConvertToYandexOrder(IOrder order, Guid? ItemId)
        {
            Order o = new Order();

            // Cooking items are split by PrintTime into printed and not-printed lists.
            // Product_ProductId is the product id's 32 hex digits without hyphens followed by the
            // amount, so an amount of 2 appends "2".
            o.ProductsListPrinted = order.Items
                .Select(item => item.ProductItem)
                .OfType<IOrderCookingItem>()
                .Where(item => item.PrintTime != null)
                .Select(item => new ProductListPrinted
                {
                    UUID = item.ProductItem.Id,
                    Product_ProductId = $"{item.ProductItem.Id.ToString("D").Replace("-", "")}{item.Amount}",
                    Product_Amount = item.Amount,
                }).ToArray();
            o.ProductsListNotPrinted = order.Items
                .Select(item => item.ProductItem)
                .OfType<IOrderCookingItem>()
                .Where(item => item.PrintTime == null)
                .Select(item => new ProductListNotPrinted
                {
                    UUID = item.ProductItem.Id,
                    Product_ProductId = $"{item.ProductItem.Id.ToString("D").Replace("-", "")}{item.Amount}",
                    Product_Amount = item.Amount,
                }).ToArray();
            // The status is sent as the enum's name text.
            o.orderStatus = order.Status.ToString();
            o.orderId = order.Id;
            // Counts units only for items whose Sifr starts with six digits equal to one of the
            // six listed values. For example, a Sifr beginning "944000" adds its amount, and one
            // beginning "943500" adds nothing. A Sifr that is null, shorter than six characters or
            // not numeric in its first six characters leaves the running sum unchanged.
            o.items_count = order.Items.Aggregate(0m, (s, p) =>
            p.ProductItem.Sifr == null || p.ProductItem.Sifr.Length < 6 || !int.TryParse(new string(p.ProductItem.Sifr.Take(6).ToArray()), out var n) ? s : n switch
            {
                943000 or 944000 or 945000 or 946000 or 947000 or 948000 => s + p.ProductItem.Amount,
                _ => s
            });
            // A reserve id marks the order as coming from a reservation.
            o.source = (order?.ReserveId != null) ? "reservation" : "order";
            // Takes the first externally processed outer payment whose type passes the
            // payment-type check; this is null when none does.
            o.paymentType = order.Payments.Where(p => p.IsProcessedExternally && p.IsOuterPayment &&
            PelraBex.api.Payments.PaymentTypes.CanBeUsedForAYandexOrder(p.Type))
            .Select(p => new
            {
                paymentTypeId = p.Type.Id,
                paymentTypeKind = p.Type.Kind,
                paymentTypeName = p.Type.Name,
                paymentTypeCode = p.Type.Code,
                extPaymentTypeId = p.ExternalRevisionId,
                extOrderNumber = p.ExternalData,
                paymentSum = p.Sum
            }).FirstOrDefault();
            // With no PelraBex.PaymentType configured, paymentType becomes the boolean true
            // instead of a payment description or null.
            if (PelraBex.PaymentType == null)
                o.paymentType = true;
            // A null or non-numeric external number is sent as 0.
            o.orderExternalId = int.TryParse(order.ExternalNumber, out int result) ? result : 0;
            o.orderExternalCode = PelraBex.OrderSource;
            o.orderNumber = PelraBex.api.Orders.GetOrderNumber(order);
            o.shortNumber = order.OrderNum;
            // Holds the section name of the first table, not its number; this is null when the
            // order has no tables.
            o.TableNumber = order.Tables.FirstOrDefault()?.RestaurantSection?.Name;
            o.Error = order.Errors;
            o.GuestNum = order.GuestNum;
            o.date = order.OpenTime.ToString("yyyy-MM-dd");
            o.time = order.OpenTime.FormatIsoTimeWithOffset(PelraBex.offset);
            // Time between the order's creation date and its open time.
            o.guestTime = order.OpenTime - order.CreationDate;
            try
            {
                // Only the first table carries the guest count; for example, an order on two
                // tables with 4 guests gives 4 and 0. tableNumber is the section name and
                // tableName is the table number as text.
                o.tables = order.Tables.Select(t => new Tables()
                {
                    numberOfGuests = t.Id == order.Tables.FirstOrDefault()?.Id ? order.GuestNum : 0,
                    tableNumber = t.RestaurantSection?.Name,
                    tableName = t.Number.ToString()
                }).ToArray();
            }
            catch { }

            o.UniqueId = order.UniqueOrderId;
            // Reports each cooking item's id, status name and amount.
            o.cookingStatus = order.Items
                .OfType<IOrderCookingItem>()
                .Select(item => new OrderCookingItemStatus
                {
                    Id = item.Id,
                    Status = item.Status.ToString(),
                    Amount = item.Amount
                })
                .ToArray();
            try
            {
                // True when any cooking item's parent has an assigned modifier with an addition at
                // the Beyond position. If a parent is missing and this throws, the flag keeps its
                // default. The nested orders below only send additionStatuses when this is true.
                o.hasExtendedComboModifier = order.Items
                    .OfType<IOrderCookingItem>()
                    .Any(a => {
                        var parentModifiers = a.Parent.AssignedModifiers
                            .Where(m => m.Modifier.Additions != null && m.Modifier.Additions.Any(ad => ad.Position == AdditionPosition.Beyond))
                            .ToArray();

                        return parentModifiers.Any() == true;
                    });
            }
            catch { }

            // comboItem is false when the item is a cooking item whose parent's first assigned
            // modifier is a combo modifier, and null otherwise; it is never true.
            // spentOnServeItems and modifiers are only filled for product items. Spent items carry
            // zero discounts, and their VAT is the sum over their payments.
            o.orderList = order.Items
                .Where(item =>
                {
                    return ItemId != null ? item.Id == ItemId : true;
                })
                .Select(item => new PositionList
                {
                    Name = item.ProductItem.Name,
                    productId = item.ProductItem.Id,
                    productCode = item.ProductItem.Number,
                    productTag = item.ProductItem.Sifr,
                    Amount = item.Amount,
                    Quantity = item.ProductItem.Amount,
                    ItemDiscountSum = item.ProductItem.DiscountSum,
                    itemId = item.Id,
                    comboItem = item is IOrderCookingItem cookingItem && (cookingItem?.Parent as IOrderProductItem).AssignedModifiers.Any() == true && (cookingItem?.Parent as IOrderProductItem)?.AssignedModifiers.First().IsComboModifier == true ? false : (bool?)null,
                    description = item.ProductItem.Description,
                    itemStatus = item.Status?.ToString(),
                    orderType = item.ProductItem.OrderType,
                    itemSum = (item.ProductItem as IOrderProductItem)?.Sum,
                    itemResultSum = (item.ProductItem as IOrderProductItem)?.ResultSum,
                    spentOnServeItems = item is IOrderProductItem spentItem ? spentItem.SpentOnServeItems.Select(a => new Item()
                    {
                        discount = 0,
                        id = a.Key.Id,
                        inn = a.Key.Tin,
                        isDish = true,
                        isExcise = false,
                        isMarked = false,
                        isPack = false,
                        maximumDiscount = null,
                        measureUnit = a.Key.MeasureUnit,
                        name = a.Key.Name,
                        number = a.Key.Number,
                        price = a.Value.PricePerUnit,
                        totalDiscount = 0,
                        vat = a.Value.Payments?.Sum(p => p.VAT)
                    }).ToArray() : null,
                    modifiers = (item as IOrderProductItem)?.AssignedModifiers?
                        .Select(m => new ModifierItemId
                        {
                            UUID = m.Modifier.Id,
                            Amount = m.Amount
                        })?.ToArray()
                })
                .ToArray();
            // Tags are attached only when tag groups are configured. Standard positions get their
            // product's own tags, filtered by the configured groups. OrderNonRemovable positions
            // get every non-deleted configured group. Other position types get no tags.
            if (PelraBex.dishTags?.TagGroups?.Any() == true)
                foreach (var p in o.orderList)
                {
                    var groups = PelraBex.dishTags.TagGroups;

                    // If the product is not found in the nomenclature or has no tag groups, p.tags
                    // stays unset.
                    if (p.orderType == OrderPositionType.Standard)
                    {
                        var product = PelraBex.api.Organization.Nomenclature.Products.FirstOrDefault(x => x.Id == p.productId);
                        if (product?.TagGroups?.Any() == true)
                        {
                            // Keeps the product's tag groups in SortIndex order, dropping any that
                            // are not in the configured set or are deleted there.
                            var tagGroups = product.TagGroups.OrderBy(x => x.SortIndex)
                                .Where(x => groups.Any(y => y.Id == x.Id && y.Deleted == null)).ToArray();

                            var productTags = new List<TagsEntity>();

                            foreach (var tagGroup in tagGroups)
                            {
                                var modifiedGroup = groups.FirstOrDefault(x => x.Id == tagGroup.Id && x.Deleted == null);
                                if (modifiedGroup != null)
                                {
                                    // Maps each product tag in this group to the configured tag
                                    // with the same id. Tags missing from the configuration, or
                                    // marked HideInProductCard, are dropped.
                                    var modifiedTags = product.Tags.Where(x => x.TagGroupId == modifiedGroup.Id)
                                        .Select(x => modifiedGroup.Tags.FirstOrDefault(y => y.Id == x.TagId))
                                        .Where(x => x != null && x.HideInProductCard == false).ToList();

                                    // A group with no visible tags is left out entirely.
                                    if (modifiedTags.Any())
                                    {
                                        productTags.Add(new TagsEntity()
                                        {
                                            Id = modifiedGroup.Id,
                                            Tags = modifiedTags.ToArray()
                                        });
                                    }
                                }
                            }
                            // Set even when empty, so a product whose groups all filtered out
                            // sends an empty array rather than null.
                            p.tags = productTags.ToArray();
                        }
                    }

                    else if (p.orderType == OrderPositionType.OrderNonRemovable)
                        p.tags = groups.Where(x => x.Deleted == null).Select(x => new TagsEntity
                        {
                            Id = x.Id,
                            Tags = x.Tags.Where(y => y.Deleted == null).ToArray()
                        }).ToArray();
                }
            // Any exception while building the nested orders leaves o.orders unset, without
            // stopping the conversion.
            try
            {
                // Builds one entry per cooking item, after the ItemId filter, and then appends one
                // entry per qualifying external payment that carries only paymentType. guestName
                // is "0" with no person and an empty string for a person without a name. Each
                // entry's nested order is built from the first child that passes the ItemId
                // filter.
                o.orders = order.Items
                    .Where(item =>
                    {
                        return ItemId != null ? item.Id == ItemId : true;
                    })
                    .OfType<IOrderCookingItem>()
                .Select(cookingItem => new OrdersList
                {
                    hasGuest = cookingItem.Person != null,
                    guestName = cookingItem.Person == null ? "0" : (cookingItem.Person.Name ?? ""),
                    order = cookingItem.Items.Select(item => item as IOrderCookingItem).Where(item =>
                    {
                        // The same ItemId filter is applied again at the child level, so a
                        // single-item conversion narrows both levels.
                        return ItemId != null ? item.Id == ItemId : true;
                    }).Select(item => new Order
                    {
                        orderList = item.Items.Select(item => item as IOrderCookingItem).Select(item =>
                        {
                            // Pairs each addition's position with its Internalname, or with the
                            // first modification's name when Internalname is empty.
                            var modifierAdditionStatus = item.Parent.AssignedModifiers
                            .Where(m => m.Modifier.Additions != null && m.Modifier.Additions.Any())
                            .SelectMany(m => m.Modifier.Additions.Select(ad => new KeyValuePair<AdditionPosition, string>(ad.Position, string.IsNullOrEmpty(ad.Internalname) == true ? ad.Modifications.FirstOrDefault().Name : ad.Internalname)))
                            .ToArray();

                            // additionStatuses groups names by position, so two Beyond additions
                            // "A" and "B" give Beyond mapped to both names. Here both Amount and
                            // Quantity take the product item's amount.
                            return new PositionList
                            {
                                additionStatuses = o.hasExtendedComboModifier == true ? modifierAdditionStatus.GroupBy(x => x.Key).ToDictionary(x => x.Key, x => x.Select(y => y.Value).ToArray()) : null,
                                Name = item.ProductItem.Name,
                                productId = item.ProductItem.Id,
                                productCode = item.ProductItem.Number,
                                productTag = item.ProductItem.Sifr,
                                Amount = item.ProductItem.Amount,
                                Quantity = item.ProductItem.Amount,
                                ItemDiscountSum = item.ProductItem.DiscountSum,
                                comboItem = (bool?)null,
                                description = item.ProductItem.Description,
                                itemStatus = item.Status?.ToString(),
                                orderType = item.ProductItem.OrderType,
                                itemSum = (item.ProductItem as IOrderProductItem).Sum,
                                itemResultSum = (item.ProductItem as IOrderProductItem).ResultSum,
                                modifiers = item.AssignedModifiers?
                                    .Select(m => new ModifierItemId
                                    {
                                        UUID = m.Modifier.Id,
                                        Amount = m.Amount
                                    })?.ToArray(),
                                spentOnServeItems = item is IOrderProductItem spentItem ? spentItem.SpentOnServeItems.Select(a => new Item()
                                {
                                    discount = 0,
                                    id = a.Key.Id,
                                    inn = a.Key.Tin,
                                    isDish = true,
                                    isExcise = false,
                                    isMarked = false,
                                    isPack = false,
                                    maximumDiscount = null,
                                    measureUnit = a.Key.MeasureUnit,
                                    name = a.Key.Name,
                                    number = a.Key.Number,
                                    price = a.Value.PricePerUnit,
                                    totalDiscount = 0,
                                    vat = a.Value.Payments?.Sum(p => p.VAT)
                                }).ToArray() : null
                            };
                        })
                        .ToArray(),
                        ProductsListPrinted = item.Items.Select(item => item as IOrderCookingItem).Where(item => item.PrintTime != null).Select(item =>
                        {
                            // Uses the same id-plus-amount key as the top-level printed list.
                            return new ProductListPrinted
                            {
                                UUID = item.ProductItem.Id,
                                Product_ProductId = $"{item.ProductItem.Id.ToString("D").Replace("-", "")}{item.Amount}",
                                Product_Amount = item.Amount
                            };
                        }).ToArray(),
                        ProductsListNotPrinted = item.Items.Select(item => item as IOrderCookingItem).Where(item => item.PrintTime == null).Select(item =>
                        {
                            // Uses the same id-plus-amount key as the top-level not-printed list.
                            return new ProductListNotPrinted
                            {
                                UUID = item.ProductItem.Id,
                                Product_ProductId = $"{item.ProductItem.Id.ToString("D").Replace("-", "")}{item.Amount}",
                                Product_Amount = item.Amount
                            };
                        }).ToArray(),
                        orderId = item.ParentId,
                        items_count = item.Items.Aggregate(0m, (s, p) =>
                            p.ProductItem.Sifr == null || p.ProductItem.Sifr.Length < 6 || !int.TryParse(new string(p.ProductItem.Sifr.Take(6).ToArray()), out var n) ? s : n switch
                            {
                                943000 or 944000 or 945000 or 946000 or 947000 or 948000 => s + (p?.ProductItem?.Amount ?? 0),
                                _ => s
                            }),
                    }).FirstOrDefault(),
                }).Concat(
                    order.Payments.Where(p => p.IsProcessedExternally && p.IsOuterPayment &&
                    PelraBex.api.Payments.PaymentTypes.CanBeUsedForAYandexOrder(p.Type))
                    .Select(p => new OrdersList
                    {
                        paymentType = new
                        {
                            paymentTypeId = p.Type.Id,
                            paymentTypeKind = p.Type.Kind,
                            paymentTypeName = p.Type.Name,
                            paymentTypeCode = p.Type.Code,
                            extPaymentTypeId = p.ExternalRevisionId,
                            extOrderNumber = p.ExternalData,
                            paymentSum = p.Sum
                        }
                    })
                ).ToArray();
            }
            catch { }

            // This is null for orders that are not delivery orders.
            o.deliveryDate = (order as IDeliveryOrder)?.DeliveryDate;
            o.initialCookingTime = order.InitialCookingTime;
            o.nextStatusTime = order.NextStatusTime;
            try
            {
                // hasGuest reflects whether the order has any guests. The guest marked with state
                // true is the one whose id matches order.Person.
                o.hasGuest = order.Guests.Any();
                o.guests = order.Guests.Select(guest => new Guests
                {
                    name = guest.Name,
                    state = order.Person == null ? false : order.Person.Id == guest.Id
                });
            }
            catch { }

            // Null unless the order was prepaid. Otherwise there is a single entry with the first
            // prepay's code and the total of all prepays passed through RoundOff(3); prepays of
            // 100 and 50 give 150.
            o.prepayments = order.WasPrepaid == false ? null : new Prepayments[] {
                new Prepayments
                {
                    paymentType = order.Payments.Where(p => p.IsPrepay).Select(p => p.OrganizationDetailsInfo?.Code).FirstOrDefault(),
                    sum = order.Payments.Where(p => p.IsPrepay).Sum(p => p.Sum).RoundOff(3)
                }
            };
            // No explicit discount is ever sent.
            o.explicitDiscount = 0;
            // Both sums, and their difference, are passed through RoundOff(3).
            o.fullSum = order.FullSum.RoundOff(3);
            o.resultSum = order.ResultSum.RoundOff(3);
            o.unpaid = (order.FullSum - order.ResultSum).RoundOff(3);
            // An order without a waiter sends a null waiter.
            o.waiters = new[]
            {
                order.Waiter?.ToAssistInfo()
            };

            try
            {
                // Client details are only sent for delivery orders that have a client. Phones come
                // from the extended client's additional phones when present; otherwise they are
                // the single phone if it is not blank, or an empty array.
                if (order is IDeliveryOrder d && d.Client != null)
                {
                    o.client = new
                    {
                        clientId = d.Client.Id,
                        name = d.Client.Name,
                        phones = (d.Client as ExtendedClient)?.AdditionalPhones ?? new[] { d.Client.Phone }.Where(a => !string.IsNullOrWhiteSpace(a)).ToArray()
                    };
                }
            }
            catch { }
            return o;
        }

        /// <summary>
        /// Wraps the printed cheque numbers in an otherwise empty list payload.
        /// </summary>
        public Task SendCheck(string[] chequesPrinted)
        {
            YandexOrderList data = new YandexOrderList();
            data.chequesPrinted = chequesPrinted;
            return SendCommandAsync("check.printed", data);
        }

        /// <summary>
        /// Sends an already converted order as is, for example one built by ConvertToYandexOrder
        /// with an item filter.
        /// </summary>
        public Task SendOrder(Order item)
        {
            return SendCommandAsync("order.sync", item);
        }
    }
}
