using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.PelraBex.domain;

namespace Resto.Front.Api.PelraBex
{
    public partial class YandexSocket
    {
        /// <summary>The cashier currently logged in, as the senders report it.</summary>
        public class Session
        {
            public IUser CurrentStaff => throw new NotImplementedException();
        }

        Session session = new Session();

        public List<YandexEdaDishOrder> ListOrderProcess { get; } = new List<YandexEdaDishOrder>();
        public List<YandexDishOrderField> ListActual { get; } = new List<YandexDishOrderField>();

        Task SendCommandAsync(string command, object data) => throw new NotImplementedException();

        void SendToServer(object data) => throw new NotImplementedException();

        void OnCreateOrder(dynamic data) => throw new NotImplementedException();

        public static void CreateOrderError(string text) => throw new NotImplementedException();
    }
}
