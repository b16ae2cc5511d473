/*
 * Boots the WelteRix plugin inside the iikoFront host. The constructor registers a payment
 * processor, three order-screen buttons and the screen and billing subscriptions, then checks the
 * PIN, the configured discount, the API settings and the payment type, and stops the plugin at the
 * first failure. The check properties also load data: they fill the static Credentials,
 * DiscountType and PaymentType fields that other code reads. After the checks pass it opens the
 * order database, removes old tracked orders, creates the API client and watches tracked orders
 * for bill cancellation, deletion and closing. Each of these is added to one CompositeDisposable,
 * which Dispose releases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Get.Front.WelteRix.Api;
using Get.Front.WelteRix.DB;
using Get.Front.WelteRix.Handlers;
using Get.Front.WelteRix.Observers;
using Get.Front.WelteRix.Timers;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;
using static Resto.Front.Api.PluginContext;

namespace Get.Front.WelteRix
{
    /// <summary>
    /// The class does all startup in its constructor, and Dispose releases whatever was collected
    /// in _subs by that point.
    /// </summary>
    [PluginLicenseModuleId(21016318)]
    class WelteRixPlugin : IFrontPlugin
    {
        #region Properties

        /// <summary>
        /// A single static instance serves two purposes: it is registered with the host as the
        /// payment system, and its PaymentSystemKey selects the payment type in PaymentCreated.
        /// </summary>
        private static PaymentProcessor _paymentProcessor = new PaymentProcessor();

        /// <summary>
        /// Passed as the source of every error message this class shows to the user.
        /// </summary>
        public const string Sender = "WelteRix";
        public const string CustomDataKey = "WelteRixData";

        /// <summary>
        /// Null until PinCorrect authenticates successfully; public so other code can act under
        /// this user.
        /// </summary>
        public static ICredentials Credentials;

        /// <summary>
        /// Set by DiscountCreated, which leaves it null when no discount matches the configured
        /// DiscountId.
        /// </summary>
        public static IDiscountType DiscountType;
        
        /// <summary>
        /// Set by PaymentCreated to the first enabled, visible payment type of the plugin's payment
        /// system, or null.
        /// </summary>
        public static IPaymentType PaymentType;
        
        private static CompositeDisposable _subs;

        /// <summary>
        /// Starts false, so order-change handling is active until a CafeSessionClosing notification
        /// arrives.
        /// </summary>
        private bool _cafeSessionIsClosed;

        /// <summary>
        /// Queries the host settings on every access rather than caching the value.
        /// </summary>
        private static bool IsMainTerminal =>
            Operations.GetHostTerminalSettings().IsMainTerminal;

        /// <summary>
        /// Проверка, что скидка настроена корректно
        /// </summary>
        private bool DiscountCorrect => !DiscountType.Deleted
                                  && DiscountType.IsActive
                                  && DiscountType.CanApplyManually
                                  && DiscountType.CanApplySelectively
                                  && DiscountType.DiscountByFlexibleSum
                                  && DiscountType.CanApplyByDiscountCard
                                  && !DiscountType.IsAutomatic
                                  && !DiscountType.CanApplyByCardNumber;
        
        /// <summary>
        /// Проверка, что настройки для подключения корректные
        /// </summary>
        private bool ApiSettingsCorrect =>
            !string.IsNullOrEmpty(Properties.Settings.Default.EndPoint)
            && !string.IsNullOrEmpty(Properties.Settings.Default.Token);

        /// <summary>
        /// Проверка, что пин код карректный
        /// </summary>
        private static bool PinCorrect
        {
            // Reading this property has a side effect: a successful read replaces Credentials.
            get
            {
                try
                {
                    if (string.IsNullOrEmpty(Properties.Settings.Default.UserPin))
                        return false;

                    // Any exception thrown while authenticating is caught below and reported as an
                    // incorrect PIN.
                    Credentials = Operations.AuthenticateByPin(Properties.Settings.Default.UserPin);

                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Проверка, что скидка создана
        /// </summary>
        private static bool DiscountCreated
        {
            get
            {
                // A null discount list from the host is treated the same as no match.
                DiscountType = Operations.GetDiscountTypes()
                    ?.FirstOrDefault(d => d.Id == Properties.Settings.Default.DiscountId);

                if (DiscountType != null)
                    return true;

                // On a miss, the discounts that would qualify are logged so that a valid Id can be
                // copied into the settings.
                WriteDiscountsToLog();

                return false;
            }
        }
        
        /// <summary>
        /// Проверка, что тип оплаты создан и настроен корректно
        /// </summary>
        private static bool PaymentCreated
        {
            get
            {
                try
                {
                    // Only enabled, non-hidden types bound to this processor's key are kept; a
                    // null result becomes an empty list below.
                    var paymentTypes = Operations.GetActivePaymentTypes(_paymentProcessor.PaymentSystemKey)
                        ?.Where(p => p.IsEnabled 
                                     && !p.IsHidden)
                        .ToList();

                    // If several types qualify, the first in host order is used.
                    PaymentType = (paymentTypes ?? new List<IPaymentType>())
                        .FirstOrDefault();

                    return PaymentType != null;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }
        #endregion Properties
        /// <summary>
        /// All startup runs while the host constructs the plugin; failures are caught in
        /// StartPlugin and never reach the caller.
        /// </summary>
        public WelteRixPlugin() => StartPlugin();

        private void StartPlugin()
        {
            try
            {
                // Read once here, so the order filters below compare against this terminal's Id
                // for the plugin's whole lifetime.
                var terminal = Operations.GetHostTerminal();
                var subs = new CompositeDisposable();

                // Registered before any check, so the processor stays registered until _subs is
                // disposed, even if startup later fails.
                subs.Add(Operations.RegisterPaymentSystem(_paymentProcessor, false, FiscalPaymentTypeGroup.None));
                
                #region Добавление кнопок в поисковую строку
                        
                subs.Add(Operations.AddButtonToOrderEditScreen("WelteRix: Добавить гостя к заказу", DialogHandler.SearchClient));
                subs.Add(Operations.AddButtonToOrderEditScreen("WelteRix: Проверить баланс", DialogHandler.CheckBalance));
                subs.Add(Operations.AddButtonToOrderEditScreen("WelteRix: Отвязать гостя от заказа", DialogHandler.RemoveCyberGuest));
                
                #endregion Добавление кнопок в поисковую строку
                
                #region Подписки
                
                // Both discount hooks, for navigation to the payment screen and for the bill, are
                // attached before validation runs.
                subs.Add(Notifications.NavigatingToPaymentScreen.Subscribe(OrderHandler.TryApplyDiscountBeforeScreenChange));
                
                subs.Add(Notifications.ScreenChanged.Subscribe(ScreenObserver.OnOrderScreenChange));
                subs.Add(Notifications.ScreenChanged.Subscribe(ScreenObserver.OnScreenChange));

                subs.Add(Notifications.BeforeOrderBill.Subscribe(OrderHandler.TryApplyDiscountBeforeBill));

                #endregion Подписки
                
                // Assigned before the checks, so registrations made so far are held by _subs and
                // released by Dispose even if a check throws.
                _subs = subs;
                
                #region Логика выключения

                // The order of the checks matters: PinCorrect fills Credentials, DiscountCreated
                // fills DiscountType, and DiscountCorrect dereferences DiscountType, so it must
                // run only after DiscountCreated has returned true.
                if (!PinCorrect) //пин код кривой 
                {
                    Operations.AddErrorMessage(
                        "Некорректный пин-код в конфигурационном файле. Укажите корректный пин-код и перезагрузите iikoFront.",
                        Sender);

                    // Each check first shows its own message to the user and then throws; the
                    // general catch only logs and shuts down, so no second message appears.
                    throw new Exception("Incorrect PIN code in the configuration file.");
                }
                if (!DiscountCreated) //скидка не найдена
                {
                    Operations.AddErrorMessage(
                        "Не настроена скидка для работы с заказами гостей WelteRix. Настройте скидку и перезагрузите iikoFront.",
                        Sender);

                    throw new Exception(
                        "Discount for working with orders of WelteRix guests is not configured.");
                }
                // Safe to dereference DiscountType here only because DiscountCreated returned true
                // just above.
                if (!DiscountCorrect) //скидка кривая
                {
                    Operations.AddErrorMessage(
                        $"Некорректная настройка у скидкм '{DiscountType.Name}'. Настройте скидку и перезагрузите iikoFront.",
                        Sender);

                    throw new Exception(
                        $"Incorrect setting for discount '{DiscountType.Name}'.");
                }

                if (!ApiSettingsCorrect) //настройки подключения не корректные
                {
                    Operations.AddErrorMessage(
                        "Некорректные настройки подключения к API в конфигурационном файле плагина для подключения к серверу Logus!",
                        Sender);

                    throw new Exception("Incorrect API connection settings in the plugin configuration file for connecting to the Logus server.");
                }
                
                if (!PaymentCreated) //тип оплаты не настроен
                {
                    Operations.AddErrorMessage(
                        "Не создан или некорректно настроен тип оплаты WelteRix! Настройте тип оплаты и перезагрузите iikoFront.",
                        Sender);

                    throw new Exception(
                        "WelteRix payment type has not been created or is configured incorrectly! Set up the payment type and restart iikoFront.");
                }

                #endregion Логика выключения

                // The database object is created before RemoveAllOldOrders runs and is disposed
                // together with the other subscriptions.
                _subs.Add(new OrdersDb());
                CustomDataHandler.RemoveAllOldOrders();
                _subs.Add(new ApiClient());

                _subs.Add(Notifications.CafeSessionOpening.Subscribe(_ => _cafeSessionIsClosed = false));
                
                _subs.Add(Notifications.CafeSessionClosing.Subscribe(_ => _cafeSessionIsClosed = true));

                // Neither a terminal filter nor a session filter applies here: a bill cancellation
                // on any terminal triggers CancelBillOrder for a tracked order.
                _subs.Add(Notifications.OrderBillCancelled
                    .Where(i => CustomDataHandler.Contains(i.order.Id))
                    .Subscribe(x => OrderObserver.CancelBillOrder(x.order)));
                
                // Reacts only to orders deleted by this terminal while the session is open and
                // tracked in CustomDataHandler; changes made by other terminals are ignored here.
                _subs.Add(Notifications.OrderChanged
                    .Where(_ => !_cafeSessionIsClosed)
                    .Where(i => i.Entity.LastChangedTerminalId == terminal.Id 
                                && i.Entity.Status == OrderStatus.Deleted
                                && CustomDataHandler.Contains(i.Entity.Id))
                    .Subscribe(x => OrderObserver.OnOrderCancelled(x.Entity)));
                
                // The same filters as the deletion handler apply, but this one matches closed
                // orders and passes them to CloseOrder.
                _subs.Add(Notifications.OrderChanged
                    .Where(_ => !_cafeSessionIsClosed)
                    .Where(i => i.Entity.LastChangedTerminalId == terminal.Id 
                                && i.Entity.Status == OrderStatus.Closed
                                && CustomDataHandler.Contains(i.Entity.Id))
                    .Subscribe(x => OrderObserver.CloseOrder(x.Entity)));
                
                // The product-sending timer runs only on the main terminal, so only one terminal
                // starts it.
                if (IsMainTerminal)
                {
                    _subs.Add(new SendProductsTimer());
                }
            }
            catch (UriFormatException ex)
            {
                // A malformed URI anywhere in startup is reported to the user as a bad URL, then
                // logged and shut down like other failures.
                Operations.AddErrorMessage(
                    "Некорректный URL в конфигурационном файле плагина. Исправьте URL и перезагрузите iikoFront.",
                    Sender);
                LogHandler.LogPrinter.Error($"Failed start plugin:{ex.Message}");
                LogHandler.LogPrinter.FullError($"Failed start plugin:{ex}");

                // Shutdown comes from PluginContext and ends the plugin after a failed start.
                Shutdown();
            }
            catch (Exception ex)
            {
                LogHandler.LogPrinter.Error($"Failed start plugin:{ex.Message}");
	            LogHandler.LogPrinter.FullError($"Failed start plugin:{ex}");
                // Only logs, because every check above has already shown its own user message.
                Shutdown();
            }
        }

        /// <summary>
        /// Uses the same criteria as DiscountCorrect, so every discount listed here would pass
        /// the startup check if its Id were configured.
        /// </summary>
        private static void WriteDiscountsToLog()
        {
            // Builds text such as "Discounts:\nBonus : 1a2b" with one name-and-Id line per
            // qualifying discount.
            var result = "Discounts:";

            // A null list from the host becomes an empty list, which falls into the error branch
            // below.
            var discounts = Operations.GetDiscountTypes()?
                .Where(d =>
                    d.IsActive
                    && d.CanApplyManually
                    && d.CanApplySelectively
                    && d.DiscountByFlexibleSum
                    && d.CanApplyByDiscountCard
                    && !d.Deleted
                    && !d.IsAutomatic
                    && !d.CanApplyByCardNumber)
                    .ToList() ?? new List<IDiscountType>();

            foreach (var discount in discounts)
            {
                result += $"\n{discount.Name} : {discount.Id}";
            }

            // With no candidates, the user sees an error and the log records it; otherwise the
            // list is written at Info level.
            if (discounts.Count == 0)
            {
                Operations.AddErrorMessage( 
                    "Не найдены скидки, подходящие для плагина. Настройте скидку и перезапустите iikoFront.",
                    Sender);
                LogHandler.LogPrinter.Error("Discounts not found. Create discount and restart iikoFront.");
                
            }
            else
            {
                LogHandler.LogPrinter.Info(result);
            }
        }

        /// <summary>
        /// The null check covers a failure thrown before _subs was assigned, which leaves the field
        /// null.
        /// </summary>
        public void Dispose()=> _subs?.Dispose();
        
    }
}
