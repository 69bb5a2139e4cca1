// Stand-in for the POS front host itself: a plain in-memory host behind PluginContext. It keeps a
// restaurant, its terminals, halls, menu, discounts, users, payment types, orders and reserves; each
// operation makes the plain state change its name says. Popups, messages and log lines are kept
// (and printed) so that the example and tests can read them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.DataTransferObjects;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.InMemory
{
    /// <summary>
    /// Installs itself as PluginContext's operations, notifications and log, then answers queries
    /// from its public lists, which the caller fills beforehand. Edits made through
    /// CreateEditSession are only queued as closures: SubmitChanges runs them in the order given,
    /// then recalculates each touched order as price times amount plus modifiers and raises
    /// OrderChanged, as Created for orders that were not in Orders before the submit and Updated
    /// otherwise. Direct operations such as BillOrder or PayOrder change the order at once and
    /// raise Updated. An order whose IsEditing flag is set makes them throw
    /// EntityAlreadyInUseException, and a queued change to such an order throws the same way when
    /// it is submitted. Splitting groups an order's lines by their product's point of sale; with
    /// two or more groups it adds one new order per group, marks the original Deleted and emits
    /// OrderSplittedByCashRegisters. Log, notification and shutdown text goes both to LogLines and
    /// to the console.
    /// </summary>
    public class InMemoryHost : IOperationService, INotificationService, ILog
    {
        readonly Subject<EntityChangedEventArgs<IOrder>> orderChanged = new Subject<EntityChangedEventArgs<IOrder>>();
        readonly Subject<(IOrder order, Guid[] ids, IUser user)> orderSplitted = new Subject<(IOrder order, Guid[] ids, IUser user)>();
        readonly Dictionary<(Guid, string, string), Func<string, string>> externalOperations = new Dictionary<(Guid, string, string), Func<string, string>>();

        public Restaurant Restaurant { get; set; } = new Restaurant { IikoUid = "license-1", Currency = new Currency { IsoName = "RUB" } };
        public List<TerminalsGroup> TerminalsGroups { get; } = new List<TerminalsGroup>();
        public TerminalsGroup HostGroup { get; set; }
        /// <summary>The terminal this host runs on; external operations are registered for it.</summary>
        public Terminal HostTerminal { get; set; }
        public List<RestaurantSection> Sections { get; } = new List<RestaurantSection>();
        public List<Product> Products { get; } = new List<Product>();
        public List<DiscountType> DiscountTypes { get; } = new List<DiscountType>();
        public List<User> Users { get; } = new List<User>();
        public List<PaymentType> PaymentTypes { get; } = new List<PaymentType>();
        public List<Order> Orders { get; } = new List<Order>();
        public List<Reserve> Reserves { get; } = new List<Reserve>();

        public List<IPaymentProcessor> PaymentSystems { get; } = new List<IPaymentProcessor>();
        public List<(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback)> MenuButtons { get; } = new List<(string, Action<(IViewManager, IReceiptPrinter)>)>();
        public List<string> ErrorMessages { get; } = new List<string>();
        public List<string> NotificationMessages { get; } = new List<string>();
        public List<string> LogLines { get; } = new List<string>();
        public string ShutdownReason { get; private set; }

        /// <summary>Makes this host the one behind PluginContext.</summary>
        public InMemoryHost Install()
        {
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            PluginContext.Log = this;
            PluginContext.OnShutdown = reason => { ShutdownReason = reason; Write("SHUTDOWN", reason); };
            return this;
        }

        public RestaurantSection AddSection(string name, params int[] tableNumbers)
        {
            var section = new RestaurantSection { Name = name, TerminalsGroup = HostGroup };
            section.Tables = tableNumbers.Select(n => (ITable)new Table { Number = n, Name = n.ToString(), SeatingCapacity = 4, RestaurantSection = section }).ToList();
            Sections.Add(section);
            return section;
        }

        public void RaiseOrderChanged(IOrder order, EntityEventType type = EntityEventType.Updated)
        {
            orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(type, order));
        }

        void Write(string kind, string text)
        {
            LogLines.Add(kind + ": " + text);
            Console.WriteLine(kind + ": " + text);
        }

        public void Info(string message) => Write("INFO", message);
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message) => Write("ERROR", message);

        public IObservable<(IOrder order, Guid[] ids, IUser user)> OrderSplittedByCashRegisters => orderSplitted;
        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => orderChanged;

        public IReadOnlyList<IPaymentType> GetActivePaymentTypes(string name) => PaymentTypes.Where(p => p.Name == name).ToList();
        public IRestaurant GetHostRestaurant() => Restaurant;
        public ITerminalsGroup GetHostTerminalsGroup() => HostGroup;
        public ITerminal GetHostTerminal() => HostTerminal;
        public IReadOnlyList<ITerminalsGroup> GetTerminalsGroups() => TerminalsGroups;
        public IReadOnlyList<ITerminal> GetTerminalsGroupTerminals(ITerminalsGroup group) => ((TerminalsGroup)group).Terminals;

        public IDisposable RegisterPaymentSystem(IPaymentProcessor processor)
        {
            PaymentSystems.Add(processor);
            return Disposable.Create(() => PaymentSystems.Remove(processor));
        }

        public void AddErrorMessage(string message, string source) { ErrorMessages.Add(message); Write("ERROR MESSAGE " + source, message); }
        public void AddNotificationMessage(string message, string source) { NotificationMessages.Add(message); Write("NOTIFICATION " + source, message); }
        public void AddMessageToLog(string message) => Write("MESSAGE", message);

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback)
        {
            var button = (caption, callback);
            MenuButtons.Add(button);
            return Disposable.Create(() => MenuButtons.Remove(button));
        }

        public IDisposable RegisterExternalOperation(string serviceName, string operationName, Func<string, string> handler)
        {
            var key = (HostTerminal.Id, serviceName, operationName);
            externalOperations[key] = handler;
            return Disposable.Create(() => externalOperations.Remove(key));
        }

        public TResponse CallExternalOperation<TRequest, TResponse>(int moduleId, string serviceName, string operationName, TRequest request, ITerminal terminal)
        {
            if (!externalOperations.TryGetValue((terminal.Id, serviceName, operationName), out var handler))
                throw new InvalidOperationException($"No operation {serviceName}.{operationName} on terminal {terminal.Name}");
            return (TResponse)(object)handler((string)(object)request);
        }

        public IOrder GetOrderById(Guid id) => TryGetOrderById(id) ?? throw new EntityNotFoundException(id, $"Order {id} not found");
        public IOrder TryGetOrderById(Guid id) => Orders.FirstOrDefault(o => o.Id == id);

        public IReadOnlyList<IOrder> GetOrders(bool includeDeleted = false, bool includeDeliveryOrders = true) =>
            Orders.Where(o => (includeDeleted || o.Status != OrderStatus.Deleted) && (includeDeliveryOrders || !(o is IDeliveryOrder))).ToList();

        public IReadOnlyList<IReserve> GetReserves() => Reserves;
        public IReserve GetReserveById(Guid id) => Reserves.FirstOrDefault(r => r.Id == id) ?? throw new EntityNotFoundException(id, $"Reserve {id} not found");
        public IReserve TryGetReserveByExternalId(Guid id) => Reserves.FirstOrDefault(r => r.ExternalId == id);

        public void CancelReserve(IReserve reserve, CancelReason reason, ICredentials credentials)
        {
            var r = (Reserve)reserve;
            r.Status = ReserveStatus.Finished;
            r.CancelReason = reason;
        }

        public IReadOnlyList<ITable> GetTables(bool includeDeleted = false) => Sections.SelectMany(s => s.Tables).ToList();
        public IReadOnlyList<IRestaurantSection> GetRestaurantSections() => Sections;
        public ISectionSchema TryGetSectionSchemaByRestaurantSection(IRestaurantSection section) => ((RestaurantSection)section).Schema;
        public IHierarchicalMenu GetHierarchicalMenu() => new HierarchicalMenu { Products = Products };
        public IReadOnlyList<IDiscountType> GetDiscountTypes() => DiscountTypes;
        public IProduct GetProductById(Guid id) => Products.FirstOrDefault(p => p.Id == id) ?? throw new EntityNotFoundException(id, $"Product {id} not found");
        public IUser GetUserById(Guid id) => Users.FirstOrDefault(u => u.Id == id) ?? throw new EntityNotFoundException(id, $"User {id} not found");

        public ICredentials AuthenticateByPin(string pin)
        {
            var user = Users.FirstOrDefault(u => !string.IsNullOrEmpty(pin) && u.Pin == pin) ?? throw new UnauthorizedAccessException("Unknown PIN");
            return new Credentials { User = user };
        }

        public IEditSession CreateEditSession() => new EditSession(this);

        public ISubmittedEntities SubmitChanges(IEditSession session, ICredentials credentials)
        {
            var existing = Orders.ToList();
            foreach (var change in ((EditSession)session).Changes)
                change();
            foreach (var order in ((EditSession)session).Touched.Distinct())
            {
                Recalculate(order);
                RaiseOrderChanged(order, existing.Contains(order) ? EntityEventType.Updated : EntityEventType.Created);
            }
            return new SubmittedEntities();
        }

        /// <summary>Sums of an order that the host built or changed: price times amount of its lines.</summary>
        public static void Recalculate(Order order)
        {
            var lines = order.Items.OfType<OrderProductItem>().ToList();
            foreach (var line in lines)
                line.Sum = line.ResultSum = line.Price * line.Amount + line.AssignedModifiers.Sum(m => m.Price * m.Amount);
            order.FullSum = order.ResultSum = lines.Sum(l => l.ResultSum);
        }

        int NextNumber() => Orders.Select(o => o.Number).DefaultIfEmpty().Max() + 1;

        Order Editable(IOrder order)
        {
            var o = (Order)order;
            if (o.IsEditing)
                throw new EntityAlreadyInUseException($"Order {o.Id} is being edited");
            return o;
        }

        void Change(IOrder order, Action<Order> change)
        {
            var o = Editable(order);
            change(o);
            RaiseOrderChanged(o);
        }

        static IPointOfSale PointOfSaleOf(IOrderRootItem item) => (item as IOrderProductItem)?.Product?.PointOfSale;

        public CheckSplitResultDto NeedToSplitOrderBeforePayment(IOrder order)
        {
            var points = order.Items.Select(PointOfSaleOf).Where(p => p != null).Distinct().ToList();
            return new CheckSplitResultDto
            {
                CheckSplitRequiredResult = points.Count > 1 ? CheckSplitRequiredResult.Split : CheckSplitRequiredResult.NotRequired,
                PointOfSale = points.FirstOrDefault()
            };
        }

        public IReadOnlyList<IOrder> SplitOrderBetweenCashRegisters(IOrder order, ICredentials credentials)
        {
            var original = Editable(order);
            var groups = original.Items.GroupBy(PointOfSaleOf).ToList();
            if (groups.Count < 2)
                return new[] { original };
            var parts = groups.Select(g => new Order
            {
                Number = NextNumber(),
                Tables = original.Tables,
                Waiter = original.Waiter,
                Guests = original.Guests,
                Items = g.ToList()
            }).ToList();
            foreach (var part in parts)
            {
                Recalculate(part);
                Orders.Add(part);
                RaiseOrderChanged(part, EntityEventType.Created);
            }
            original.Status = OrderStatus.Deleted;
            RaiseOrderChanged(original);
            orderSplitted.OnNext((original, parts.Select(p => p.Id).ToArray(), credentials?.User));
            return parts;
        }

        public void CancelBill(IOrder order, ICredentials credentials) => Change(order, o => o.Status = OrderStatus.New);
        public void BillOrder(IOrder order, int orderHandlesBlockTimeMinutes, ICredentials credentials) => Change(order, o => o.Status = OrderStatus.Bill);
        public void DeleteOrder(IOrder order, ICredentials credentials) => Change(order, o => o.Status = OrderStatus.Deleted);

        public void PayOrder(IOrder order, bool printCheque, ICredentials credentials) => Change(order, o =>
        {
            o.Status = OrderStatus.Closed;
            o.CloseTime = DateTime.Now;
            o.ProcessedPaymentsSum = o.Payments.Sum(p => p.Sum);
        });

        public void MoveOrderItemToAnotherOrder(IOrderRootItem item, IOrder from, IOrderGuestItem guest, IOrder to, ICredentials credentials)
        {
            Change(from, o => o.Items = o.Items.Where(i => i.Id != item.Id).ToList());
            if (item is OrderProductItem line)
                line.Guest = guest;
            Change(to, o => o.Items = o.Items.Concat(new[] { item }).ToList());
            Recalculate((Order)from);
            Recalculate((Order)to);
        }

        public void PrintOrderItems(IOrder order, IReadOnlyList<IOrderCookingItem> items, ICredentials credentials) => Change(order, o =>
        {
            foreach (var item in items.OfType<OrderProductItem>())
                item.PrintTime = DateTime.Now;
        });

        public void PrintFiscalChequeBeforePaymentOrder(IOrder order, bool useElectronicCheque, ICredentials credentials) => Change(order, o =>
        {
            o.FiscalChequeNumbers = o.FiscalChequeNumbers.Concat(new[] { Orders.SelectMany(x => x.FiscalChequeNumbers).DefaultIfEmpty().Max() + 1 }).ToList();
            o.IsFiscalizedBeforePayment = true;
        });

        public void AddPaymentItem(decimal sum, ExternalPaymentItemAdditionalData data, IPaymentType type, IOrder order, ICredentials credentials) => Change(order, o =>
            o.Payments = o.Payments.Concat(new[] { new PaymentItem { Type = type, Sum = sum, IsProcessedExternally = true, IsOuterPayment = true, ExternalData = data?.CustomData } }).ToList());

        public void DeletePaymentItem(IPaymentItem item, IOrder order, ICredentials credentials) => Change(order, o => o.Payments = o.Payments.Where(p => p.Id != item.Id).ToList());
        public void DeleteExternalPaymentItem(IPaymentItem item, IOrder order, ICredentials credentials) => DeletePaymentItem(item, order, credentials);
        public void ChangePaymentItemSum(decimal sum, decimal minSum, decimal maxSum, IPaymentItem item, IOrder order, ICredentials credentials) => Change(order, o => ((PaymentItem)item).Sum = sum);

        class SubmittedEntities : ISubmittedEntities
        {
            public IOrder Get(INewOrderStub stub) => (IOrder)stub;
            public IReserve Get(INewReserveStub stub) => (IReserve)stub;
            public IClient Get(INewClientStub stub) => (IClient)stub;
        }

        /// <summary>Collects changes; SubmitChanges applies them in order.</summary>
        class EditSession : IEditSession
        {
            readonly InMemoryHost host;
            public readonly List<Action> Changes = new List<Action>();
            public readonly List<Order> Touched = new List<Order>();

            public EditSession(InMemoryHost host) { this.host = host; }

            public bool HasChanges => Changes.Any();

            void OnOrder(IOrderStub order, Action<Order> change)
            {
                var o = (Order)order;
                Changes.Add(() => change(host.Orders.Contains(o) ? host.Editable(o) : o));
                Touched.Add(o);
            }

            void OnReserve(IReserveStub reserve, Action<Reserve> change) => Changes.Add(() => change((Reserve)reserve));
            void OnClient(IClientStub client, Action<Client> change) => Changes.Add(() => change((Client)client));

            public INewOrderStub CreateOrder(IEnumerable<ITable> tables, IUser waiter = null, bool isDelivery = false)
            {
                var order = isDelivery ? new DeliveryOrder() : new Order();
                order.Tables = tables.ToList();
                order.Waiter = waiter;
                Changes.Add(() =>
                {
                    order.Number = host.NextNumber();
                    host.Orders.Add(order);
                });
                Touched.Add(order);
                return order;
            }

            public INewOrderGuestItemStub AddOrderGuest(string name, IOrderStub order)
            {
                var guest = new OrderGuestItem { Name = name };
                OnOrder(order, o => o.Guests = o.Guests.Concat(new[] { guest }).ToList());
                return guest;
            }

            public INewOrderProductItemStub AddOrderProductItem(decimal amount, IProduct product, IOrderStub order, IOrderGuestItemStub guest)
            {
                var line = new OrderProductItem { Product = product ?? throw new ArgumentNullException(nameof(product)), Amount = amount, Price = product.Price, Guest = (IOrderGuestItem)guest };
                OnOrder(order, o => o.Items = o.Items.Concat(new[] { line }).ToList());
                return line;
            }

            public void AddOrderModifierItem(decimal amount, IProduct modifier, IProduct modifierGroup, IOrderStub order, INewOrderProductItemStub productItem)
            {
                var line = (OrderProductItem)productItem;
                var item = new OrderModifierItem { Product = modifier, Amount = amount, Price = modifier.Price };
                OnOrder(order, o => line.AssignedModifiers = line.AssignedModifiers.Concat(new[] { item }).ToList());
            }

            public void ChangeEstimatedOrderGuestsCount(int count, IOrderStub order) => OnOrder(order, o => o.GuestNum = count);
            public void ChangeOrderWaiter(IOrderStub order, IUser waiter) => OnOrder(order, o => o.Waiter = waiter);
            public void ChangeOrderComment(string comment, IOrderStub order) => OnOrder(order, o => o.Comment = comment);
            public void ChangeOrderExternalNumber(string externalNumber, IOrderStub order) => OnOrder(order, o => o.ExternalNumber = externalNumber);
            public void ChangeOrderCookingItemAmount(decimal amount, IOrderCookingItem item, IOrder order) => OnOrder(order, o => ((OrderProductItem)item).Amount = amount);
            public void ChangeOrderModifierItemAmount(decimal amount, IOrder order, IOrderCookingItem item, IOrderModifierItem modifier) => OnOrder(order, o => ((OrderModifierItem)modifier).Amount = amount);
            public void DeleteOrderItem(IOrder order, IOrderRootItem item) => OnOrder(order, o => o.Items = o.Items.Where(i => i.Id != item.Id).ToList());

            public INewReserveStub CreateBanquet(DateTime estimatedStartTime, string source, INewClientStub client, IEnumerable<ITable> tables) => NewReserve(true, estimatedStartTime, client, tables);
            public INewReserveStub CreateReserve(DateTime estimatedStartTime, string source, INewClientStub client, IEnumerable<ITable> tables) => NewReserve(false, estimatedStartTime, client, tables);

            INewReserveStub NewReserve(bool banquet, DateTime start, INewClientStub client, IEnumerable<ITable> tables)
            {
                var reserve = new Reserve { IsBanquet = banquet, EstimatedStartTime = start, Client = (IClient)client, Tables = tables.ToList() };
                Changes.Add(() => host.Reserves.Add(reserve));
                return reserve;
            }

            public void ChangeReserveDuration(TimeSpan duration, IReserveStub reserve) => OnReserve(reserve, r => r.Duration = duration);
            public void ChangeReserveGuestsCount(int count, IReserveStub reserve) => OnReserve(reserve, r => r.GuestsCount = count);
            public void ChangeReserveComment(string comment, IReserveStub reserve) => OnReserve(reserve, r => r.Comment = comment);
            public void ChangeReserveEstimatedStartTime(DateTime time, IReserveStub reserve) => OnReserve(reserve, r => r.EstimatedStartTime = time);
            public void ChangeReserveTables(IEnumerable<ITable> tables, IReserveStub reserve) => OnReserve(reserve, r => r.Tables = tables.ToList());

            public void BindReserveToOrder(IReserveStub reserve, IOrderStub order)
            {
                var r = (Reserve)reserve;
                OnOrder(order, o =>
                {
                    r.Order = o;
                    r.IsBanquet = o.IsBanquetOrder = true;
                    o.ReserveId = r.Id;
                });
            }

            public INewClientStub CreateClient(Guid id, string name, IEnumerable<PhoneDto> phones, string cardNumber, DateTime? dateCreated)
            {
                var client = new Client { Id = id, Name = name, Phones = phones.ToList(), Phone = phones.FirstOrDefault(p => p.IsMain)?.PhoneValue, DateCreated = dateCreated };
                Changes.Add(() => { });
                return client;
            }

            public void ChangeClientBirthDate(DateTime? birthDate, INewClientStub client) => OnClient(client, c => c.BirthDate = birthDate);
            public void ChangeClientGender(Gender gender, INewClientStub client) => OnClient(client, c => c.Gender = gender);
            public void ChangeClientReceivesPromotionalNotifications(bool value, IClientStub client) => OnClient(client, c => c.ReceivesPromotionalNotifications = value);
            public void ChangeClientReceivesLoyaltySystemNotifications(bool value, IClientStub client) => OnClient(client, c => c.ReceivesLoyaltySystemNotifications = value);
        }
    }

    /// <summary>Answers the plug-in's dialogs from a queue its caller fills, and records popups.</summary>
    public class QueueViewManager : IViewManager, IReceiptPrinter
    {
        public Queue<IInputDialogResult> Answers { get; } = new Queue<IInputDialogResult>();
        public List<string> Popups { get; } = new List<string>();

        public void ShowErrorPopup(string message) { Popups.Add("ERROR: " + message); Console.WriteLine("POPUP ERROR: " + message); }
        public void ShowOkPopup(string title, string message) { Popups.Add(title + ": " + message); Console.WriteLine("POPUP " + title + ": " + message); }
        public IInputDialogResult ShowExtendedInputDialog(string title, string hint, ExtendedInputDialogSettings settings) => Answers.Count > 0 ? Answers.Dequeue() : null;
        public void ChangeProgressBarMessage(string message) => Console.WriteLine("PROGRESS: " + message);
    }
}
