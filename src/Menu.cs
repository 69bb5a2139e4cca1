using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.PelraBex.Properties;
using System.Threading.Tasks;

namespace Resto.Front.Api.PelraBex
{
    /// <summary>Holds the worker that applies the service's menu messages.</summary>
    public static class Menu
    {
        public static MenuWorker worker { get; } = new MenuWorker();
    }

    /// <summary>
    /// Keeps the service's menu for this point of sale, and checks the service's dishes against
    /// the host's products.
    /// </summary>
    public class MenuWorker
    {
        /// <summary>The service's menu by dish number.</summary>
        public Dictionary<string, MenuItem> Items { get; } = new Dictionary<string, MenuItem>();

        /// <summary>The categories that orders from the service are filed under.</summary>
        public string[] OrderCategories { get; private set; } = new string[0];

        /// <summary>Accepts the description of this terminal's point of sale only.</summary>
        public bool CreatePos(CreatePos pos)
        {
            if (pos.pos_id != Settings.Default.pos_id)
            {
                PluginContext.Log.Error($"CreatePos для точки {pos.pos_id}, а настроена {Settings.Default.pos_id}");
                return false;
            }
            foreach (var place in pos.places)
                Orders.map_emp_place[place.id] = place.name;
            return true;
        }

        public void SetMenu(UpdateMenu menu)
        {
            Items.Clear();
            SetItems(menu.items);
        }

        public Task CreateTempOrderCategories()
        {
            OrderCategories = Items.Values.Select(i => i.category).Where(c => !string.IsNullOrEmpty(c)).Distinct().ToArray();
            return Task.CompletedTask;
        }

        public void SetMenuItems(UpdateMenuItems items) => SetItems(items.items);

        public Task UpdatePriceMenu(UpdateMenuPrice prices)
        {
            foreach (var item in prices.items.Where(i => Items.ContainsKey(i.number)))
                Items[item.number].price = item.price;
            return Task.CompletedTask;
        }

        /// <summary>Answers, with the request id, the dishes that the host has no active product for.</summary>
        public void MenuValidation(MenuValidationRequest request, int request_id)
        {
            var missing = MissingItems(request.items);
            YandexSocket.Answer("MenuValidation", request_id, new { valid = missing.Length == 0, missing });
        }

        /// <summary>The numbers of the dishes that the host has no active product for.</summary>
        public string[] MissingItems(IEnumerable<MenuItem> items) => items.Where(i => ActiveProduct(i.number) == null).Select(i => i.number).ToArray();

        /// <summary>The host's active product with the number, or null.</summary>
        public IProduct ActiveProduct(string number) => PluginContext.Operations.GetHierarchicalMenu().Products.FirstOrDefault(p => p.IsActive && p.Number == number);

        void SetItems(IEnumerable<MenuItem> items)
        {
            foreach (var item in items)
                Items[item.number] = item;
        }
    }
}
