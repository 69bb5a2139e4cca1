/*
 * Covers YandexEdaClient's HTTP setup calls against a ServiceStandIn process that is started per
 * test with the code "123456". Connect trades a code for settings, a hash and an access token, and
 * GetSettings then requires that token. GroupSettingsTests checks that settings from the main
 * terminal reach the other terminals of its group.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Resto.Front.Api.PelraBex;
using Resto.Front.Api.PelraBex.Properties;
using Xunit;

namespace PelraBex.Tests
{
    public class SetupTests : IDisposable
    {
        readonly ServiceStandIn service;

        public SetupTests()
        {
            Restaurant.Create();
            service = new ServiceStandIn("123456");
        }

        public void Dispose() => service.Dispose();

        [Fact]
        public void Connect_with_a_good_code_gives_settings_hash_and_token_and_with_a_wrong_code_401()
        {
            // A wrong code gives null and reports 401 through the out parameter.
            Assert.Null(YandexEdaClient.Connect("000000", "org", "terminal", out var refused));
            Assert.Equal(HttpStatusCode.Unauthorized, refused);

            var response = YandexEdaClient.Connect("123456", "org", "terminal", out var error);

            Assert.Null(error);
            // The returned settings point at the process's own WebSocket address.
            Assert.Equal(service.WebSocketAddress, response.settings["server"]);
            Assert.Equal("pos-terminal", response.settings["pos_id"]);
            Assert.False(string.IsNullOrEmpty(response.hash));
            Assert.False(string.IsNullOrEmpty(response.access_token));
        }

        [Fact]
        public void GetSettings_answers_only_the_issued_token()
        {
            var token = YandexEdaClient.Connect("123456", "org", "terminal", out _).access_token;

            Assert.Equal("pos-terminal", YandexEdaClient.GetSettings(token, "pos-terminal", out var status, out var error).settings["pos_id"]);
            Assert.Null(status);
            // Any other token gives null, 401 and a non-empty error text.
            Assert.Null(YandexEdaClient.GetSettings("wrong", "pos-terminal", out status, out error));
            Assert.Equal(HttpStatusCode.Unauthorized, status);
            Assert.NotEmpty(error);
        }
    }

    public class GroupSettingsTests
    {
        [Fact]
        public void SyncSettings_reaches_every_non_main_terminal_and_changes_their_settings()
        {
            var host = Restaurant.Create();
            // Settings operations are registered on each terminal in turn; afterwards the host
            // terminal is set back to the main one, Касса 1.
            foreach (var terminal in host.HostGroup.Terminals)
            {
                host.HostTerminal = terminal;
                Resto.Front.Api.PelraBex.PelraBex.RegisterSettingsOperations();
            }
            host.HostTerminal = host.HostGroup.Terminals[0];
            Settings.Default.hash = null;

            // An unknown key is passed along with known ones. The known ones must be applied
            // locally, and a send must be logged for Касса 2 and Касса 3 only.
            Resto.Front.Api.PelraBex.PelraBex.SyncSettings(new Dictionary<string, string> { ["unknown_setting"] = "1", ["hash"] = "h-7", ["pos_id"] = "pos-7", ["server"] = "ws://127.0.0.1:1/ws" });

            Assert.Equal("pos-7", Settings.Default.pos_id);
            Assert.Equal("h-7", Settings.Default.hash);
            Assert.Contains("INFO: Sending settings to Касса 2", host.LogLines);
            Assert.Contains("INFO: Sending settings to Касса 3", host.LogLines);
            Assert.DoesNotContain("INFO: Sending settings to Касса 1", host.LogLines);
        }
    }
}
