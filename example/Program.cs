/*
 * Builds a one-terminal restaurant in the in-memory host, with one hall, three products at two
 * points of sale, one user and one external payment type, then constructs the plug-in against it.
 * It prints whether the host recorded a shutdown reason during construction, and invokes each menu
 * button the plug-in registered. It then waits for Enter before disposing the plug-in, printing
 * any Dispose error instead of rethrowing it.
 */
using System;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.InMemory;

namespace Example
{
    /// <summary>
    /// Does the host's part: sets up a small restaurant in the in-memory host, loads the plug-in
    /// as the host does, presses its menu button and disposes it on Enter.
    /// </summary>
    static class Program
    {
        static void Main()
        {
            var host = new InMemoryHost().Install();
            host.HostTerminal = new Terminal { Name = "Касса 1" };
            // The group's main terminal and its only member are the object assigned to
            // HostTerminal on the line above, so HostTerminal must be set first.
            host.HostGroup = new TerminalsGroup { MainTerminal = host.HostTerminal, Terminals = { host.HostTerminal } };
            host.TerminalsGroups.Add(host.HostGroup);
            host.AddSection("Зал", 1, 2);
            var kitchen = new PointOfSale { Name = "Кухня" };
            host.Products.Add(new Product { Number = "101", Name = "Борщ", Price = 350, PointOfSale = kitchen });
            host.Products.Add(new Product { Number = "102", Name = "Пельмени", Price = 420, PointOfSale = kitchen });
            host.Products.Add(new Product { Number = "201", Name = "Морс", Price = 150, PointOfSale = new PointOfSale { Name = "Бар" } });
            host.Users.Add(new User { Name = "Кассир", Pin = "1111" });
            host.PaymentTypes.Add(new PaymentType { Name = "YandexEda", Kind = PaymentTypeKind.External });

            var plugin = new Resto.Front.Api.PelraBex.PelraBex();
            Console.WriteLine(host.ShutdownReason == null ? "Plug-in loaded" : "Plug-in shut down: " + host.ShutdownReason);
            // ToArray takes a snapshot, so a callback that adds or removes buttons does not
            // disturb this loop.
            foreach (var (caption, callback) in host.MenuButtons.ToArray())
            {
                Console.WriteLine("Pressing \"" + caption + "\"");
                // Each button gets its own new pair of view managers.
                callback((new QueueViewManager(), new QueueViewManager()));
            }

            Console.WriteLine("Press Enter to stop");
            Console.ReadLine();
            try
            {
                plugin.Dispose();
            }
            catch (Exception e)
            {
                Console.WriteLine("Dispose failed: " + e.Message);
            }
        }
    }
}
