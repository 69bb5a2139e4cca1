using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.PelraBex.domain;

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

        public List<YandexEdaDishOrder> ListOrderProcess { get; } = new List<YandexEdaDishOrder>();
        public List<YandexDishOrderField> ListActual { get; } = new List<YandexDishOrderField>();

        /// <summary>Sends a command with its data as one message, the same way SendText does.</summary>
        Task SendCommandAsync(string command, object data)
        {
            SendText(JsonConvert.SerializeObject(new { command, data }));
            return Task.CompletedTask;
        }

        void SendToServer(object data) => SendText(JsonConvert.SerializeObject(data));

        void OnCreateOrder(dynamic data) => throw new NotImplementedException();

        public static void CreateOrderError(string text) => throw new NotImplementedException();
    }
}
