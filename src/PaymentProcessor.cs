/*
 * Implements the payment type that spends a loyalty guest's bonuses from the SolraRen service.
 * OnPaymentAdded either reuses a stored remote order or sends a new one, reads the available
 * bonuses and shrinks the payment item to no more than the order total. Pay then reports the
 * bonuses spent and marks the order paid, while OnPaymentDeleting and ReturnPayment cancel the
 * remote order. State passes between these calls only through the CustomData record that
 * CustomDataHandler keeps under the front order id; its SendOrderResponse and OrderPaid fields
 * decide each branch. A failure while adding removes the payment item instead of leaving it on the
 * order.
 */
using System;
using System.Linq;
using Get.Common.Cache;
using Get.Front.WelteRix.Api;
using Get.Front.WelteRix.DTOs;
using Get.Front.WelteRix.Handlers;
using Get.Front.WelteRix.Observers;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using System.Net;

namespace Get.Front.WelteRix
{
    /// <inheritdoc />
    internal class PaymentProcessor : IPaymentProcessor
    {
        /// <summary>
        /// Source for logs.
        /// </summary>
        private const string _source = "[PaymentProcessor]";

        /// <inheritdoc />
        public string PaymentSystemKey => "WelteRix Payment";

        /// <inheritdoc />
        public string PaymentSystemName => "WelteRix";

        /// <inheritdoc />
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId,
            IPaymentDataContext context) => false;

