using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.PelraBex
{
    public static class TaskExtensions
    {
        /// <summary>
        /// For tasks that are started and not awaited: a fault is written to the log instead of
        /// being lost.
        /// </summary>
        public static void LogExceptions(this Task task)
        {
            task.ContinueWith(t => PluginContext.Log.Error(t.Exception.ToString()), TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}

namespace Resto.Front.Api.PelraBex.CustomExtensions
{
    public static class CustomExtensions
    {
        /// <summary>
        /// The text of the value's [Description], or its name when it has none.
        /// </summary>
        public static string GetDescription(this Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            return field?.GetCustomAttributes(typeof(DescriptionAttribute), false).OfType<DescriptionAttribute>().FirstOrDefault()?.Description ?? value.ToString();
        }

        public static string FormatIsoDateTimeWithOffset(this DateTime dateTime, TimeSpan offset)
        {
            return new DateTimeOffset(DateTime.SpecifyKind(dateTime, DateTimeKind.Unspecified), offset).ToString("yyyy-MM-ddTHH:mm:sszzz");
        }

        public static string FormatIsoTimeWithOffset(this DateTime dateTime, TimeSpan offset)
        {
            return new DateTimeOffset(DateTime.SpecifyKind(dateTime, DateTimeKind.Unspecified), offset).ToString("HH:mm:sszzz");
        }

        public static decimal RoundOff(this decimal value, int decimals)
        {
            return Math.Round(value, decimals, MidpointRounding.AwayFromZero);
        }

        public static AssistInfo ToAssistInfo(this IUser user)
        {
            return new AssistInfo { id = user.Id, name = user.Name };
        }

        /// <summary>
        /// The combo modifier assigned to a product line, or null when the line has none.
        /// </summary>
        public static IOrderModifierItem ComboModifier(this IOrderRootItem item)
        {
            return (item as IOrderProductItem)?.AssignedModifiers.FirstOrDefault(m => m.IsComboModifier);
        }
    }
}
