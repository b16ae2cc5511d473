/*
 * Runs the cashier dialogs that bind a loyalty guest to an order, show a guest's balance and
 * unbind the guest. The public entry points block on async dialog tasks with Wait() and log any
 * exception rather than rethrowing it. A card's Track2 text is looked up through
 * ApiClient.GetCyberGuest. Binding stores a fresh CustomData through CustomDataHandler. Unbinding
 * first cancels any remote order through OrderObserver.CancelOrder, then deletes the plugin
 * discount and the stored data.
 */
namespace Get.Front.WelteRix.Handlers
{
    using System;
    using System.Linq;
    using System.Net;
    using System.Threading.Tasks;

    using Api;
    using Properties;
    using Resto.Front.Api;
    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.Data.View;
    using Resto.Front.Api.UI;
    using Resto.Front.Api.Extensions;
    using Observers;

    using DTOs;

    internal class DialogHandler
    {
        private const string _source = "[DialogHandler]";

        public static void SearchClient((IOrder order, IOperationService operationService, IViewManager viewManager) tuple)
        {
            try
            {
                // Wait() delivers task exceptions wrapped in AggregateException; they are logged
                // through both Error and FullError and then swallowed.
                SearchClientDialog(tuple).Wait();
            }
            catch (Exception error)
            {
                LogHandler.LogPrinter.Error(_source, error);
                LogHandler.LogPrinter.FullError(_source, error);
            }
        }

        internal static void CheckBalance((IOrder order, IOperationService operationService, IViewManager viewManager) tuple)
        {
            try
            {
                CheckBalanceDialog(tuple).Wait();
            }
            catch (Exception error)
            {
                LogHandler.LogPrinter.Error(_source, error);
                LogHandler.LogPrinter.FullError(_source, error);
            }
        }

        private static async Task SearchClientDialog((IOrder order, IOperationService operationService, IViewManager viewManager) tuple)
        {
            // A BillTime value blocks binding, and the popup asks the cashier to cancel the
            // pre-check first.
            if (tuple.order.BillTime.HasValue)
            {
                tuple.viewManager.ShowOkPopup("WelteRix", "Отмените пречек перед добавлением гостя в заказ.");

                return;
            }

            ExtendedInputDialogSettings settings = new ExtendedInputDialogSettings()
            {
                EnableCardSlider = true,
                TabTitleBarcode = "Отсканируйте карту гостя"
            };

            // The as cast yields null for any result other than card input, such as a cancelled
            // dialog; without a Track2 value no search is made.
            var cardDialog = tuple.viewManager.ShowExtendedInputDialog("WelteRix",
                    "Введите номер телефона гостя или отсканируйте карту", settings) as CardInputDialogResult;

            var client = cardDialog != null && !string.IsNullOrEmpty(cardDialog.Track2)
                ? await SearchClient(tuple.viewManager, cardDialog.Track2)
                : null;

            // The new CustomData starts unpaid and has no remote order response, so
            // OrderObserver.CloseOrder will later send the order. Success requires that the data
            // can be read back under the order's key.
            if (client != null && CustomDataHandler.TryAddCustomData(new CustomData
            {
                OrderId = tuple.order.Id,
                UserId = client.Owner.Id,
                DiscountPercent = client.Discount,
                DiscountSum = string.Empty,
                BonusSum = string.Empty,
                OrderPaid = false,
                SendOrderResponse = null
            }))
            {
                tuple.viewManager.ShowOkPopup("WelteRix", $"Гость успешно привязан к заказу.");

                LogHandler
                    .LogPrinter
                    .Info($"Guest successfully added to order {tuple.order.Number} (id: {tuple.order.Id}).");

                tuple.operationService.AddNotificationMessage($"Гость {client.Owner.Firstname} успешно привязан к заказу {tuple.order.Number}!\n" +
                                                   $"Баланс: {client.Balance / 100} баллов. " +
                                                   $"Скидка: {client.Discount}%. " +
                                                   $"Процент кэшбека: {client.Cashback}", "WelteRix");
                return;
            }

            // Reached when the dialog was cancelled, the guest was not found, or the written data
            // could not be read back.
            LogHandler
                .LogPrinter
                .Error($"Failed to add guest to order {tuple.order.Number} (id: {tuple.order.Id}).");
        }

