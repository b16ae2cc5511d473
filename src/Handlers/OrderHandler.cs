/*
 * Applies the plugin's loyalty discount to a host order and resyncs that order with an external
 * service before the payment screen or the bill. Both entry points check the bill state and the
 * per-order custom data, then block on TryApplyDiscountForOrderAsync. That method calls
 * TryApplyDiscount, which calls ApplyDiscount to replace the discount; it then cancels any
 * previously sent external order and sends the current one. Per-order state is shared through
 * CustomDataHandler: the discount percent and user id are read from it, and the applied sum and
 * send response are written back. The entry points throw OperationCanceledException to block the
 * host operation.
 */
using Get.Front.WelteRix.Api;
using Get.Front.WelteRix.DTOs;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Get.Front.WelteRix.Handlers
{
    internal class OrderHandler
    {
        /// <summary>
        /// Source tag used by the log calls that take one.
        /// </summary>
        private const string _source = "[OrderHandler]";

        /// <summary>
        /// Runs synchronously and blocks on the async work, so an OperationCanceledException, from
        /// the bill check or from a failed cancel or send, reaches the host's navigation call and
        /// blocks the screen change.
        /// </summary>
        internal static void TryApplyDiscountBeforeScreenChange((IOrder order, IPointOfSale pointOfSale, IOperationService operationService, IViewManager viewManager, INavigatingToPaymentScreenOperationContext context) tuple)
        {
            try
            {
                // Orders with no custom data entry are left untouched, and navigation proceeds.
                if (!CustomDataHandler.TryGet(tuple.order.Id, out CustomData customData))
                    return;

                // A printed bill with no successful send (a missing response or an OrderId ≤ 0)
                // blocks navigation with a message for the operator.
                if (tuple.order.BillTime != null)
                {
                    if (customData?.SendOrderResponse == null || customData.SendOrderResponse.OrderId <= 0)
                    {
                        LogHandler.LogPrinter.Warn($"The discount cannot be applied after printing the bill cheque. Order {tuple.order.Number} (id: {tuple.order.Id}).");
                        throw new OperationCanceledException("Нельзя применить скидку после печати пречека. Отмените пречек, чтобы применилась скидка.");
                    }
                }

                // A printed bill that already has a stored send response passes through unchanged;
                // the discount is reapplied only on unbilled orders.
                if (tuple.order.BillTime != null)
                    return;

                // GetAwaiter().GetResult() rethrows the original exception instead of an
                // AggregateException, so an OperationCanceledException from a failed cancel or
                // send reaches the rethrow below unchanged. The false result is not checked, so a
                // failed discount application does not block navigation.
                TryApplyDiscountForOrderAsync((tuple.order, tuple.operationService, tuple.viewManager)).GetAwaiter().GetResult();
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogHandler.LogPrinter.Error(ex);
                LogHandler.LogPrinter.FullError(_source, ex);
            }
        }
        /// <summary>
        /// Runs before bill printing; throwing OperationCanceledException blocks the bill. An order
        /// that is already billed only gets a popup and is not blocked.
        /// </summary>
        internal static void TryApplyDiscountBeforeBill((IOrder order, IUser user, IOperationService operationService, IViewManager viewManager) tuple)
        {
            try
            {
                if (tuple.order.BillTime != null)
                {
                    tuple.viewManager.ShowErrorPopup("Не удалось применить скидку перед печатью пречека. Отмените пречек и распечатайте его повторно.");
                    return;
                }
                // Orders last changed on another terminal are skipped.
                var terminal = PluginContext.Operations.GetHostTerminal();
                if (tuple.order.LastChangedTerminalId != terminal.Id)
                    return;

                if (!CustomDataHandler.TryGet(tuple.order.Id, out CustomData customData))
                    return;

                // .Result wraps every exception from the async work in an AggregateException,
                // including the OperationCanceledException thrown for a failed cancel or send. The
                // first catch therefore replaces those messages with the generic one.
                if (!TryApplyDiscountForOrderAsync((tuple.order, tuple.operationService, tuple.viewManager)).Result)
                    throw new OperationCanceledException("Не удалось применить скидку. Попробуйте еще раз.");
            }
            catch (AggregateException ex)
            {
                LogHandler.LogPrinter.Error(ex);
                LogHandler.LogPrinter.FullError(_source, ex);
                throw new OperationCanceledException("Произошла одна или несколько ошибок в процессе применения скидок. Проверьте интернет подключение или обратитесь в техническую поддержку.");
            }
            catch (TaskCanceledException ex)
            {
                LogHandler.LogPrinter.Error(ex);
                LogHandler.LogPrinter.FullError(_source, ex);
                throw new OperationCanceledException("Произошла одна или несколько ошибок в процессе применения скидок. Проверьте интернет подключение или обратитесь в техническую поддержку.");
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogHandler.LogPrinter.Error(ex);
                LogHandler.LogPrinter.FullError(_source, ex);
                throw new OperationCanceledException(ex.Message);
            }
        }
        /// <summary>
        /// Replaces the discount, then resyncs the external order. discountAlreadyAdded is read
        /// before the change, so the success notification appears only when the discount is first
        /// added, not on each reapplication.
        /// </summary>
        private static async Task<bool> TryApplyDiscountForOrderAsync((IOrder order, IOperationService operationService, IViewManager viewManager) tuple)
        {
            bool discountAlreadyAdded = tuple.order.AppliedDiscounts.Any(d => d.Discount.DiscountType.Id == WelteRixPlugin.DiscountType.Id);

            if (!TryApplyDiscount((tuple.order, tuple.operationService, tuple.viewManager)))
            {
                tuple.operationService.AddErrorMessage($"Не удалось применить скидку к заказу {tuple.order.Number}", "WelteRix");
                return false;
            }

            // The order is re-read so the data sent includes the discount just added.
            tuple.order = PluginContext.Operations.GetOrderById(tuple.order.Id);

            // Custom data is re-read because TryApplyDiscount replaced the entry with a copy
            // holding the new DiscountSum.
            CustomDataHandler.TryGet(tuple.order.Id, out CustomData customData);

            // The previously sent external order, identified by its stored OrderId, is cancelled
            // before the new send. If the cancel fails, nothing is sent and the old response stays
            // stored.
            if (customData.SendOrderResponse != null)
            {
                var orderResponse = await ApiClient.OrderCancel(new OrderIdData(customData.SendOrderResponse.OrderId), tuple.viewManager);
                if (orderResponse == null)
                    throw new OperationCanceledException("Не удалось отменить заказ в CyberHouse. Попробуйте еще раз");
            }

            // UserId from the custom data goes with the order. The new response replaces the old
            // one through a copy of the custom data, which keeps the other fields.
            var sendOrderResponse = await ApiClient.SendOrder(new Order(tuple.order, customData.UserId), tuple.viewManager);
            if (sendOrderResponse == null)
                throw new OperationCanceledException("Не удалось отправить заказ в CyberHouse. Попробуйте еще раз");

            CustomDataHandler.AddOrUpdate(new CustomData(customData) { SendOrderResponse = sendOrderResponse });

            if (!discountAlreadyAdded)
                PluginContext.Operations.AddNotificationMessage($"Скидка успешно применена к заказу {tuple.order.Number}", "WelteRix");

            return true;
        }
        /// <summary>
        /// Spreads the percent across lines: each non-deleted product item gets Price × Amount ×
        /// percent / 100, unrounded. For example, 150 × 2 at 10% gives 30. Other root item kinds
        /// are skipped, and false means no eligible item was found.
        /// </summary>
        internal static bool TryGetDiscountItems(IReadOnlyList<IOrderRootItem> orderProductItems, CustomData customData, out List<(Guid itemId, decimal discountSum)> discountItems)
        {
            discountItems = new List<(Guid itemId, decimal discountSum)>();
            foreach (var orderItem in orderProductItems)
            {
                if (orderItem is IOrderProductItem orderProductItem && !orderItem.Deleted)
                {
                    discountItems.Add((orderItem.Id, orderProductItem.Price * orderProductItem.Amount * ((decimal)customData.DiscountPercent / 100)));
                }
            }
            return discountItems.Count > 0;
        }
        /// <summary>
        /// Captures the current loyalty discount from the order passed in, applies the new one,
        /// then stores the resulting applied sum as a string in custom data. Any exception is
        /// logged and returned as false.
        /// </summary>
        private static bool TryApplyDiscount((IOrder order, IOperationService operationService, IViewManager viewManager) tuple)
        {
            try
            {
                Guid orderId = tuple.order.Id;

                CustomDataHandler.TryGet(tuple.order.Id, out CustomData customData);

                IDiscountItem currentDiscount = tuple.order.Discounts.FirstOrDefault(d => d.DiscountType.Id == WelteRixPlugin.DiscountType.Id);

                // The order is re-read by id so ApplyDiscount works on its latest state.
                tuple.order = PluginContext.Operations.GetOrderById(orderId);

                if (!ApplyDiscount(tuple, currentDiscount))
                    return false;

                tuple.order = PluginContext.Operations.GetOrderById(orderId);

                // The applied discount is read back from a fresh fetch, and its DiscountSum is
                // what gets recorded.
                IAppliedDiscountItem appliedDiscount = tuple.order.AppliedDiscounts.FirstOrDefault(d => d.Discount.DiscountType.Id == WelteRixPlugin.DiscountType.Id);

                CustomDataHandler.AddOrUpdate(new CustomData(customData) { DiscountSum = appliedDiscount.DiscountSum.ToString() });

                return true;
            }
            catch (Exception ex)
            {
                LogHandler.LogPrinter.Error(_source, ex.InnerException ?? ex);
                LogHandler.LogPrinter.FullError(_source, ex);
                return false;
            }
        }

        /// <summary>
        /// Replaces any existing loyalty discount with a flexible sum equal to percent of FullSum,
        /// rounded to 2 places; e.g. 1234.56 × 7% = 86.4192 → 86.42. A concurrent change of the
        /// order is retried once.
        /// </summary>
        private static bool ApplyDiscount((IOrder order, IOperationService operationService, IViewManager viewManager) tuple, IDiscountItem currentDiscount = null, bool retried = false)
        {
            try
            {
                // The old discount is deleted first so the new sum replaces it rather than adding
                // to it. If the new sum then comes out zero, the order is left with no loyalty
                // discount.
                if (currentDiscount != null)
                    tuple.operationService.DeleteDiscount(currentDiscount, tuple.order, WelteRixPlugin.Credentials);

                CustomDataHandler.TryGet(tuple.order.Id, out CustomData customData);

                decimal discountSum = decimal.Round(tuple.order.FullSum * ((decimal)customData.DiscountPercent / 100), 2);

                // A zero sum returns false without adding an item. This happens at 0%, on an empty
                // order, or when rounding makes it zero: 0.04 × 10% = 0.004 → 0.00.
                if (discountSum == decimal.Zero)
                {
                    LogHandler.LogPrinter.Warn("Discount sum is 0, discount item don't be apply to order!");
                    return false;
                }

                // The order is re-fetched after the delete so the add is made against the updated
                // order.
                tuple.order = PluginContext.Operations.GetOrderById(tuple.order.Id);

                tuple.operationService.AddFlexibleSumDiscount(discountSum, WelteRixPlugin.DiscountType, tuple.order, WelteRixPlugin.Credentials);

                return true;
            }
            catch (EntityModifiedException ex) when (!retried)
            {
                LogHandler.LogPrinter.Error(_source, ex.InnerException ?? ex);
                LogHandler.LogPrinter.FullError(_source, ex);

                Thread.Sleep(2000);
                tuple.order = PluginContext.Operations.GetOrderById(tuple.order.Id);
                return ApplyDiscount(tuple, tuple.order.Discounts.FirstOrDefault(d => d.DiscountType.Id == WelteRixPlugin.DiscountType.Id), true);
            }
            catch (ArgumentOutOfRangeException ex) when (ex.Message.Contains("doesn't fit for the currency settings"))
            {
                LogHandler.LogPrinter.Error(_source, ex.InnerException ?? ex);

                if (Properties.Settings.Default.FullLog)
                    LogHandler.LogPrinter.FullError(_source, ex);

                CustomDataHandler.TryGet(tuple.order.Id, out CustomData customData);

                tuple.order = PluginContext.Operations.GetOrderById(tuple.order.Id);

                decimal discountSum = decimal.Round(tuple.order.FullSum * ((decimal)customData.DiscountPercent / 100));

                if (discountSum == decimal.Zero)
                {
                    LogHandler.LogPrinter.Warn("Discount sum is 0, discount item don't be apply to order!");
                    return false;
                }

                tuple.order = PluginContext.Operations.GetOrderById(tuple.order.Id);

                tuple.operationService.AddFlexibleSumDiscount(discountSum, WelteRixPlugin.DiscountType, tuple.order, WelteRixPlugin.Credentials);

                return true;
            }
            catch (PermissionDeniedException ex)
            {
                tuple.operationService.AddErrorMessage($"У сотрудника с указанным в конфигурационном файле пин-кодом недостаточно прав для применения скидки. Добавьте права сотруднику и попробуйте еще раз.", "WelteRix");
                LogHandler.LogPrinter.Error(_source, ex.InnerException ?? ex);
                LogHandler.LogPrinter.FullError(_source, ex);
                return false;
            }
            catch (Exception ex)
            {
                LogHandler.LogPrinter.Error(_source, ex.InnerException ?? ex);
                LogHandler.LogPrinter.FullError(_source, ex);
                return false;
            }
        }
    }
}
