// Stand-in for the point-of-sale terminal's plug-in API: only the part that the WelteRix plug-in calls.
// The terminal itself is not to be had here; InMemory/Terminal.cs is a plain in-memory one.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>What the terminal hands to a plug-in; the terminal fills it before it creates the plug-in.</summary>
    public static class PluginContext
    {
        public static IOperationService Operations { get; internal set; }
        public static INotificationService Notifications { get; internal set; }
        public static ILog Log { get; internal set; }
        public static IIntegrationService Integration { get; internal set; }

        internal static Action ShutdownRequested;

        /// <summary>Asks the terminal to stop the plug-in.</summary>
        public static void Shutdown() => ShutdownRequested?.Invoke();
    }

    /// <summary>The class of a plug-in that the terminal creates.</summary>
    public interface IFrontPlugin : IDisposable
    {
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface IIntegrationService
    {
        string GetDataStorageDirectoryPath();
    }

    public sealed class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity) => Entity = entity;

        public T Entity { get; }
    }

    public interface INotificationService
    {
        IObservable<(IOrder order, IPointOfSale pointOfSale, IOperationService operationService, IViewManager viewManager, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen { get; }
        IObservable<IScreen> ScreenChanged { get; }
        IObservable<(IOrder order, IUser user, IOperationService operationService, IViewManager viewManager)> BeforeOrderBill { get; }
        IObservable<IUser> CafeSessionOpening { get; }
        IObservable<IUser> CafeSessionClosing { get; }
        IObservable<(IOrder order, IUser user)> OrderBillCancelled { get; }
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
    }

    public interface IOperationService
    {
        ITerminal GetHostTerminal();
        IHostTerminalSettings GetHostTerminalSettings();
        IReadOnlyList<ITerminal> GetHostTerminalsGroup();
        IReadOnlyList<IRestaurantSection> GetHostTerminalRestaurantSections();
        ICredentials AuthenticateByPin(string pin);

        IReadOnlyList<IDiscountType> GetDiscountTypes();
        IReadOnlyList<IPaymentType> GetActivePaymentTypes(string paymentSystemKey);
        IReadOnlyList<IProduct> GetActiveProducts();

        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor, bool canProcessPaymentsSilently, FiscalPaymentTypeGroup fiscalPaymentTypeGroup);
        IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> callback);

        void AddErrorMessage(string message, string sender);
        void AddWarningMessage(string message, string sender);
        void AddNotificationMessage(string message, string sender);

        string TryGetCustomData(string key);
        void AddOrUpdateCustomData(string key, string value);
        bool TryRemoveCustomData(string key);

        IOrder GetOrderById(Guid orderId);
        IOrder TryGetOrderById(Guid orderId);
        IReadOnlyList<IOrder> GetOrders(bool includeDeleted, bool includeClosed);

        void AddFlexibleSumDiscount(decimal sum, IDiscountType discountType, IOrder order, ICredentials credentials);
        void DeleteDiscount(IDiscountItem discount, IOrder order, ICredentials credentials);
        void ChangePaymentItemSum(decimal sum, decimal tipsSum, decimal maxSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials);
        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials);
    }

    /// <summary>A payment system of a plug-in, registered with the terminal.</summary>
    public interface IPaymentProcessor : IDisposable
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }

        bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context);

        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context);

        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);

        void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);

        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);

        void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);

        bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);

        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager,
            IPaymentDataContext context);

        void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);

        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);

        void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);

        void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IViewManager viewManager);
    }
}

namespace Resto.Front.Api.Attributes
{
    /// <summary>The licence module of a plug-in: metadata the terminal reads; this stand-in checks nothing.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) => ModuleId = moduleId;

        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.OperationContexts
{
    public interface INavigatingToPaymentScreenOperationContext
    {
    }
}

namespace Resto.Front.Api.UI
{
    using Resto.Front.Api.Data.View;

    public interface IViewManager
    {
        void ShowPopup(string title, string message, bool isError);
        IInputDialogResult ShowExtendedInputDialog(string title, string message, ExtendedInputDialogSettings settings);
    }
}

namespace Resto.Front.Api.Extensions
{
    using Resto.Front.Api.UI;

    public static class ViewManagerExtensions
    {
        public static void ShowOkPopup(this IViewManager viewManager, string title, string message) =>
            viewManager.ShowPopup(title, message, false);

        public static void ShowErrorPopup(this IViewManager viewManager, string message) =>
            viewManager.ShowPopup(null, message, true);
    }
}

namespace Resto.Front.Api.Extensions.Data
{
    using System.Linq;
    using Resto.Front.Api.Data.Orders;

    public static class OrderExtensions
    {
        /// <summary>What is left to pay: the result sum less the payments already on the order.</summary>
        public static decimal GetUnpaidSum(this IOrder order) =>
            order.ResultSum - order.Payments.Sum(p => p.Sum);
    }
}

namespace Resto.Front.Api.Data.View
{
    public interface IInputDialogResult
    {
    }

    public class ExtendedInputDialogSettings
    {
        public bool EnableCardSlider { get; set; }
        public string TabTitleBarcode { get; set; }
    }

    public class CardInputDialogResult : IInputDialogResult
    {
        public CardInputDialogResult(string track2) => Track2 = track2;

        public string Track2 { get; }
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException() : base("Payment action failed.") { }
        public PaymentActionFailedException(string message) : base(message) { }
    }

    public class PaymentActionCancelledException : Exception
    {
        public PaymentActionCancelledException() : base("Payment action cancelled.") { }
    }

    public class PermissionDeniedException : Exception
    {
        public PermissionDeniedException(string message) : base(message) { }
    }

    public class EntityModifiedException : Exception
    {
    }
}
