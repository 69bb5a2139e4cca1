/*
 * Checks the plug-in's YandexSocket against the service run by ServiceStandIn. A socket with a
 * token the service never issued is refused, and a long typed message sent in several frames is
 * joined before its handler runs. A request is answered with its message_uuid, once for each value
 * of the native flag. Each test builds a fresh restaurant and a service that accepts the code
 * 111111, and Dispose closes any socket before the service.
 */
using System;
using Resto.Front.Api.PelraBex;
using Resto.Front.Api.PelraBex.Properties;
using Xunit;

namespace PelraBex.Tests
{
    public class LinkTests : IDisposable
    {
        readonly ServiceStandIn service;
        YandexSocket socket;

        public LinkTests()
        {
            Restaurant.Create();
            service = new ServiceStandIn("111111");
        }

        public void Dispose()
        {
            socket?.Dispose();
            service.Dispose();
        }

        [Fact]
        public void A_socket_without_an_issued_token_is_refused()
        {
            socket = new YandexSocket(service.WebSocketAddress, "pos-terminal", "license-1", "not-issued");
            // A refused socket is not open, so its receive loop waits 30 s before it tries again.
            System.Threading.Tasks.Task.Run(() => socket.InitAsync());

            service.WaitFor("REFUSED");
        }

        [Fact]
        public void A_typed_message_split_across_frames_is_joined_and_reaches_its_handler()
        {
            socket = service.Link("111111");

            // The note of 1500 two-byte characters makes the message 3075 bytes in UTF-8, so the
            // service sends it as four frames of at most 1000 bytes.
            service.Send("{\"type\":\"CashBoxStatusCheck\",\"data\":{\"yandex_verification\":true,\"note\":\"" + new string('ж', 1500) + "\"}}");

            Wait.Until(() => Settings.Default.yandex_verification);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void A_request_reaches_HandleRequestAsync_and_its_reply_carries_the_message_uuid(bool native)
        {
            socket = service.Link("111111", native);

            service.Send("{\"message_uuid\":\"m-1\",\"headers\":{\"X-API-Version\":\"3.0\",\"method\":\"get_table\"}}");

            var reply = service.WaitFor("RECV");
            Assert.Contains("\"message_uuid\":\"m-1\"", reply);
            Assert.Contains("\"code\":406", reply);
        }
    }
}
