/*
 * Shared setup for all test classes. Restaurant fills a newly installed in-memory host and resets
 * the plug-in settings. ServiceStandIn runs the service as a separate dotnet process: its printed
 * lines go into a queue that tests read with WaitFor, and Send writes requests to its input.
 * Parallel runs are turned off for the assembly because the installed host, Settings.Default and
 * FastFood are shared static state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.InMemory;
using Resto.Front.Api.PelraBex;
using Resto.Front.Api.PelraBex.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelraBex.Tests
{
    /// <summary>A small restaurant in the in-memory host, installed behind PluginContext.</summary>
    static class Restaurant
    {
        public static readonly PointOfSale Kitchen = new PointOfSale { Name = "Кухня" };
        public static readonly PointOfSale Bar = new PointOfSale { Name = "Бар" };

        public static InMemoryHost Create()
        {
            // Install puts the host behind PluginContext, so each Create call swaps in a new one.
            var host = new InMemoryHost().Install();
            var terminals = new[] { "Касса 1", "Касса 2", "Касса 3" }.Select(n => new Terminal { Name = n }).ToList();
            host.HostTerminal = terminals[0];
            // Касса 1 is both the host terminal and the group's main terminal.
            host.HostGroup = new TerminalsGroup { MainTerminal = terminals[0], Terminals = terminals };
            host.TerminalsGroups.Add(host.HostGroup);
            // Adds a section "Зал" with two tables, which the tests reach as Tables[0] and
            // Tables[1].
            host.AddSection("Зал", 1, 2);
            host.Products.Add(new Product { Number = "101", Name = "Борщ", Price = 350, PointOfSale = Kitchen });
            host.Products.Add(new Product { Number = "201", Name = "Морс", Price = 150, PointOfSale = Bar });
            host.Users.Add(new User { Name = "Кассир", Pin = "1111" });
            host.PaymentTypes.Add(new PaymentType { Name = "YandexEda", Kind = PaymentTypeKind.External });
            // The reset undoes any setting a previous test changed. pin is then set to the user's
            // 1111, and pos_inn is emptied.
            Settings.Default.Reset();
            Settings.Default.pin = "1111";
            Settings.Default.pos_inn = new StringCollection();
            return host;
        }
    }

    static class Wait
    {
        /// <summary>Waits up to 20 s for something the plug-in does after a message.</summary>
        public static void Until(Func<bool> condition)
        {
            // Polls every 100 ms until the condition holds or 20 s pass, then asserts it once more
            // so that a timeout fails the test.
            var until = DateTime.Now.AddSeconds(20);
            while (!condition() && DateTime.Now < until)
                System.Threading.Thread.Sleep(100);
            Assert.True(condition());
        }
    }

    /// <summary>The YandexEda service stand-in, run as a process on a free loopback port.</summary>
    public sealed class ServiceStandIn : IDisposable
    {
        readonly Process process;
        public readonly BlockingCollection<string> Lines = new BlockingCollection<string>();
        public readonly int Port;

        public ServiceStandIn(params string[] codes)
        {
            // Binding to port 0 lets the system choose a free port, which is released again so the
            // process can listen on it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The service build lies four levels above the test output directory. The process
            // receives the port and the codes, joined by commas.
            var dll = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/YandexEdaService/bin/Debug/net10.0/YandexEdaService.dll"));
            process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {Port} {string.Join(",", codes)}")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
            // Every stdout line goes into Lines, which WaitFor takes from.
            process.OutputDataReceived += (s, e) => { if (e.Data != null) Lines.Add(e.Data); };
            process.BeginOutputReadLine();
            // The constructor returns only after the process reports LISTENING, and then points
            // api_server at it for YandexEdaClient.
            WaitFor("LISTENING");
            Settings.Default.api_server = "http://127.0.0.1:" + Port;
        }

        public string WebSocketAddress => $"ws://127.0.0.1:{Port}/ws";

        /// <summary>The first line printed from now on that starts with the prefix.</summary>
        public string WaitFor(string prefix, int seconds = 20)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            var seen = "";
            // Each TryTake waits only for the time left, never less than zero. Lines that don't
            // match are consumed and kept only for the timeout message, so they can't be waited
            // for again.
            while (Lines.TryTake(out var line, until - DateTime.Now > TimeSpan.Zero ? until - DateTime.Now : TimeSpan.Zero))
                if (line.StartsWith(prefix))
                    return line.Substring(prefix.Length).Trim();
                else seen += line + "\n";
            throw new TimeoutException("No line " + prefix + " in " + seen);
        }

        /// <summary>
        /// Each message is one line, so the JSON must contain no line breaks.
        /// </summary>
        public void Send(string json) => process.StandardInput.WriteLine(json);

        /// <summary>A socket connected as the plug-in connects, with the token that the code gets.</summary>
        public YandexSocket Link(string code, bool native = false)
        {
            // use_native_websocket is set before the socket is built, so it chooses the socket
            // implementation.
            Settings.Default.use_native_websocket = native;
            var token = YandexEdaClient.Connect(code, "org", "terminal", out _).access_token;
            var socket = new YandexSocket(WebSocketAddress, "pos-terminal", "license-1", token);
            socket.InitAsync().Wait();
            // The process prints CONNECTED once the socket has joined, so Link returns only with a
            // live connection.
            WaitFor("CONNECTED");
            return socket;
        }

        public void Dispose()
        {
            if (!process.HasExited)
                process.Kill();
        }
    }
}
