// Stand-in for the point-of-sale terminal: the data of the plain in-memory terminal, read from its data file.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.InMemory
{
    /// <summary>Everything the terminal knows before it starts.</summary>
    public class TerminalData
    {
        public Guid TerminalId { get; set; }
        public bool IsMainTerminal { get; set; }
        public List<Section> Sections { get; set; } = new List<Section>();
        public List<Employee> Employees { get; set; } = new List<Employee>();
        public List<DiscountType> DiscountTypes { get; set; } = new List<DiscountType>();
        public List<PaymentType> PaymentTypes { get; set; } = new List<PaymentType>();
        public List<Product> Products { get; set; } = new List<Product>();
        public List<Table> Tables { get; set; } = new List<Table>();
    }

    public class Section : IRestaurantSection
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public class Table : ITable
    {
        public Guid Id { get; set; }
        public int Number { get; set; }
    }

    public class Employee : IUser, ICredentials
    {
        public string Name { get; set; }
        public string Pin { get; set; }
    }

    public class DiscountType : IDiscountType
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool Deleted { get; set; }
        public bool IsActive { get; set; }
        public bool IsAutomatic { get; set; }
        public bool CanApplyManually { get; set; }
        public bool CanApplySelectively { get; set; }
        public bool CanApplyByDiscountCard { get; set; }
        public bool CanApplyByCardNumber { get; set; }
        public bool DiscountByFlexibleSum { get; set; }
    }

    public class PaymentType : IPaymentType
    {
        public Guid Id { get; set; }
        public string Name { get; set; }

        /// <summary>The key of the payment system that serves this type; none for cash and the like.</summary>
        public string PaymentSystemKey { get; set; }

        public bool IsEnabled { get; set; }
        public bool IsHidden { get; set; }
    }

    public class TaxCategory : ITaxCategory
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public decimal VatPercent { get; set; }
        public bool IsCalculated { get; set; }
    }

    public class Product : IProduct
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public decimal Price { get; set; }
        public string MeasuringUnitName { get; set; }
        public TaxCategory Tax { get; set; }

        /// <summary>The ids of the menu sections the product is in.</summary>
        public List<Guid> MenuSections { get; set; } = new List<Guid>();

        ITaxCategory IProduct.TaxCategory => Tax;

        /// <summary>
        /// Each section here carries only its id, with a null name, unlike the terminal, which
        /// gives its own sections with their names.
        /// </summary>
        public IEnumerable<IRestaurantSection> GetIncludedInMenuSections() =>
            MenuSections.Select(id => new Section { Id = id });
    }

    /// <summary>A line of an order that a discount can fall on.</summary>
    public abstract class DiscountableLine
    {
        public Guid Id { get; } = Guid.NewGuid();
        public bool Deleted { get; set; }

        /// <summary>The sum of the line before discounts.</summary>
        public abstract decimal Cost { get; }

        /// <summary>The part of the order's discounts that falls on this line.</summary>
        public decimal DiscountSum { get; set; }

        public decimal ResultSum => Cost - DiscountSum;
    }

    public class OrderModifierItem : DiscountableLine, IOrderModifierItem
    {
        public OrderModifierItem(Product product, decimal amount)
        {
            Product = product;
            PayableAmount = amount;
        }

        public Product Product { get; }
        public decimal PayableAmount { get; }
        public override decimal Cost => Product.Price * PayableAmount;
    }

    public class OrderProductItem : DiscountableLine, IOrderProductItem
    {
        public OrderProductItem(Product product, decimal amount, IEnumerable<OrderModifierItem> modifiers)
        {
            Product = product;
            Amount = amount;
            Modifiers = modifiers.ToList();
        }

        public Product Product { get; }
        public decimal Price => Product.Price;
        public decimal Amount { get; }
        public List<OrderModifierItem> Modifiers { get; }
        public override decimal Cost => Price * Amount;

        IProduct IOrderProductItem.Product => Product;
        IReadOnlyList<IOrderModifierItem> IOrderProductItem.AssignedModifiers => Modifiers;
    }

    /// <summary>A discount on an order, both as it was set and as it falls on the lines.</summary>
    public class DiscountItem : IDiscountItem, IAppliedDiscountItem
    {
        public IDiscountType DiscountType { get; set; }
        public decimal DiscountSum { get; set; }
        public Dictionary<Guid, decimal> SumByLine { get; } = new Dictionary<Guid, decimal>();

        IDiscountItem IAppliedDiscountItem.Discount => this;
        IReadOnlyDictionary<Guid, decimal> IAppliedDiscountItem.DiscountSumByOrderItemId => SumByLine;
    }

    public class PaymentItem : IPaymentItem
    {
        public Guid Id { get; } = Guid.NewGuid();
        public PaymentType Type { get; set; }
        public decimal Sum { get; set; }

        IPaymentType IPaymentItem.Type => Type;
    }

    public class Order : IOrder
    {
        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public DateTime? BillTime { get; set; }
        public Guid LastChangedTerminalId { get; set; }
        public List<Table> Tables { get; } = new List<Table>();
        public List<OrderProductItem> Items { get; } = new List<OrderProductItem>();
        public List<DiscountItem> Discounts { get; } = new List<DiscountItem>();
        public List<PaymentItem> Payments { get; } = new List<PaymentItem>();

        /// <summary>The lines a discount is spread over: each live product item and each of its live modifiers.</summary>
        public IEnumerable<DiscountableLine> Lines =>
            Items.Where(i => !i.Deleted)
                .SelectMany(i => new DiscountableLine[] { i }.Concat(i.Modifiers.Where(m => !m.Deleted)));

        public decimal FullSum => Lines.Sum(l => l.Cost);
        public decimal ResultSum => Lines.Sum(l => l.ResultSum);

        IReadOnlyList<ITable> IOrder.Tables => Tables;
        IReadOnlyList<IOrderRootItem> IOrder.Items => Items;
        IReadOnlyList<IDiscountItem> IOrder.Discounts => Discounts;
        IReadOnlyList<IAppliedDiscountItem> IOrder.AppliedDiscounts => Discounts;
        IReadOnlyList<IPaymentItem> IOrder.Payments => Payments;
    }
}