        /// <summary>
        /// Returns null for an unknown guest after a popup and a log entry, or on a WebException
        /// with no popup; any other exception reaches the caller's catch.
        /// </summary>
        private static async Task<CyberGuest> SearchClient(IViewManager vm, string cardNumber)
        {
            try
            {
                CyberGuest client = await ApiClient.GetCyberGuest(cardNumber, vm);

                if (client != null)
                {
                    return client;
                }

                vm.ShowOkPopup("WelteRix", "Не удалось найти гостя по номеру карты.");

                LogHandler.LogPrinter.Error($"Could not find guest by card number {cardNumber}.");

                return null;
            }
            catch (WebException)
            {
                return null;
            }
        }

        /// <summary>
        /// Only shows the guest's data: it does not touch the order and needs no bill check. A
        /// cancelled dialog ends silently, and an unknown guest gets only SearchClient's own popup.
        /// </summary>
        private static async Task CheckBalanceDialog((IOrder order, IOperationService operationService, IViewManager viewManager) tuple)
        {
            ExtendedInputDialogSettings settings = new ExtendedInputDialogSettings()
            {
                EnableCardSlider = true,
                TabTitleBarcode = "Отсканируйте карту гостя"
            };

            var cardDialog = tuple.viewManager.ShowExtendedInputDialog("WelteRix",
                "Отсканируйте карту или введите вручную", settings) as CardInputDialogResult;

            if (cardDialog == null || string.IsNullOrEmpty(cardDialog.Track2))
            {
                return;
            }

            var client = await SearchClient(tuple.viewManager, cardDialog.Track2);

            if (client == null)
            {
                return;
            }

            tuple.operationService.AddNotificationMessage($"Гость: {client.Owner.Firstname}.\n" +
                                               $"Баланс: {client.Balance / 100} баллов. " +
                                               $"Скидка: {client.Discount}%. " +
                                               $"Процент кэшбека: {client.Cashback}", "WelteRix");
        }

        /// <summary>
        /// The order of steps matters: the remote order is cancelled first, and if that fails the
        /// discount and stored data are kept, so the guest stays bound.
        /// </summary>
        public static void RemoveCyberGuest((IOrder order, IOperationService operationService, IViewManager viewManager) tuple)
        {
            try
            {
                if (tuple.order.BillTime.HasValue)
                {
                    tuple.viewManager.ShowOkPopup("WelteRix", "Отмените пречек перед отвязкой гостя в заказе.");

                    return;
                }

                if (!CustomDataHandler.TryGet(tuple.order.Id, out CustomData data))
                {
                    tuple.operationService.AddNotificationMessage($"В заказе {tuple.order.Number} отсутвует гость WelteRix", "WelteRix");

                    return;
                }

                // Only a positive remote OrderId needs cancelling; data without a send response is
                // unbound locally only.
                bool needCancel = data.SendOrderResponse != null && data.SendOrderResponse.OrderId > 0;
                // .Result blocks this call until the cancel request finishes.
                var cancelResult = needCancel ? OrderObserver.CancelOrder(tuple.order).Result : null;

                // CancelOrder also returns null when this order id was the last one it handled, or
                // when the id is in its cancelled list and the order is Deleted. Example: an
                // unbind whose cancel failed is retried for the same order with no other order
                // cancelled in between; the guard returns null without a new request and the flow
                // stops here.
                if (needCancel && cancelResult == null)
                {
                    tuple.viewManager.ShowOkPopup("WelteRix", "Не удалось отменить заказ на стороне CyberHouse. Гость не был отвязан от заказа.");

                    return;
                }

                // Only the first discount whose type id equals the plugin's discount type is
                // deleted.
                var discount = tuple.order.Discounts.FirstOrDefault(d => Equals(d.DiscountType.Id, WelteRixPlugin.DiscountType.Id));

                if (discount != null)
                {
                    tuple.operationService.DeleteDiscount(discount, tuple.order, WelteRixPlugin.Credentials);
                }

                CustomDataHandler.Remove(data.OrderId);

                tuple.operationService.AddNotificationMessage($"Гость успешно отвязан от заказа {tuple.order.Number}.", "WelteRix");
            }
            catch (Exception error)
            {
                LogHandler.LogPrinter.Error(_source, error);
                LogHandler.LogPrinter.FullError(_source, error);
            }
        }
    }
}
