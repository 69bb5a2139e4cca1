/*
 * Stores the plug-in's settings per user through ApplicationSettingsBase, each property reading
 * and writing the base indexer under its own name. Default is one shared instance, marked
 * synchronized, through which MenuWorker reads pos_id. Assigned values are kept in memory and
 * reach the user's settings file only when Save is called.
 */
using System.Collections.Specialized;
using System.Configuration;

namespace Resto.Front.Api.PelraBex.Properties
{
    /// <summary>
    /// The plug-in's user-scoped settings; every string has an empty default.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized marks the instance for thread-safe access to its values and returns that
        /// same instance, so the cast back to Settings holds.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// Boolean defaults are the text False, which the settings provider converts to bool on
        /// first read.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool setting_completed { get => (bool)this[nameof(setting_completed)]; set => this[nameof(setting_completed)] = value; }

        /// <summary>
        /// The stored key is the property name through nameof, so renaming a property leaves values
        /// saved under the old name unread.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string server { get => (string)this[nameof(server)]; set => this[nameof(server)] = value; }

        /// <summary>The service's address for the setup calls of YandexEdaClient.</summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string api_server { get => (string)this[nameof(api_server)]; set => this[nameof(api_server)] = value; }

        /// <summary>
        /// Must equal the pos_id of an incoming CreatePos message, or MenuWorker rejects that
        /// message.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string pos_id { get => (string)this[nameof(pos_id)]; set => this[nameof(pos_id)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string api_key { get => (string)this[nameof(api_key)]; set => this[nameof(api_key)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string hash { get => (string)this[nameof(hash)]; set => this[nameof(hash)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string token { get => (string)this[nameof(token)]; set => this[nameof(token)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool use_native_websocket { get => (bool)this[nameof(use_native_websocket)]; set => this[nameof(use_native_websocket)] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool yandex_verification { get => (bool)this[nameof(yandex_verification)]; set => this[nameof(yandex_verification)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string pin { get => (string)this[nameof(pin)]; set => this[nameof(pin)] = value; }

        /// <summary>
        /// The default is an empty serialized string array, so pos_inn starts as an empty
        /// collection rather than null.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("<?xml version=\"1.0\" encoding=\"utf-16\"?><ArrayOfString xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" />")]
        public StringCollection pos_inn { get => (StringCollection)this[nameof(pos_inn)]; set => this[nameof(pos_inn)] = value; }

        /// <summary>Whether SendReservationParameters sends reserves and orders, or only the halls.</summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool reservations_on { get => (bool)this[nameof(reservations_on)]; set => this[nameof(reservations_on)] = value; }

        /// <summary>Whether SendAllOrders sends the open orders, or only the halls.</summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool order_loader_on { get => (bool)this[nameof(order_loader_on)]; set => this[nameof(order_loader_on)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string ff_table { get => (string)this[nameof(ff_table)]; set => this[nameof(ff_table)] = value; }
    }
}
