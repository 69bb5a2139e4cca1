/*
 * Acts as the payment system registered under the YandexEda key. Pay shows a wait window on the UI
 * dispatcher and makes the order FastFood.CurrentOrder. It passes a freshly read copy of the order
 * to YandexSocket.ConvertToYandexOrder. It then polls FastFood.Paid every 100 ms until that is set
 * or the window closes, and reports a failure by throwing PaymentActionFailedException.
 * OnPaymentAdded sets the item to the full order sum, and the other members log, return a fixed
 * answer or do nothing.
 */
using System;
using System.Threading;
using System.Windows;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.PelraBex
{
    public class YandexPaymentProcessor : IPaymentProcessor
    {
        public string PaymentSystemKey { get; } = "YandexEda";
        public string PaymentSystemName { get; } = "YandexEda";

        /// <summary>
        /// A silent payment is allowed only when the payment context carries custom data.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            var customData = context.GetCustomData();
            PluginContext.Log.Info("Can pay silently: " + customData);
            if (String.IsNullOrEmpty(customData))
                return false;
            return true;
        }

        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager,
            IPaymentDataContext context)
        {
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId,
            Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer,
            IPaymentDataContext context)
        {
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier,
            IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager,
            IPaymentDataContext context)
        {
            // Passes the order's ResultSum for all three sums, with credentials from YandexSocket.
            // An order of 1250 gets an item of 1250, whatever amount was entered.
            operationService.ChangePaymentItemSum(order.ResultSum, order.ResultSum, order.ResultSum, paymentItem, order,
                YandexSocket.GetCredentials());

        }

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier,
            IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager,
            IPaymentDataContext context)
        {
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier,
            IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager,
            IPaymentDataContext context)
        {
            return false;
        }

        /// <summary>
        /// Blocks the calling thread until the payment is confirmed or the cashier closes the wait
        /// window. A normal return means paid; each other outcome throws
        /// PaymentActionFailedException.
        /// </summary>
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                PluginContext.Log.Info("Pay " + sum);

                WaitWindow waitWindow = null;
                bool close = false;
                try
                {
                    // Invoke waits until the window is shown on the UI thread. The Closing handler
                    // sets close, which ends the wait loop below.
                    Application.Current.Dispatcher.Invoke(delegate
                    {
                        waitWindow = new WaitWindow("Отмена");
                        waitWindow.Show();

                        waitWindow.Closing += (o, e) =>
                        {
                            close = true;
                        };
                    });


                    // The flag is cleared before the order becomes current and is sent, so a
                    // confirmation that arrives right after that is kept.
                    FastFood.Paid = false;
                    FastFood.CurrentOrder = order;

                    // The order is read again by id, and that copy, not the object Pay received,
                    // is passed on.
                    var newOrder = PluginContext.Operations.GetOrderById(order.Id);
                    YandexSocket.ConvertToYandexOrder(newOrder, pointOfSale);

                    // There is no time limit. For example, a confirmation 2.3 s in is seen at the
                    // next check, at most 100 ms later.
                    while (!close)
                    {
                        if (FastFood.Paid)
                        {
                            break;
                        }

                        Thread.Sleep(100);
                    }

                    if (!FastFood.Paid)
                        throw new PaymentActionFailedException("Заказ не оплачен", false);

                   
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error(ex.ToString());
                    // Every exception, including the one thrown just above, is logged and thrown
                    // again as PaymentActionFailedException with its message.
                    throw new PaymentActionFailedException(ex.Message, false);
                }
                finally
                {
                    // Cleared on every path, whether the payment succeeded, failed or threw.
                    FastFood.CurrentOrder = null;
                    Application.Current.Dispatcher.Invoke(delegate
                    {
                        // A window the cashier closed is already closing, so Close is called only
                        // when the loop ended on Paid.
                        if (!close)
                        {
                            waitWindow.Close();
                        }
                    });
                }
            }
            catch (PaymentActionFailedException)
            {
                // The payment's own failure passes out unchanged, without being wrapped again.
                throw;
            }
            catch (Exception e)
            {
                // A failure of the finally block replaces the payment's own result, so an order
                // that was not paid still fails here.
                PluginContext.Log.Error(e.ToString());
                if (!FastFood.Paid)
                    throw new PaymentActionFailedException(e.Message, false);
            }
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            // This only logs the sum; nothing is sent or waited for.
            PluginContext.Log.Info("Pay silently " + sum);
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager,
            IPaymentDataContext context)
        {
        }

       

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
        }
    }
}
