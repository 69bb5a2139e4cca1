/*
 * Calls the service's HTTP setup endpoints at the address in Settings.Default.api_server, with any
 * trailing slash trimmed before the path is appended. Connect posts the auth code, organization id
 * and terminal id as JSON to /connect. GetSettings sends a GET to /settings with the escaped pos
 * id in the query and the token in the Authorization header. Both calls block on .Result and pass
 * the reply through Read. Read turns a non-success status into a null response plus that status,
 * and otherwise parses the body into ConnectResponse.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Resto.Front.Api.PelraBex.Properties;

namespace Resto.Front.Api.PelraBex
{
    /// <summary>
    /// The service's setup calls at the api_server address: a terminal's first connection with a
    /// code, and its settings fetched later with the token that connection gave.
    /// </summary>
    public static class YandexEdaClient
    {
        /// <summary>
        /// A single HttpClient is shared by every call in the class.
        /// </summary>
        static readonly HttpClient http = new HttpClient();

        public class ConnectResponse
        {
            public Dictionary<string, string> settings { get; set; }
            public string hash { get; set; }
            public string access_token { get; set; }
        }

        /// <summary>A status other than success comes back in error, with a null response.</summary>
        public static ConnectResponse Connect(string authCode, string organizationId, string terminalId, out HttpStatusCode? error)
        {
            // The anonymous object produces the JSON keys code, organization_id and terminal_id.
            var body = JsonConvert.SerializeObject(new { code = authCode, organization_id = organizationId, terminal_id = terminalId });
            // There is no try block here, so a network failure surfaces from .Result as an
            // AggregateException to the caller. GetSettings, by contrast, catches failures and
            // turns them into a message.
            var answer = http.PostAsync(Settings.Default.api_server.TrimEnd('/') + "/connect", new StringContent(body, Encoding.UTF8, "application/json")).Result;
            return Read(answer, out error);
        }

        public static ConnectResponse GetSettings(string token, string posId, out HttpStatusCode? status, out string error)
        {
            error = null;
            status = null;
            try
            {
                // A null pos id becomes an empty string, because Uri.EscapeDataString throws on
                // null.
                var request = new HttpRequestMessage(HttpMethod.Get, Settings.Default.api_server.TrimEnd('/') + "/settings?pos_id=" + Uri.EscapeDataString(posId ?? ""));
                // TryAddWithoutValidation sends the token exactly as given, with no scheme word
                // added in front of it.
                request.Headers.TryAddWithoutValidation("Authorization", token);
                var response = Read(http.SendAsync(request).Result, out status);
                // A reply of 401, for example, leaves status at 401, sets error to the message
                // text followed by "401", and returns a null response.
                if (status.HasValue)
                    error = "Ошибка получения настроек: " + (int)status.Value;
                return response;
            }
            catch (Exception e)
            {
                // GetBaseException unwraps the AggregateException thrown by .Result, so error gets
                // the inner message. In this case status stays null.
                error = e.GetBaseException().Message;
                return null;
            }
        }

        static ConnectResponse Read(HttpResponseMessage answer, out HttpStatusCode? error)
        {
            error = answer.IsSuccessStatusCode ? (HttpStatusCode?)null : answer.StatusCode;
            return error.HasValue ? null : JsonConvert.DeserializeObject<ConnectResponse>(answer.Content.ReadAsStringAsync().Result);
        }
    }
}
