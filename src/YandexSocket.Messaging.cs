using System.Threading.Tasks;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.PelraBex
{
    public partial class YandexSocket
    {
        /// <summary>The cashier currently logged in, as the senders report it.</summary>
        public class Session
        {
            public IUser CurrentStaff => GetCredentials().User;
        }

        Session session = new Session();

        /// <summary>Sends a command with its data as one message, the same way SendText does.</summary>
        Task SendCommandAsync(string command, object data)
        {
            SendText(JsonConvert.SerializeObject(new { command, data }));
            return Task.CompletedTask;
        }

        internal void SendToServer(object data) => SendText(JsonConvert.SerializeObject(data));

        /// <summary>The socket made last; the menu and order handlers answer the service through it.</summary>
        internal static YandexSocket Instance { get; private set; }

        /// <summary>Answers a service message of the type, with its request id.</summary>
        internal static void Answer(string type, int request_id, object data) => Instance.SendToServer(new { type, request_id, data });
    }
}
