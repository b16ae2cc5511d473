// Stand-in for the point-of-sale terminal's plug-in API: the data types that the WelteRix plug-in reads.
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials
    {
    }

    public interface IUser
    {
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface ITerminal
    {
        Guid Id { get; }
    }

    public interface IHostTerminalSettings
    {
        bool IsMainTerminal { get; }
    }

    public interface IPointOfSale
    {
    }
}

namespace Resto.Front.Api.Data.Organization.Sections
{
    public interface IRestaurantSection
    {
        Guid Id { get; }
    }

    public interface ITable
    {
        Guid Id { get; }
    }
}

namespace Resto.Front.Api.Data.Assortment
{
    using Resto.Front.Api.Data.Organization.Sections;

    public interface IProduct
    {
        Guid Id { get; }
        string Name { get; }
        decimal Price { get; }
        string MeasuringUnitName { get; }
        ITaxCategory TaxCategory { get; }

        /// <summary>The menu sections the product is sold in.</summary>
        IEnumerable<IRestaurantSection> GetIncludedInMenuSections();
    }

    public interface ITaxCategory
    {
        Guid Id { get; }
        string Name { get; }
        decimal VatPercent { get; }
        bool IsCalculated { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public enum FiscalPaymentTypeGroup
    {
        None,
    }

    public interface IPaymentType
    {
        Guid Id { get; }
        bool IsEnabled { get; }
        bool IsHidden { get; }
    }

    public interface IPaymentItem
    {
        IPaymentType Type { get; }
        decimal Sum { get; }
    }

    public interface IReceiptPrinter
    {
    }

    public interface IPaymentDataContext
    {
    }
}

namespace Resto.Front.Api.Data.Screens
{
    public interface IScreen
    {
    }

    public interface IOrderEditScreen : IScreen
    {
    }

    public interface IOrderPayScreen : IScreen
    {
    }
}

namespace Resto.Front.Api.Data.Orders
{
    using Resto.Front.Api.Data.Assortment;
    using Resto.Front.Api.Data.Organization.Sections;
    using Resto.Front.Api.Data.Payments;

    public enum OrderStatus
    {
        New,
        Closed,
        Deleted,
    }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        DateTime? BillTime { get; }
        Guid LastChangedTerminalId { get; }
        IReadOnlyList<ITable> Tables { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
        IReadOnlyList<IDiscountItem> Discounts { get; }
        IReadOnlyList<IAppliedDiscountItem> AppliedDiscounts { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }

        /// <summary>The sum of the items before discounts.</summary>
        decimal FullSum { get; }

        /// <summary>The sum to pay: the full sum less the discounts.</summary>
        decimal ResultSum { get; }
    }

    public interface IOrderRootItem
    {
        Guid Id { get; }
        bool Deleted { get; }
    }

    public interface IOrderModifierItem
    {
        Guid Id { get; }
        bool Deleted { get; }
        decimal PayableAmount { get; }
        decimal Cost { get; }
        decimal ResultSum { get; }
    }

    public interface IOrderProductItem : IOrderRootItem
    {
        IProduct Product { get; }
        decimal Price { get; }
        decimal Amount { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrderCompoundItemComponent
    {
        Guid Id { get; }
        IProduct Product { get; }
        decimal Price { get; }
        decimal ResultSum { get; }
    }

    public interface IOrderCompoundItem : IOrderRootItem
    {
        decimal Amount { get; }
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
    }

    public interface IOrderServiceItemPeriod
    {
        Guid Id { get; }
    }

    public interface IOrderServiceItem : IOrderRootItem
    {
        IProduct Service { get; }
        decimal Cost { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderServiceItemPeriod> Periods { get; }
    }

    public interface IDiscountType
    {
        Guid Id { get; }
        string Name { get; }
        bool Deleted { get; }
        bool IsActive { get; }
        bool IsAutomatic { get; }
        bool CanApplyManually { get; }
        bool CanApplySelectively { get; }
        bool CanApplyByDiscountCard { get; }
        bool CanApplyByCardNumber { get; }
        bool DiscountByFlexibleSum { get; }
    }

    public interface IDiscountItem
    {
        IDiscountType DiscountType { get; }
    }

    public interface IAppliedDiscountItem
    {
        IDiscountItem Discount { get; }
        decimal DiscountSum { get; }
        IReadOnlyDictionary<Guid, decimal> DiscountSumByOrderItemId { get; }
    }
}
