/*
 * Runs the plugin's whole life on the front terminal. The constructor starts a UI dispatcher if
 * there is none, registers the operations that exchange settings between terminals, and copies
 * settings from the group's main terminal when this one has no setup. It opens the websocket once
 * setup is complete, then registers the payment processor, the order change subscription and a
 * setup menu button. Each registration goes onto one stack, which Dispose empties before the
 * dispatcher stops. Setup runs from Setting through Configure and Connect: the returned settings
 * are saved locally, a new hash stores the access token protected for the current user, and
 * SyncSettings copies the settings to the group's other terminals.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using Resto.Front.Api.PelraBex.Properties;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Reactive.Disposables;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Timer = System.Timers.Timer;


namespace Resto.Front.Api.PelraBex
{
    [PluginLicenseModuleId(ModuleId)]
    public class PelraBex : IFrontPlugin, IObserver<EntityChangedEventArgs<IOrder>>
    {
        /// <summary>
        /// Holds every disposable registration, including each socket made by ConnectToWebsocket.
        /// Popping disposes the newest registration first.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions;
        static YandexPaymentProcessor paymentSystem;
        /// <summary>
        /// The current connection. OnNext forwards closed orders to it and ConnectToWebsocket
        /// replaces it. It is null until the first connection, which the null-conditional calls
        /// allow for.
        /// </summary>
        YandexSocket _socket;
        /// <summary>
        /// The local UTC offset, taken when the constructor runs.
        /// </summary>
        public static TimeSpan offset;
        public static FrontApi api = new FrontApi();
        /// <summary>
        /// Each lambda reads Settings.Default only when invoked, so it sees values that
        /// SaveSettings writes later.
        /// </summary>
        public static FeatureSwitch reservationSettings = new FeatureSwitch(() => Settings.Default.reservations_on);
        public static FeatureSwitch orderLoader = new FeatureSwitch(() => Settings.Default.order_loader_on);
        public static DishTags dishTags;
        public static string OrderSource = "YandexEda";
        readonly string _organization_id;
        readonly string _terminal_id;


        internal const int ModuleId = 21048218;
        /// <summary>
        /// Looked up again on every access rather than cached. If several active payment types
        /// match, the first one is used. If none match, the constructor shuts the plugin down.
        /// </summary>
        public static Api.Data.Payments.IPaymentType PaymentType => PluginContext.Operations.GetActivePaymentTypes("YandexEda").FirstOrDefault();

        static string serviceName = "Resto.Front.Api.PelraBex";
        static string sendSettingsOperationName = "SetSettings";
        static string getSettingsOperationName = "GetSettings";

        /// <summary>
        /// The same extra entropy goes to ProtectedData in both SaveToken and ReadToken. The two
        /// must pass the same bytes, or Unprotect fails and ReadToken returns null.
        /// </summary>
        static string seed = "<entropy-placeholder>";

        public void Dispose()
        {
            // Emptying the stack runs sockets, the menu button and the subscriptions before the
            // settings operations, which were pushed first.
            while (subscriptions.Count > 0)
            {
                subscriptions.Pop().Dispose();
            }

            ShutdownUiDispatcher();
        }

        public PelraBex()
        {
            try
            {
                // This has to run before the payment processor is registered, because Pay calls
                // Application.Current.Dispatcher.
                InitializeUiDispatcher();
                subscriptions = new Stack<IDisposable>();
                offset = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);
                // The null-conditional leaves the organization id null when there is no host
                // restaurant, and Connect later passes that null on to YandexEdaClient.
                _organization_id = PluginContext.Operations.GetHostRestaurant()?.DepartmentId.ToString();
                _terminal_id = PluginContext.Operations.GetHostTerminalsGroup().Id.ToString();

                ServicePointManager.ServerCertificateValidationCallback += (sender, certificate, chain, errors) => errors == SslPolicyErrors.None;

                // Registered before the settings pull and the socket, so this terminal can answer
                // settings calls from other terminals from the start.
                subscriptions.Push(RegisterSettingsOperations());

                // A terminal other than its group's main one takes the main terminal's settings
                // until it has a setup of its own.
                if (!Settings.Default.setting_completed && PluginContext.Operations.GetHostTerminalsGroup().MainTerminal?.Id != PluginContext.Operations.GetHostTerminal().Id)
                {
                    GetSettingsFromMainTerminal();
                }

                // Without a completed setup no socket is opened here. Setting opens it after the
                // cashier enters a code.
                if (Settings.Default.setting_completed)
                {
                    PluginContext.Log.Info("Все настроено, сразу подключаемся");
                    ConnectToWebsocket();
                }

                // Exceptions that escape any thread in the process are written to the plugin log.
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

                subscriptions.Push(PluginContext.Notifications.OrderSplittedByCashRegisters
                    .Subscribe(OnOrderSplitByCashRegisters));

                paymentSystem = new YandexPaymentProcessor();

                subscriptions.Push(
                    PluginContext.Operations.RegisterPaymentSystem(paymentSystem)
                );

                // The payment system is registered before this check. The throw lands in the catch
                // below, which shuts the plugin down.
                if (PaymentType == null)
                {
                    PluginContext.Operations.AddErrorMessage("Не настроет тип оплаты", "YandexEda");
                    throw new Exception("Не настроет тип оплаты");
                }

                // From here on, every order change reaches OnNext.
                subscriptions.Push(
                    PluginContext.Notifications.OrderChanged.Subscribe(this)
                );

                // The menu button passes the view manager and receipt printer to Setting as a
                // tuple.
                subscriptions.Push(
                    PluginContext.Operations.AddButtonToPluginsMenu
                    (
                        "Яндекс.Еда - настройка",
                         Setting
                    )
                );


            }
            catch (Exception ex)
            {
                // Every failure during construction, including a missing payment type, ends with
                // an error message, a logged stack trace and shutdown with the exception's
                // message.
                PluginContext.Operations.AddErrorMessage("Яндекс.Еда: Ошибка соединения", "YandexEda");
                PluginContext.Log.Error(ex.ToString());
                PluginContext.Shutdown(ex.Message);
            }
        }

        /// <summary>
        /// Each call closes the previous socket before it creates and pushes a new one, so a
        /// repeated run of Setting keeps one connection.
        /// </summary>
        private void ConnectToWebsocket()
        {
            _socket?.Dispose();
            // ReadToken gives null when the stored token cannot be decoded, and that null is
            // passed to the socket as it is.
            var token = ReadToken();
            var socket = new YandexSocket(Settings.Default.server, Settings.Default.pos_id, PluginContext.Operations.GetHostRestaurant().IikoUid, token);
            // InitAsync is not awaited, and its task goes to LogExceptions. The method returns
            // before the connection is open.
            socket.InitAsync().LogExceptions();
            subscriptions.Push(socket);
            _socket = socket;
        }

        /// <summary>
        /// The receiving side of SyncSettings and GetSettingsFromMainTerminal on this terminal.
        /// </summary>
        internal static IDisposable RegisterSettingsOperations()
        {
            // Replaces local settings with the dictionary a sending terminal serialized. It
            // returns null, so the caller gets no data back.
            var set = PluginContext.Operations.RegisterExternalOperation(serviceName, sendSettingsOperationName, json =>
            {
                SaveSettings(JsonConvert.DeserializeObject<Dictionary<string, string>>(json));
                return null;
            });
            // Replies with every string-typed setting, keyed by property name. This is the
            // dictionary GetSettingsFromMainTerminal hands to SaveSettings, so non-string settings
            // are not copied.
            var get = PluginContext.Operations.RegisterExternalOperation(serviceName, getSettingsOperationName, _ =>
                JsonConvert.SerializeObject(Settings.Default.Properties.Cast<System.Configuration.SettingsProperty>()
                    .Where(p => p.PropertyType == typeof(string))
                    .ToDictionary(p => p.Name, p => (string)Settings.Default[p.Name])));
            return new CompositeDisposable(set, get);
        }

        static void GetSettingsFromMainTerminal()
        {
            PluginContext.Log.Info("GetSettingsFromMainTerminal");
            var mainTerminal = PluginContext.Operations.GetHostTerminalsGroup().MainTerminal;
            
            PluginContext.Log.Info($"Sending to terminal {mainTerminal.Name}");
            try
            {
                // ModuleId and serviceName target this plugin's own get operation on the main
                // terminal. The reply is the JSON dictionary built there.
                var response = PluginContext.Operations.CallExternalOperation<string, string>(ModuleId, serviceName, getSettingsOperationName, null, mainTerminal);
                SaveSettings(JsonConvert.DeserializeObject<Dictionary<string, string>>(response));
                PluginContext.Log.Info(response ?? "");
            }
            catch (Exception ex)
            {
                // A failed call is only logged, so the plugin keeps whatever settings it already
                // had.
                PluginContext.Log.Error(ex.Message);
            }
        }

        


        /// <summary>
        /// Handles the menu button. Before the first successful setup it runs Configure; after that
        /// it fetches the settings again with the stored token and pos_id. Both paths end by
        /// reconnecting the socket.
        /// </summary>
        private void Setting((IViewManager viewManager, IReceiptPrinter printer) ctx)
        {
            var error = string.Empty;
            var response = new YandexEdaClient.ConnectResponse();
            if (!Settings.Default.setting_completed)
            {
                response = Configure(ctx);
                // Configure has already said why no settings came; setup stays not completed.
                if (response == null)
                {
                    return;
                }
            }
            else
            {
                // Failure is reported through error. The settings returned on this branch are
                // shown in the popup but not saved here.
                response = YandexEdaClient.GetSettings(ReadToken(), Settings.Default.pos_id, out _, out error);
            }

            // On the Configure path error stays empty: a failed setup has returned above.
            if (!string.IsNullOrWhiteSpace(error))
            {
                PluginContext.Log.Error("При получении настроек произошла ошибка: " + error);
                ctx.viewManager.ShowErrorPopup(error);
            }
            else
            {
                ctx.viewManager.ShowOkPopup("Яндекс.Еда настройка",
                    $"Настройки успешно получены\r\n\r\n{JsonConvert.SerializeObject(response.settings)}");
                // This is the only place setting_completed becomes true. The next run of Setting
                // then takes the GetSettings branch.
                Settings.Default.setting_completed = true;
                Settings.Default.Save();
            }

            // This also runs after an error popup, so a repeated run reconnects even when the
            // settings could not be fetched.
            ConnectToWebsocket();
        }
        /// <summary>
        /// Returns null on each failure: no code read, no response from Connect, or any exception.
        /// That null makes Setting stop before it marks setup complete.
        /// </summary>
        private YandexEdaClient.ConnectResponse Configure((IViewManager viewManager, IReceiptPrinter printer) ctx)
        {
            try
            {
                var inputDialogSettings = new ExtendedInputDialogSettings()
                {
                    EnableBarcode = true,
                    TabTitleBarcode = "Сканировать QR-код",
                    EnableCardSlider = false,
                    NumericInputMode = NumericInputMode.Digits,
                    TabTitleNumericString = "Ввести короткий код вручную",
                    EnablePhone = false
                };

                var dialogResult = ctx.viewManager.ShowExtendedInputDialog("Заголовок окна",
                    "Введите код получения настроек или отсканируйте выданный QR код\r\n" 
                    +
                    "Текущий статус: " + (Settings.Default.setting_completed ? "Настроено" : "Не настроен"), inputDialogSettings);

                // The code comes from whichever result type the dialog returned. A cancelled
                // dialog or any other result type leaves it null.
                var auth_code = ((dialogResult as StringInputDialogResult)?.Result)
                                  ?? ((dialogResult as BarcodeInputDialogResult)?.Barcode)
                                  ?? ((dialogResult as CardInputDialogResult)?.Track2);

                if (auth_code == null)
                {
                    PluginContext.Log.Warn("Не удалось считать код");

                    return null;
                }

                // The code is saved as api_key before the server has accepted it.
                Settings.Default.api_key = auth_code;
                Settings.Default.Save();

                ctx.viewManager.ChangeProgressBarMessage("Получение настроек");

                PluginContext.Log.Info($"Пытаемся получить настройки");
                // Connect shows its own popup for an error status, so only a null response needs
                // handling here.
                Connect(ctx, auth_code, out var connectResponse, out var statusMessage, out var error);

                if (connectResponse == null)
                {
                    PluginContext.Log.Warn("Не удалось получить настройки");
                    return null;
                }

                // Goes through SaveSettings, which skips keys that Settings does not define.
                SaveSettings(connectResponse.settings);

                PluginContext.Log.Info($"Получили настройки {JsonConvert.SerializeObject(connectResponse.settings)}");
                // The token is replaced only when a non-empty hash differs from the stored one; an
                // equal hash keeps the old token. The new hash is written to disk by the Save call
                // inside SaveToken.
                if (!string.IsNullOrWhiteSpace(connectResponse?.hash) && connectResponse.hash != Settings.Default.hash)
                {
                    PluginContext.Log.Info($"Был hash {Settings.Default.hash} сохраняем новый {connectResponse.hash}");
                    Settings.Default.hash = connectResponse.hash;
                    SaveToken(connectResponse.access_token);
                }

                // The other terminals get the settings only after they are saved here.
                SyncSettings(connectResponse.settings);
                return connectResponse;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"При попытке получить настройки произошла ошибка {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Saves each key on its own. A failing key is restored in memory without undoing keys
        /// saved before it. For example, with server and an unknown key, server is saved and the
        /// unknown key is only logged.
        /// </summary>
        private static void SaveSettings(Dictionary<string, string> settings)
        {
            if (!settings.Any())
            {
                return;
            }

            foreach (var setting in settings)
            {
                // A key that Settings does not define is skipped, so the other keys and the token
                // are still saved.
                if (Settings.Default.Properties[setting.Key] == null)
                {
                    PluginContext.Log.Error($"Настройка {setting.Key} не найдена");
                    continue;
                }

                // The old value is kept for the rollback in the catch.
                var oldValue = Settings.Default[setting.Key];
                try
                {
                    Settings.Default[setting.Key] = setting.Value;
                    Settings.Default.Save();
                }
                catch (Exception ex)
                {
                    // This restores only the in-memory value. Keys saved earlier in the loop are
                    // already on disk.
                    Settings.Default[setting.Key] = oldValue;
                    PluginContext.Log.Error($"При сохранении настройки {setting.Key} {setting.Value} произошла ошибка: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Calls the server with the code and this terminal's ids, and a null error means success.
        /// Otherwise the HTTP status becomes a message shown in a popup.
        /// </summary>
        private void Connect((IViewManager viewManager, IReceiptPrinter _) ctx, string auth_code,
            out YandexEdaClient.ConnectResponse connectResponse, out string statusMessage, out HttpStatusCode? error)
        {
            statusMessage = string.Empty;
            connectResponse = YandexEdaClient.Connect(auth_code, _organization_id, _terminal_id, out error);

            if (!error.HasValue)
            {
                return;
            }

            // Unauthorized returns before any popup appears.
            switch (error)
            {
                case HttpStatusCode.PaymentRequired:
                    statusMessage = "Не оплачено";
                    break;
                case HttpStatusCode.BadRequest:
                    statusMessage = "Ошибка получения настроек";
                    break;
                case HttpStatusCode.Unauthorized:
                    statusMessage = "Неверный ключ";
                    PluginContext.Operations.AddErrorMessage("Ошибка авторизации", "Яндекс.Еда");
                    return;
                case HttpStatusCode.Forbidden:
                    statusMessage = "Не найден терминал";
                    break;
                case HttpStatusCode.NoContent:
                    statusMessage = "Настройки не найдены";
                    break;
                case HttpStatusCode.InternalServerError:
                default:
                    statusMessage = "Неизвестная ошибка";
                    break;
            }

            // The notification is added only when setup had been completed before. The popup
            // appears for every status except Unauthorized.
            if (Settings.Default.setting_completed)
            {
                PluginContext.Operations.AddNotificationMessage(statusMessage, "Яндекс.Еда");
            }

            ctx.viewManager.ShowErrorPopup(statusMessage);
        }

        /// <summary>
        /// Skips every terminal that is the main terminal of any group, which includes this one
        /// when it is its group's main terminal. Each call has its own try, so one unreachable
        /// terminal does not stop the rest.
        /// </summary>
        public static void SyncSettings(Dictionary<string, string> settings)
        {
            // Reference loops in the terminal group are ignored so that the group can be
            // serialized for the log.
            PluginContext.Log.Info("Sync Settings: " + JsonConvert.SerializeObject(PluginContext.Operations.GetHostTerminalsGroup(),
                new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));
            // Groups without a main terminal give null, which the HasValue filter drops.
            var mainTerminals = PluginContext.Operations.GetTerminalsGroups()
                .Select(g => g.MainTerminal?.Id)
                .Where(g => g.HasValue)
                .ToList();

            foreach (var terminal in PluginContext.Operations.GetTerminalsGroupTerminals(PluginContext.Operations.GetHostTerminalsGroup()))
            {
                try
                {
                    if (mainTerminals.Contains(terminal.Id))
                    {
                        continue;
                    }

                    PluginContext.Log.Info($"Sending settings to {terminal.Name}");
                    var json = JsonConvert.SerializeObject(settings);
                    PluginContext.Operations.CallExternalOperation<string, string>(ModuleId, serviceName,
                        sendSettingsOperationName, json, terminal);
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error(e.Message);
                }
            }
        }

        /// <summary>
        /// Encrypts with Windows DPAPI for the current user and stores the result as Base64, so
        /// only ReadToken running under the same user can recover it.
        /// </summary>
        private static void SaveToken(string token)
        {
            PluginContext.Log.Info("Сохраняем токен");
            var data = Encoding.UTF8.GetBytes(token);
            var entropy = Encoding.UTF8.GetBytes(seed);

            var encodedData = ProtectedData.Protect(data, entropy, DataProtectionScope.CurrentUser);
            Settings.Default.token = Convert.ToBase64String(encodedData);
            Settings.Default.Save();
        }

        /// <summary>
        /// Reverses SaveToken. Any failure, such as a value that is not Base64 or data protected
        /// under another user, is logged and returns null.
        /// </summary>
        private static string ReadToken()
        {
            try
            {
                PluginContext.Log.Info($"{nameof(ReadToken)}");

                byte[] base64encodedData = Convert.FromBase64String(Settings.Default.token);
                var entropy = Encoding.UTF8.GetBytes(seed);

                var originalData = ProtectedData.Unprotect(base64encodedData, entropy, DataProtectionScope.CurrentUser);

                return Encoding.UTF8.GetString(originalData);
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Не удалось прочитать токен " + e.ToString());
                return null;
            }
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            PluginContext.Log.Error(e.ExceptionObject.ToString());
        }

        private void OnOrderSplitByCashRegisters((IOrder originalOrder, Guid[] ids, IUser user) ctx)
        {
            PluginContext.Log.Info("OnOrderSplitByCashRegisters");
            PluginContext.Log.Info($"{ctx.originalOrder.Id} -> {JsonConvert.SerializeObject(ctx.ids)}");
        }

        /// <summary>
        /// Forwards every update that leaves an order Closed. An order updated again while closed
        /// is forwarded again.
        /// </summary>
        public void OnNext(EntityChangedEventArgs<IOrder> value)
        {
            if (value.EventType == EntityEventType.Updated
                && value.Entity.Status == OrderStatus.Closed
            )
            {
                _socket?.ChangeOrder(value.Entity.Id);
            }
        }

        /// <summary>
        /// Errors and completion of the order stream are ignored.
        /// </summary>
        public void OnError(Exception error)
        {
        }

        public void OnCompleted()
        {
        }
        /// <summary>
        /// Starts a WPF Application on its own STA thread and blocks until Startup fires, so
        /// Application.Current is usable when the constructor goes on.
        /// </summary>
        private static void InitializeUiDispatcher()
        {
            // Only an Application started here is shut down by ShutdownUiDispatcher.
            if (Application.Current != null) return;

            using (var uiThreadStartedSignal = new ManualResetEvent(false))
            {
                var thread = new Thread(() =>
                {
                    // With OnExplicitShutdown the application keeps running with no windows open,
                    // until ShutdownUiDispatcher is called.
                    var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                    StartupEventHandler startupHandler = null;
                    startupHandler = (s, e) =>
                    {
                        uiThreadStartedSignal.Set();
                        // The handler removes itself, so the signal is set only once.
                        app.Startup -= startupHandler;
                    };
                    app.Startup += startupHandler;
                    app.Run();
                });
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                uiThreadStartedSignal.WaitOne();
                uiDispatcherStarted = true;
            }
        }

        /// <summary>
        /// True only when InitializeUiDispatcher created the Application itself.
        /// </summary>
        static bool uiDispatcherStarted;

        private static void ShutdownUiDispatcher()
        {
            if (uiDispatcherStarted)
                Application.Current.Dispatcher.BeginInvokeShutdown(System.Windows.Threading.DispatcherPriority.Normal);
        }
    }
}
