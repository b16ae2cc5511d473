// Stand-in for the point-of-sale terminal: a plain in-memory terminal that implements the plug-in API.
// What the cashier would see is written to the output as one line each: "[kind] text".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Reflection;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions.Data;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.InMemory
{
    public class Terminal : IOperationService, INotificationService, IViewManager, ILog, IIntegrationService,
        ITerminal, IHostTerminalSettings
    {
        private static readonly TimeSpan PluginTimeout = TimeSpan.FromSeconds(60);

        public static readonly IScreen OrderEditScreen = new EditScreen();
        public static readonly IScreen OrderPayScreen = new PayScreen();
        public static readonly IScreen OtherScreen = new AnyScreen();

        private readonly TerminalData _data;
        private readonly string _dataDirectory;
        private readonly TextWriter _output;
        private readonly Dictionary<string, string> _customData = new Dictionary<string, string>();
        private readonly List<Order> _orders = new List<Order>();
        private readonly List<(string Caption, Action<(IOrder, IOperationService, IViewManager)> Callback)> _buttons =
            new List<(string, Action<(IOrder, IOperationService, IViewManager)>)>();
        private readonly List<IPaymentProcessor> _paymentSystems = new List<IPaymentProcessor>();
        private readonly object _logLock = new object();

        private readonly Subject<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)> _navigatingToPaymentScreen =
            new Subject<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)>();
        private readonly Subject<IScreen> _screenChanged = new Subject<IScreen>();
        private readonly Subject<(IOrder, IUser, IOperationService, IViewManager)> _beforeOrderBill =
            new Subject<(IOrder, IUser, IOperationService, IViewManager)>();
        private readonly Subject<IUser> _cafeSessionOpening = new Subject<IUser>();
        private readonly Subject<IUser> _cafeSessionClosing = new Subject<IUser>();
        private readonly Subject<(IOrder, IUser)> _orderBillCancelled = new Subject<(IOrder, IUser)>();
        private readonly Subject<EntityChangedEventArgs<IOrder>> _orderChanged = new Subject<EntityChangedEventArgs<IOrder>>();

        private IFrontPlugin _plugin;
        private bool _shutdownRequested;
        private string _cardInput;

        public Terminal(TerminalData data, string dataDirectory, TextWriter output)
        {
            _data = data;
            _dataDirectory = dataDirectory;
            _output = output;
            Directory.CreateDirectory(dataDirectory);
        }

        public TerminalData Data => _data;

        /// <summary>The employee at the terminal: the first one of the data.</summary>
        public Employee Cashier => _data.Employees.First();

        public IReadOnlyList<string> Buttons => _buttons.Select(b => b.Caption).ToList();

        public IReadOnlyList<string> PaymentSystems => _paymentSystems.Select(p => p.PaymentSystemKey).ToList();

        public bool PluginRunning => _plugin != null;

        #region The plug-in

        /// <summary>Creates the plug-in class of the assembly, as the terminal does when it loads a plug-in.</summary>
        public void StartPlugin(Assembly assembly)
        {
            var type = assembly.GetTypes().First(t => typeof(IFrontPlugin).IsAssignableFrom(t) && !t.IsAbstract);

            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            PluginContext.Log = this;
            PluginContext.Integration = this;
            PluginContext.ShutdownRequested = () => _shutdownRequested = true;

            Say("terminal", $"starting plug-in {type.Name}");
            Call(() => _plugin = (IFrontPlugin)Activator.CreateInstance(type, true));
            if (_plugin != null)
                Say("terminal", "plug-in started");
        }

        public void StopPlugin()
        {
            _plugin?.Dispose();
            _plugin = null;
            Say("terminal", "plug-in stopped");
        }

        /// <summary>
        /// Runs plug-in code and shows what it threw. Returns what the code threw in the call itself when
        /// <paramref name="stops"/> takes it as the plug-in's refusal of the action, after showing its message.
        /// </summary>
        private Exception Call(Action action, Func<Exception, bool> stops = null)
        {
            var errors = PluginCallContext.Run(action, PluginTimeout, out var thrown);
            var refusal = stops != null && thrown != null && stops(thrown) ? thrown : null;

            foreach (var error in errors.Where(e => e != refusal))
                Say("error", $"plug-in failed: {error.GetBaseException().Message}");
            if (refusal != null)
                Say("error popup", refusal.Message);

            if (_shutdownRequested)
            {
                _shutdownRequested = false;
                StopPlugin();
            }

            return refusal;
        }

        private static bool IsPaymentRefusal(Exception e) =>
            e is PaymentActionFailedException || e is PaymentActionCancelledException;

        /// <summary>Calls the payment system of the type, where it has one; true when that refused the action.</summary>
        private bool PaymentSystemRefuses(PaymentType type, Action<IPaymentProcessor> call)
        {
            var paymentSystem = _paymentSystems.FirstOrDefault(p => type.PaymentSystemKey != null && p.PaymentSystemKey == type.PaymentSystemKey);

            return paymentSystem != null && Call(() => call(paymentSystem), IsPaymentRefusal) != null;
        }

        #endregion

        #region The cashier's actions

        public void OpenCafeSession()
        {
            Say("terminal", "cafe session opened");
            Call(() => _cafeSessionOpening.OnNext(Cashier));
        }

        public void CloseCafeSession()
        {
            Say("terminal", "cafe session closed");
            Call(() => _cafeSessionClosing.OnNext(Cashier));
        }

        public Order CreateOrder(Table table, IEnumerable<OrderProductItem> items)
        {
            var order = new Order { Number = _orders.Count + 1, Status = OrderStatus.New };

            order.Tables.Add(table);
            order.Items.AddRange(items);
            _orders.Add(order);
            Changed(order);

            return order;
        }

        public void ShowScreen(IScreen screen) => Call(() => _screenChanged.OnNext(screen));

        public void PressButton(string caption, Order order, string cardNumber)
        {
            var button = _buttons.First(b => b.Caption == caption);

            _cardInput = cardNumber;
            Call(() => button.Callback((order, this, this)));
            _cardInput = null;
        }

        public bool GoToPayment(Order order)
        {
            if (Call(() => _navigatingToPaymentScreen.OnNext((order, null, this, this, null)), e => e is OperationCanceledException) != null)
                return false;

            ShowScreen(OrderPayScreen);

            return true;
        }

        public bool PrintBill(Order order)
        {
            if (Call(() => _beforeOrderBill.OnNext((order, Cashier, this, this)), e => e is OperationCanceledException) != null)
                return false;

            order.BillTime = DateTime.Now;
            Changed(order);
            Say("terminal", $"bill of order {order.Number} printed");

            return true;
        }

        public void CancelBill(Order order)
        {
            order.BillTime = null;
            Changed(order);
            Say("terminal", $"bill of order {order.Number} cancelled");
            Call(() => _orderBillCancelled.OnNext((order, Cashier)));
        }

        /// <summary>Adds a payment of the type for the unpaid rest; null when the payment system refused it.</summary>
        public PaymentItem AddPayment(Order order, PaymentType type)
        {
            if (PaymentSystemRefuses(type, p => p.CollectData(order.Id, type.Id, Cashier, null, this, null)))
                return null;

            var payment = new PaymentItem { Type = type, Sum = order.GetUnpaidSum() };

            order.Payments.Add(payment);
            Changed(order);

            if (PaymentSystemRefuses(type, p => p.OnPaymentAdded(order, payment, Cashier, this, null, this, null)))
            {
                order.Payments.Remove(payment);
                Changed(order);
            }

            return order.Payments.Contains(payment) ? payment : null;
        }

        public bool DeletePayment(Order order, PaymentItem payment)
        {
            if (PaymentSystemRefuses(payment.Type, p => p.OnPaymentDeleting(order, payment, Cashier, this, null, this, null)))
                return false;

            order.Payments.Remove(payment);
            Changed(order);

            return true;
        }

        /// <summary>Takes each payment through its payment system, then closes the order.</summary>
        public bool PayAndClose(Order order)
        {
            if (order.GetUnpaidSum() > 0)
            {
                Say("error popup", $"Order {order.Number} is not paid in full.");
                return false;
            }

            foreach (var payment in order.Payments.ToList())
                if (PaymentSystemRefuses(payment.Type, p => p.Pay(payment.Sum, order, payment, Guid.NewGuid(), null, Cashier, this, null, this, null)))
                    return false;

            order.Status = OrderStatus.Closed;
            Changed(order);
            Say("terminal", $"order {order.Number} closed");

            return true;
        }

        /// <summary>Returns the payments of a closed order through their payment systems.</summary>
        public bool Refund(Order order)
        {
            if (order.Status != OrderStatus.Closed)
            {
                Say("error popup", $"Order {order.Number} is not closed.");
                return false;
            }

            foreach (var payment in order.Payments)
                if (PaymentSystemRefuses(payment.Type, p => p.ReturnPayment(payment.Sum, order.Id, payment.Type.Id, Guid.NewGuid(), null, Cashier, null, this, null)))
                    return false;

            Say("terminal", $"order {order.Number} refunded");

            return true;
        }

        /// <summary>Deletes the order; <paramref name="terminalId"/> names another terminal that made the change.</summary>
        public void DeleteOrder(Order order, Guid? terminalId = null)
        {
            order.Status = OrderStatus.Deleted;
            Changed(order, terminalId);
            Say("terminal", $"order {order.Number} deleted");
        }

        private void Changed(Order order, Guid? terminalId = null)
        {
            order.LastChangedTerminalId = terminalId ?? Id;
            Call(() => _orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order)));
        }

        private void Say(string kind, string text)
        {
            lock (_output)
                _output.WriteLine($"[{kind}] {text}");
        }

        #endregion

        #region ITerminal, IHostTerminalSettings, IIntegrationService, ILog

        public Guid Id => _data.TerminalId;

        public bool IsMainTerminal => _data.IsMainTerminal;

        public string GetDataStorageDirectoryPath() => _dataDirectory;

        public void Info(string message) => WriteLog("INFO", message);

        public void Warn(string message) => WriteLog("WARN", message);

        public void Error(string message) => WriteLog("ERROR", message);

        public void Error(string message, Exception exception) => WriteLog("ERROR", $"{message} {exception}");

        private void WriteLog(string level, string message)
        {
            lock (_logLock)
                File.AppendAllText(Path.Combine(_dataDirectory, "plugin.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{Environment.NewLine}");
        }

        #endregion

        #region INotificationService

        public IObservable<(IOrder order, IPointOfSale pointOfSale, IOperationService operationService, IViewManager viewManager, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen => _navigatingToPaymentScreen;

        public IObservable<IScreen> ScreenChanged => _screenChanged;

        public IObservable<(IOrder order, IUser user, IOperationService operationService, IViewManager viewManager)> BeforeOrderBill => _beforeOrderBill;

        public IObservable<IUser> CafeSessionOpening => _cafeSessionOpening;

        public IObservable<IUser> CafeSessionClosing => _cafeSessionClosing;

        public IObservable<(IOrder order, IUser user)> OrderBillCancelled => _orderBillCancelled;

        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => _orderChanged;

        #endregion

        #region IViewManager

        public void ShowPopup(string title, string message, bool isError) =>
            Say(isError ? "error popup" : "popup", title == null ? message : $"{title}: {message}");

        /// <summary>Answers with the card number the cashier gave with the action; none given: cancelled.</summary>
        public IInputDialogResult ShowExtendedInputDialog(string title, string message, ExtendedInputDialogSettings settings)
        {
            Say("dialog", $"{title}: {message} -> {_cardInput ?? "cancelled"}");

            return _cardInput == null ? null : new CardInputDialogResult(_cardInput);
        }

        #endregion

        #region IOperationService

        public ITerminal GetHostTerminal() => this;

        public IHostTerminalSettings GetHostTerminalSettings() => this;

        public IReadOnlyList<ITerminal> GetHostTerminalsGroup() => new ITerminal[] { this };

        public IReadOnlyList<IRestaurantSection> GetHostTerminalRestaurantSections() => _data.Sections;

        public ICredentials AuthenticateByPin(string pin) =>
            _data.Employees.FirstOrDefault(e => e.Pin == pin) ?? throw new PermissionDeniedException("Wrong PIN code.");

        public IReadOnlyList<IDiscountType> GetDiscountTypes() => _data.DiscountTypes;

        public IReadOnlyList<IPaymentType> GetActivePaymentTypes(string paymentSystemKey) =>
            _data.PaymentTypes.Where(p => p.PaymentSystemKey == paymentSystemKey).ToList();

        public IReadOnlyList<IProduct> GetActiveProducts() => _data.Products;

        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor, bool canProcessPaymentsSilently,
            FiscalPaymentTypeGroup fiscalPaymentTypeGroup)
        {
            _paymentSystems.Add(paymentProcessor);

            return Disposable.Create(() => _paymentSystems.Remove(paymentProcessor));
        }

        public IDisposable AddButtonToOrderEditScreen(string caption,
            Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> callback)
        {
            var button = (caption, callback);

            _buttons.Add(button);

            return Disposable.Create(() => _buttons.Remove(button));
        }

        public void AddErrorMessage(string message, string sender) => Say("error", $"{sender}: {message}");

        public void AddWarningMessage(string message, string sender) => Say("warning", $"{sender}: {message}");

        public void AddNotificationMessage(string message, string sender) => Say("notification", $"{sender}: {message}");

        public string TryGetCustomData(string key)
        {
            lock (_customData)
                return _customData.TryGetValue(key, out var value) ? value : null;
        }

        public void AddOrUpdateCustomData(string key, string value)
        {
            lock (_customData)
                _customData[key] = value;
        }

        public bool TryRemoveCustomData(string key)
        {
            lock (_customData)
                return _customData.Remove(key);
        }

        public IOrder GetOrderById(Guid orderId) =>
            TryGetOrderById(orderId) ?? throw new InvalidOperationException($"Order {orderId} not found.");

        public IOrder TryGetOrderById(Guid orderId) => _orders.FirstOrDefault(o => o.Id == orderId);

        public IReadOnlyList<IOrder> GetOrders(bool includeDeleted, bool includeClosed) =>
            _orders.Where(o => (includeDeleted || o.Status != OrderStatus.Deleted)
                               && (includeClosed || o.Status != OrderStatus.Closed)).ToList();

        /// <summary>Adds the discount and spreads its sum over the order's lines in proportion to their sums.</summary>
        public void AddFlexibleSumDiscount(decimal sum, IDiscountType discountType, IOrder order, ICredentials credentials)
        {
            var target = Find(order, credentials);
            var lines = target.Lines.ToList();
            var fullSum = target.FullSum;
            var discount = new DiscountItem { DiscountType = discountType, DiscountSum = sum };

            if (sum <= 0 || sum > fullSum)
                throw new ArgumentOutOfRangeException(nameof(sum), $"Discount sum {sum} doesn't fit the order sum {fullSum}.");

            var left = sum;
            foreach (var line in lines)
            {
                var share = line == lines.Last() ? left : decimal.Round(sum * line.Cost / fullSum, 2);

                left -= share;
                line.DiscountSum += share;
                discount.SumByLine[line.Id] = share;
            }

            target.Discounts.Add(discount);
            Changed(target);
        }

        public void DeleteDiscount(IDiscountItem discount, IOrder order, ICredentials credentials)
        {
            var target = Find(order, credentials);
            var item = target.Discounts.First(d => d == discount);

            foreach (var line in target.Lines)
                if (item.SumByLine.TryGetValue(line.Id, out var share))
                    line.DiscountSum -= share;

            target.Discounts.Remove(item);
            Changed(target);
        }

        public void ChangePaymentItemSum(decimal sum, decimal tipsSum, decimal maxSum, IPaymentItem paymentItem, IOrder order,
            ICredentials credentials)
        {
            var target = Find(order, credentials);

            target.Payments.First(p => p == paymentItem).Sum = sum;
            Changed(target);
        }

        public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials)
        {
            var target = Find(order, credentials);

            target.Payments.RemoveAll(p => p == paymentItem);
            Changed(target);
        }

        private Order Find(IOrder order, ICredentials credentials)
        {
            if (credentials == null)
                throw new PermissionDeniedException("No credentials for the change of the order.");

            return _orders.First(o => o.Id == order.Id);
        }

        #endregion

        private sealed class EditScreen : IOrderEditScreen
        {
        }

        private sealed class PayScreen : IOrderPayScreen
        {
        }

        private sealed class AnyScreen : IScreen
        {
        }
    }
}