        /// <inheritdoc />
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context)
        {
            // Checking the screen of an order. If the cashier tries to add this payment to the order in
            // the emergency order change screen, then we block this behavior.
            if (ScreenObserver.IsOrderEditScreen)
                throw new PaymentActionFailedException(
                    "Нельзя добавлять предоплаты типом оплаты WelteRix!");
        }

        /// <inheritdoc />
        public void Dispose()
        {
        }

        /// <inheritdoc />
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        /// <inheritdoc />
        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        /// <inheritdoc />
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier,
            IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager,
            IPaymentDataContext context)
        {
            // Holds the id of the remote order created by this call. It stays 0 until SendOrder
            // succeeds, so the catch handlers ask CancelOrderAfterAddedPayment to cancel remotely
            // only once such an order exists.
            var orderId = 0;

            try
            {
                // Without a CustomData record for the order there is no loyalty guest to price the
                // payment against. The cashier is told, and the item that was just added is
                // removed.
                if (!CustomDataHandler.TryGet(order.Id, out var customData))
                {
                    viewManager.ShowOkPopup("WelteRix",
                        $"Нельзя оплачивать заказы типом оплаты {PaymentSystemName} без привязанного к заказу гостя {PaymentSystemName}.");

                    operationService.DeletePaymentItem(paymentItem, order, WelteRixPlugin.Credentials);

                    return;
                }

                LogHandler
                    .LogPrinter
                    .Info(_source,
                        $"Try to pay by {PaymentSystemName} payment order with number {order.Number} ({order.Id}).");

                // Both values are filled by whichever branch below runs. The service gives bonuses
                // in hundredths, so each branch divides them by 100.
                decimal paymentBonus = 0;

                decimal newItemValue = 0;

                // Checking out in system SolraRen.
                if (customData.SendOrderResponse is
                        { OrderId: > 0, AvailableBonuses: > 0 and var bonusAmount } && !customData.OrderPaid)
                {
                    // Calculate a new item value of payment.
                    paymentBonus = (decimal)bonusAmount / 100;

                    // This branch reuses the response already stored for an unpaid remote order
                    // that still offers bonuses, so no new order is sent. For example,
                    // AvailableBonuses 1500 gives paymentBonus 15.00; with ResultSum 10 the item
                    // becomes 10, and with ResultSum 40 it becomes 15.
                    LogHandler
                        .LogPrinter
                        .Info(_source,
                            $"Get bonuses info about current client. Max bonuses to spent: {paymentBonus}");

                    operationService
                        .AddNotificationMessage(
                            $"Бонусы доступные к списанию для текущего заказа: {paymentBonus}",
                            PaymentSystemName);

                    // Calculate a new item value of payment.
                    // Payment bonus must be lower than or equal to total order amount.
                    newItemValue = order.ResultSum <= paymentBonus
                        ? order.ResultSum
                        : paymentBonus;

                    // Refresh order for handle 407 error.
                    order = PluginContext.Operations.GetOrderById(order.Id);

                    // Update sum of added payment.
                    operationService.ChangePaymentItemSum(newItemValue, 0, paymentBonus,
                        paymentItem, order, WelteRixPlugin.Credentials);

                    // Returning here skips the SendOrder path below, so the stored response is
                    // kept as it is.
                    return;
                }

                // Cancel the checkout in SolraRen system. This may happen if the cashier applied
                // and removed the payment in the same temporary order.
                if (customData.SendOrderResponse is { OrderId: > 0, AvailableBonuses: 0 })
                    if (OrderObserver.CancelOrder(order, false).Result == null)
                        throw new PaymentActionCancelledException();

                // Send a new order to create an order in SolraRen system.
                var response = ApiClient.SendOrder(new Order(order, customData.UserId), viewManager).Result;

                // A null response means SendOrder gave no usable answer. The item is removed and
                // the stored CustomData is left untouched, so the next attempt takes this same
                // path.
                if (response == null)
                {
                    viewManager.ShowOkPopup(PaymentSystemName,
                        $"Ошибка получения данных из сервиса SolraRen по заказу {order.Number}. " +
                        "Попробуйте еще раз.");
                    operationService.DeletePaymentItem(paymentItem, order, WelteRixPlugin.Credentials);

                    return;
                }

                // A copy carrying the new response replaces the stored record before any later
                // step. If a later step fails, the remote order can still be found in CustomData,
                // and Pay and OnPaymentDeleting can address it.
                customData = new CustomData(customData)
                {
                    SendOrderResponse = response,
                };

                CustomDataHandler.AddOrUpdate(customData);

                // Save id of SolraRen order in variable for cancelling order at a error.
                orderId = response.OrderId;

                // Calculate a new item value of payment.
                paymentBonus = (decimal)response.AvailableBonuses / 100;

                LogHandler
                    .LogPrinter
                    .Info(_source,
                        $"Get bonuses info about current client. Max bonuses to spent: {paymentBonus}");

                // This applies the same cap as the reuse branch. The payment is only resized here;
                // the bonuses are spent later, in Pay.
                operationService
                    .AddNotificationMessage(
                        $"Бонусы, доступные к списанию для текущего заказа: {paymentBonus}",
                        PaymentSystemName);

                // Calculate a new item value of payment.
                // Payment bonus must be lower than or equal to total order amount.
                newItemValue = order.ResultSum <= paymentBonus
                    ? order.ResultSum
                    : paymentBonus;

                // Update sum of added payment.
                operationService.ChangePaymentItemSum(newItemValue, 0, paymentBonus,
                    paymentItem, order, WelteRixPlugin.Credentials);
            }
            catch (PermissionDeniedException ex)
            {
                // Permission failures are shown to the cashier and raised again as
                // PaymentActionFailedException. Unlike the other handlers, this one does not
                // delete the payment item.
                operationService.AddErrorMessage(
                    "У сотрудника с указанным в конфигурационном файле пин-кодом недостаточно прав для " +
                    $"работы с типом оплаты. Добавьте права сотруднику и попробуйте еще раз.",
                    PaymentSystemName);

                // The short error log gets the inner exception when there is one, and the full
                // exception is logged separately.
                LogHandler.LogPrinter.Error(_source, ex.InnerException ?? ex);
                LogHandler.LogPrinter.FullError(_source, ex);

                throw new PaymentActionFailedException();
            }
            catch (PaymentActionCancelledException)
            {
                // Reached when cancelling a stale remote order, one stored with zero bonuses,
                // returns null. The item is removed and nothing is rethrown, so the add ends
                // without raising a failure.
                viewManager.ShowOkPopup(PaymentSystemName,
                    "Не удалось отменить оплаченный заказ. Проверьте подключение к интернету и " +
                    "повторите попытку снова.");

                operationService.DeletePaymentItem(paymentItem, order, WelteRixPlugin.Credentials);
            }
            catch (WebException ex)
            {
                LogHandler.LogPrinter.Error(_source, ex.InnerException ?? ex);
                LogHandler.LogPrinter.FullError(_source, ex);

                // Network errors and all other exceptions take the same route: they are logged,
                // then undone through CancelOrderAfterAddedPayment using whatever orderId had been
                // recorded.
                CancelOrderAfterAddedPayment(order, viewManager, operationService, paymentItem, orderId);
            }
            catch (Exception ex)
            {
                LogHandler.LogPrinter.Error(_source, ex.InnerException ?? ex);
                LogHandler.LogPrinter.FullError(_source, ex);

                CancelOrderAfterAddedPayment(order, viewManager, operationService, paymentItem, orderId);
            }
        }

        /// <summary>
        /// Cancel the order and show message to cashier.
        /// </summary>
        public void CancelOrderAfterAddedPayment(IOrder order, IViewManager viewManager,
            IOperationService operationService, IPaymentItem paymentItem, int orderId)
        {
            // CustomData is read first so the log below can name the stored order. The remote
            // cancel on the next step runs only when orderId is positive, and it blocks on the
            // task's Result.
            var isSendOrderData = CustomDataHandler.TryGet(order.Id, out var customData)
                && customData != null;

            // With orderId 0 no cancel is attempted and cancelData stays null, which the warning
            // below logs with the failed-cancel text.
            var cancelData = orderId > 0
                ? OrderObserver.CancelOrder(order, false).Result
                : null;

            // Try delete CustomData object for look this in other places.
            // It is necessary for double protection.
            if (isSendOrderData)
            {
                // The record is written back with the discount and bonus sums emptied and the
                // response cleared. On the next attempt, OnPaymentAdded then takes the SendOrder
                // path.
                CustomDataHandler.TryAddCustomData(new CustomData(customData)
                {
                    DiscountSum = string.Empty,
                    BonusSum = string.Empty,
                    SendOrderResponse = null,
                });

                LogHandler.LogPrinter.Warn(_source, cancelData == null
                    ? $"Failed cancel order {order.Number} ({order.Id}) with id {customData.OrderId}"
                    : $"Order {order.Number} ({order.Id}) canceled in SolraRen service.");
            }

            // The popup and the item removal happen whether or not custom data existed and whether
            // or not the remote cancel succeeded.
            viewManager.ShowOkPopup(PaymentSystemName,
                "Ошибка, при попытке отправить заказ в SolraRen. Попробуйте еще раз.");

            operationService.DeletePaymentItem(paymentItem, order,
                WelteRixPlugin.Credentials);
        }

        /// <inheritdoc />
        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier,
            IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager,
            IPaymentDataContext context)
        {
            // There is something remote to undo only when a record exists, holds a positive remote
            // order id, and has already been marked paid by Pay. An unpaid remote order is left as
            // it is.
            if (!CustomDataHandler.TryGet(order.Id, out var customData))
                return;

            if (customData.SendOrderResponse == null
                || customData.SendOrderResponse.OrderId <= 0
                || !customData.OrderPaid) return;

            // If the remote cancel fails, the record keeps OrderPaid true and only an error
            // message is shown. Nothing is thrown, so the deletion goes ahead.
            if (OrderObserver.CancelOrder(order, false).Result == null)
            {
                PluginContext.Operations.AddErrorMessage(
                    "Не удалось отменить заказ в SolraRen. Проверьте подключение к интернету.",
                    PaymentSystemName);
                return;
            }

            // Clearing the response and OrderPaid makes a later OnPaymentAdded send a new order
            // and lets Pay run again.
            CustomDataHandler.AddOrUpdate(new CustomData(customData)
            {
                SendOrderResponse = null,
                OrderPaid = false,
            });

            PluginContext.Operations.AddWarningMessage(
                "Заказ был отменен в SolraRen после удаления типа оплаты. Так как ранее он был оплачен.",
                PaymentSystemName);
        }

        /// <inheritdoc />
        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier,
            IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager,
            IPaymentDataContext context) => false;

        /// <inheritdoc />
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager,
            IPaymentDataContext context)
        {
            // Any failure inside, including a null response, is turned into
            // PaymentActionFailedException with a message for the cashier.
            try
            {
                // Pay for order in SolraRen system if customData object with bonus data exist.
                if (!CustomDataHandler.TryGet(order.Id, out var customData) || customData.OrderPaid)
                    return;

                // Adds up every payment of this plugin's payment type on the order, not just the
                // item passed in. A null Payments collection gives 0.
                var bonusSum =
                    order.Payments?.Where(p => p.Type.Id == WelteRixPlugin.PaymentType.Id).Select(p => p.Sum)
                        ?.Sum() ?? 0;

                // Bonuses are sent in hundredths and truncated by the int cast, so a bonusSum of
                // 12.345 becomes 1234.
                var response = ApiClient.OrderPay(new OrderPay
                {
                    OrderId = customData.SendOrderResponse.OrderId,
                    Bonuses = (int)(bonusSum * 100),
                },
                    viewManager).Result;

                if (response == null)
                    throw new Exception("Error order pay.");

                // Setting OrderPaid makes a repeated Pay return early and lets OnPaymentDeleting
                // cancel the remote order. BonusSum keeps the paid amount as text.
                CustomDataHandler.AddOrUpdate(new CustomData(customData)
                {
                    OrderPaid = true,
                    BonusSum = bonusSum.ToString(),
                });

                operationService.AddNotificationMessage(
                    $"Оплата заказа {order.Number} успешно отправлена в SolraRen.", PaymentSystemName);
            }
            catch (Exception ex)
            {
                LogHandler.LogPrinter.Error(_source, ex.InnerException ?? ex);
                LogHandler.LogPrinter.FullError(_source, ex);

                throw new PaymentActionFailedException("Не удалось оплатить заказ в SolraRen.");
            }
        }

        /// <inheritdoc />
        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        /// <inheritdoc />
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Declared outside the try so the catch can show the order number. The number prints
            // empty when the order was never found.
            IOrder order = null;

            try
            {
                // With no order id, or when the order cannot be found, the method returns without
                // a message and cancels nothing.
                if (orderId == null)
                    return;

                // Getting order for return methods.
                order = PluginContext.Operations.TryGetOrderById(orderId.Value);

                if (order == null)
                    return;

                // Cancels with the second argument true, whereas the other callers pass false. A
                // null result is turned into an exception so the catch reports it.
                if (OrderObserver.CancelOrder(order, true).Result == null)
                    throw new Exception("Failed cancelled order.");
            }
            catch (Exception ex)
            {
                LogHandler.LogPrinter.Error(_source, ex.InnerException ?? ex);
                LogHandler.LogPrinter.FullError(_source, ex);

                PluginContext.Operations.AddErrorMessage(
                    $"Не удалось отменить заказ {order?.Number} в SolraRen.",
                    PaymentSystemName);

                // After the cashier message, the failure is raised to the caller as
                // PaymentActionFailedException.
                throw new PaymentActionFailedException("Не удалось отменить заказ в SolraRen.");
            }
        }

        /// <inheritdoc />
        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        /// <inheritdoc />
        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId,
            IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
        }
    }
}
