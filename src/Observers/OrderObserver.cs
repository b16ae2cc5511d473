/*
 * Syncs front orders with a remote order service reached through ApiClient. CloseOrder sends and
 * pays the order of a bound guest, and CancelOrder cancels the remote order behind the stored
 * SendOrderResponse. Both read and rewrite the per-order CustomData through CustomDataHandler. The
 * async void handlers catch every exception themselves, since no caller awaits them. CancelOrder
 * keeps static state across calls: the last order id it handled and a list of orders it cancelled.
 */
using Get.Front.WelteRix.Api;
using Get.Front.WelteRix.DB;
using Get.Front.WelteRix.DTOs;
using Get.Front.WelteRix.Handlers;
using Get.Front.WelteRix.Properties;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Get.Front.WelteRix.Observers
{
    internal class OrderObserver
    {
        private const string _source = "[OrderObserver]";

        private static readonly List<Guid> CanceledOrders = new List<Guid>();
        /// <summary>
        /// Holds only the most recent id, so it blocks an immediate repeat for one order, not every
        /// repeat.
        /// </summary>
        private static Guid _processedCanceledOrderId;

        internal static async void CancelBillOrder(IOrder order)
        {
            try
            {
                var result = await CancelOrder(order);

                // The notice is shown only while ScreenObserver reports a screen that is neither
                // order edit nor payment.
                if (ScreenObserver.IsNotOrder && result != null)
                {
                    PluginContext.Operations.AddNotificationMessage($"Заказ {order.Number} был отменен в CyberHouse.", "WelteRix");
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Got exception in CancelBillOrder", e);
            }
        }

        internal static async void OnOrderCancelled(IOrder order)
        {
            try
            {
                await CancelOrder(order, true);
            }
            catch (Exception error)
            {
                LogHandler.LogPrinter.Error($"Failed cancel order {order.Number} ({order.Id})");
                LogHandler.LogPrinter.Error(error);
                LogHandler.LogPrinter.FullError(_source, error);
            }
        }

        internal static async Task<OrderIdData> CancelOrder(IOrder order, bool isCancelIikoOrder = false)
        {
            // The guard is set before any other check, so a repeat call returns null even when the
            // first call had nothing to do or failed. Example: CancelOrder(A) followed by
            // CancelOrder(A) gives null the second time, while A, B, A lets the third call
            // through.
            if (_processedCanceledOrderId == order.Id)
            {
                return null;
            }

            _processedCanceledOrderId = order.Id;

            if (!CustomDataHandler.TryGet(order.Id, out var data) || data.SendOrderResponse == null || data.SendOrderResponse.OrderId == 0)
            {
                return null;
            }

            // An order that was already cancelled here and is now deleted is not sent again.
            if (CanceledOrders.Contains(order.Id) && order.Status == OrderStatus.Deleted)
            {
                return null;
            }

            var cancelResult = await ApiClient.OrderCancel(new OrderIdData(data.SendOrderResponse.OrderId));

            // A non-positive OrderId in the reply counts as failure, and the local and remote ids
            // are recorded as a FailedOrder in OrdersDb.
            if (cancelResult.OrderId <= 0)
            {
                LogHandler.LogPrinter.Error($"Failed cancel order {order.Number} ({order.Id}) with ExternalId: {data.SendOrderResponse.OrderId}");

                OrdersDb.AddFailedCloseOrder(new FailedOrder(order.Id, data.SendOrderResponse.OrderId));

                return null;
            }

            CanceledOrders.Add(order.Id);

            // Cancelling the front order unbinds the guest. Otherwise the guest stays and only the
            // send response is cleared, so a later CloseOrder sends the order again.
            if (isCancelIikoOrder)
            {
                CustomDataHandler.Remove(order.Id);
                PluginContext.Operations.AddNotificationMessage($"Заказ {order.Number} был отменен в CyberHouse. Гость отвязан от заказа.", "WelteRix");
            }
            else
            {
                CustomDataHandler.AddOrUpdate(new CustomData(data) { SendOrderResponse = null });
            }

            LogHandler.LogPrinter.Info($"Order {order.Number} ({order.Id}) with ExternalId '{data.SendOrderResponse.OrderId}' canceled.");

            return cancelResult;
        }

        public static async void CloseOrder(IOrder order)
        {
            try
            {
                // There is nothing to do for orders without a bound guest or orders already marked
                // paid.
                if (!CustomDataHandler.TryGet(order.Id, out CustomData data) || data.OrderPaid)
                {
                    return;
                }

                // .Result blocks on the send; an existing positive remote id is reused instead.
                if (data.SendOrderResponse == null || data.SendOrderResponse.OrderId <= 0)
                {
                    data.SendOrderResponse = ApiClient.SendOrder(new Order(order, data.UserId)).Result;
                }

                if (data.SendOrderResponse == null)
                {
                    PluginContext.Operations.AddErrorMessage($"Не удалось отправить заказ {order.Number} в CyberHouse.", "WelteRix");

                    return;
                }

                var payResult = await ApiClient.OrderPay(new OrderPay()
                {
                    OrderId = data.SendOrderResponse.OrderId,
                    Bonuses = 0,
                });

                // Nothing is written to custom data unless payment succeeds, so after a failed
                // payment the remote id obtained above is not kept and a later call sends the
                // order again.
                if (payResult != null)
                {
                    CustomDataHandler.AddOrUpdate(new CustomData(data) { OrderPaid = true });
                }
                else
                {
                    PluginContext.Operations.AddErrorMessage($"Не удалось отправить заказ {order.Number} в CyberHouse.", "WelteRix");
                }
            }
            catch (Exception error)
            {
                LogHandler.LogPrinter.Error(error);
                LogHandler.LogPrinter.FullError(_source, error);
            }
        }
    }
}
