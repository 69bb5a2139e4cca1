using System;
using System.Collections.Generic;
using System.Net;

namespace Resto.Front.Api.PelraBex
{
    /// <summary>The service's setup calls: a terminal's first connection with a code, and its settings.</summary>
    public static class YandexEdaClient
    {
        public class ConnectResponse
        {
            public Dictionary<string, string> settings { get; set; }
            public string hash { get; set; }
            public string access_token { get; set; }
        }

        public static ConnectResponse Connect(string authCode, string organizationId, string terminalId, out HttpStatusCode? error) => throw new NotImplementedException();

        public static ConnectResponse GetSettings(string token, string posId, out HttpStatusCode? status, out string error) => throw new NotImplementedException();
    }
}
