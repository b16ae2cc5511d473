/*
 * Turns a front-terminal order into JSON payloads for an external service and defines the reply
 * and custom-data shapes exchanged with it. Order copies the order's identifiers and fills Items
 * either from TryGetItems or from a list the caller supplies. TryGetItems walks the non-deleted
 * compound items, then the product items, then the service items. For each one it adds up every
 * positive discount tied to the item or to its modifiers or periods, turns that into a whole
 * percent and passes it to the matching Item constructor. Item stores money as integer hundredths,
 * and CustomData holds per-order state and has a copy constructor.
 */
using Newtonsoft.Json;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization.Sections;
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Extensions.Data;

namespace Get.Front.WelteRix.DTOs
{
    [JsonObject("order")]
	public class Order
	{
		[JsonProperty("table_id")]
		public string TableId;
		[JsonProperty("terminal_id")]
		public string TerminalId;
		[JsonProperty("iiko_id")]
		public string IikoId;
		[JsonProperty("iiko_number")]
		public string IikoNumber;
		[JsonProperty("user_id")]
		public string UserId;
		[JsonProperty("items")]
		public List<Item> Items;

		// продажа
		public Order(IOrder order, string userId)
		{
			// Tables.First() throws on an order with no table, so both constructors need an order
			// bound to at least one table; only the first table's id is sent.
			TableId = order.Tables.First().Id.ToString();
			TerminalId = order.LastChangedTerminalId.ToString();
			IikoId = order.Id.ToString();
			IikoNumber = order.Number.ToString();
			UserId = userId;
			Items = GetItems(order);
		}

        public Order(IOrder order, List<Item> listProducts, string userId)
        {
            TableId = order.Tables.First().Id.ToString();
            TerminalId = order.LastChangedTerminalId.ToString();
            IikoId = order.Id.ToString();
            IikoNumber = order.Number.ToString();
            UserId = userId;
            // The list is copied, so later changes to the caller's list leave Items alone, but the
            // Item objects themselves are shared.
            Items = new List<Item>(listProducts);
        }

        /// <summary>
        /// Returns a new list, empty when no item is left after dropping deleted ones: compound
        /// items come first, then products, then services. Nothing here catches exceptions thrown
        /// while reading the order.
        /// </summary>
        public static List<Item> TryGetItems(IOrder order)
        {
            var items = new List<Item>();

            var compoundProducts = order.Items.OfType<IOrderCompoundItem>().Where(i => !i.Deleted);
            foreach (var compoundProduct in compoundProducts)
            {
                var discountItemSum = 0m;

                // Every applied discount is scanned, and only entries keyed to the primary
                // component with a positive value count, so two discounts on one item add up and
                // zero or negative entries are ignored.
                foreach (var appliedDiscount in order.AppliedDiscounts)
                {
                    var discounts = appliedDiscount.DiscountSumByOrderItemId.Where(d =>
                        d.Key == compoundProduct.PrimaryComponent.Id &&
                        d.Value > decimal.Zero);
                    foreach (var discount in discounts)
                    {
                        discountItemSum += discount.Value;
                    }
                }

                // A null CommonModifiers counts as empty; only non-deleted modifiers with a
                // positive PayableAmount add their discounts here and their Cost to the percent
                // base below.
                var commonModifiers = compoundProduct.CommonModifiers?.Where(m => !m.Deleted && m.PayableAmount > decimal.Zero) ?? new List<IOrderModifierItem>();
                foreach (var commonModifier in commonModifiers)
                {
                    foreach (var appliedDiscount in order.AppliedDiscounts)
                    {
                        var discounts = appliedDiscount.DiscountSumByOrderItemId.Where(d =>
                            d.Key == commonModifier.Id &&
                            d.Value > decimal.Zero);
                        foreach (var discount in discounts)
                        {
                            discountItemSum += discount.Value;
                        }
                    }
                }

				// Percent is truncated toward zero by the int cast, so 150 discount on 4 × 100
				// gives 37, not 38. The base includes the prices of the paid common modifiers,
				// as their discounts are included.
				int discountPercent = compoundProduct.PrimaryComponent.Price == decimal.Zero ? 0 : (int)(discountItemSum * 100 / (compoundProduct.PrimaryComponent.Price * compoundProduct.Amount + commonModifiers.Select(m => m.Cost).Sum()));
				items.Add(new Item(compoundProduct, discountPercent));
            }

			var products = order.Items.OfType<IOrderProductItem>().Where(i => !i.Deleted);
			foreach (var product in products)
			{
				var discountItemSum = 0m;

                // For products every non-deleted assigned modifier counts, free ones included; a
                // null list counts as empty.
                List<IOrderModifierItem> modifiers = product.AssignedModifiers?.Where(m => !m.Deleted)?.ToList() ?? 
                    new List<IOrderModifierItem>();
                foreach (var appliedDiscount in order.AppliedDiscounts)
                {
                    var discounts = appliedDiscount.DiscountSumByOrderItemId.Where(d =>
                        d.Key == product.Id &&
                        d.Value > decimal.Zero);
                    foreach (var discount in discounts)
                    {
                        discountItemSum += discount.Value;
                    }
                }

                foreach (var modifier in modifiers)
                {
                    foreach (var appliedDiscount in order.AppliedDiscounts)
                    {
                        var discounts = appliedDiscount.DiscountSumByOrderItemId.Where(d =>
                            d.Key == modifier.Id &&
                            d.Value > decimal.Zero);
                        foreach (var discount in discounts)
                        {
                            discountItemSum += discount.Value;
                        }
                    }
                }

				// Worked case: price 50, amount 2, one modifier costing 20 and discounts of 12
				// give 12 * 100 / 120 = 10 percent. Only Price is checked for zero before
				// dividing.
				int discountPercent = product.Price == decimal.Zero ? 0 : (int)(discountItemSum * 100 / (product.Price * product.Amount + modifiers.Select(s => s.Cost).Sum()));
				items.Add(new Item(product, discountPercent));
			}

            var services = order.Items.OfType<IOrderServiceItem>().Where(i => !i.Deleted);
            foreach (var service in services)
            {
                var discountItemSum = 0m;

                foreach (var appliedDiscount in order.AppliedDiscounts)
                {
                    var discounts = appliedDiscount.DiscountSumByOrderItemId.Where(d =>
                        d.Key == service.Id &&
                        d.Value > decimal.Zero);
                    foreach (var discount in discounts)
                    {
                        discountItemSum += discount.Value;
                    }
                }

                // Periods may be null and falls back to an empty list.
                var periods = service.Periods ?? new List<IOrderServiceItemPeriod>();
                foreach (var period in periods)
                {
                    foreach (var appliedDiscount in order.AppliedDiscounts)
                    {
                        var discounts = appliedDiscount.DiscountSumByOrderItemId.Where(d =>
                            d.Key == period.Id &&
                            d.Value > decimal.Zero);
                        foreach (var discount in discounts)
                        {
                            discountItemSum += discount.Value;
                        }
                    }
                }

                // The service base is Cost alone, while period discounts are still added to the
                // sum: a discount of 15 on a cost of 200 gives 7.5, cut to 7.
                int discountPercent = service.Cost == decimal.Zero ? 0 : (int)(discountItemSum * 100 / service.Cost);
                items.Add(new Item(service, discountPercent));
            }

            return items;
        }

		/// <summary>
		/// Private wrapper used by the sale constructor, which passes the built list straight to
		/// Items.
		/// </summary>
		private List<Item> GetItems(IOrder order)
		{
			return TryGetItems(order);
		}
	}

	/// <summary>
	/// One serialized order line. The discount percent comes in ready-made, and Price and Total are
	/// hundredths, cut toward zero by int casts.
	/// </summary>
	public class Item
	{
		[JsonProperty("id")]
		public string Id;
		[JsonProperty("name")]
		public string Name;
		[JsonProperty("count")]
		public decimal Count;
		[JsonProperty("price")]
		public int Price;
		[JsonProperty("discount")]
		public int Discount;
		[JsonProperty("total")]
		public int Total;

		public Item(IOrderProductItem orderProductItem, int discountPercent)
		{
			var sum = orderProductItem.ResultSum;
			decimal modifiersSum = 0;
			// The list price is unit price times amount plus the Cost of each non-deleted modifier
			// whose Cost is positive; a null modifier list adds 0.
			var price = orderProductItem.Price * orderProductItem.Amount + (orderProductItem.AssignedModifiers?.Where(m => !m.Deleted && m.Cost > decimal.Zero).Select(s => s.Cost).Sum() ?? 0);
			foreach (var modifier in orderProductItem.AssignedModifiers?.Where(m => !m.Deleted && m.Cost > decimal.Zero) ?? new List<IOrderModifierItem>())
			{
				modifiersSum += modifier.ResultSum;
			}
			// Total uses ResultSum values, so it is the amount after discounts: a product
			// ResultSum of 90 plus a modifier ResultSum of 18 gives 108, sent as 10800.
			var totalSum = sum + modifiersSum;
			Id = orderProductItem.Product.Id.ToString();
			Name = orderProductItem.Product.Name;
			Count = orderProductItem.Amount;
			// Worked case: 12.345 * 100 = 1234.5, which the cast turns into 1234.
			Price = (int)(price * 100);
			Discount = discountPercent;
			Total = (int)(totalSum * 100);
		}

        public Item(IOrderServiceItem orderServiceItem, int discountPercent)
        {
            Id = orderServiceItem.Service.Id.ToString();
            Name = orderServiceItem.Service.Name;
            // A service line always has a count of 1, with Price taken from Cost rather than from
            // a unit price.
            Count = 1;
            Price = (int)(orderServiceItem.Cost * 100);
            Discount = discountPercent;
            Total = (int)(orderServiceItem.ResultSum * 100);
        }

        /// <summary>
        /// Mirrors the product constructor but reads id, name and price from the primary component
        /// and its modifiers from CommonModifiers.
        /// </summary>
        public Item(IOrderCompoundItem compoundProductItem, int discountPercent)
		{
			var sum = compoundProductItem.PrimaryComponent.ResultSum;
			decimal modifiersSum = 0;
			var price = compoundProductItem.PrimaryComponent.Price * compoundProductItem.Amount + 
				(compoundProductItem.CommonModifiers
				?.Where(m => !m.Deleted && m.Cost > decimal.Zero)
				?.Select(m => m.Cost)
				?.Sum() ?? 0);
			foreach (var modifier in compoundProductItem.CommonModifiers?.Where(m => !m.Deleted && m.Cost > decimal.Zero)
					 ?? new List<IOrderModifierItem>())
			{
				modifiersSum += modifier.ResultSum;
			}
			var totalSum = sum + modifiersSum;
			Id = compoundProductItem.PrimaryComponent.Product.Id.ToString();
			Name = compoundProductItem.PrimaryComponent.Product.Name;
			Count = compoundProductItem.Amount;
			Price = (int)(price * 100);
			Discount = discountPercent;
			Total = (int)(totalSum * 100);
		}
	}

	/// <summary>
	/// Base for the pay and send-response shapes; the parameterless constructor lets
	/// Newtonsoft.Json create it when deserializing.
	/// </summary>
	public class OrderIdData
	{
		[JsonProperty("order_id")]
		public int OrderId;

		public OrderIdData()
		{
			
		}
		public OrderIdData(int orderId)
		{
			OrderId = orderId;
		}
	}

	public class OrderPay : OrderIdData
	{
		[JsonProperty("bonuses")]
		public int Bonuses;

		public OrderPay() { }
	}

	public class SendOrderResponse : OrderIdData
	{
		[JsonProperty("available_bonuses")]
		public int AvailableBonuses;

		public SendOrderResponse() { }
	}

	//customdata заказа приложения кластер-карт
	public class CustomData
	{
		public CustomData() { }
		/// <summary>
		/// A field-by-field copy: SendOrderResponse is a class, so both instances point to the same
		/// response object.
		/// </summary>
		public CustomData(CustomData customData)
		{
			OrderId = customData.OrderId;
			UserId = customData.UserId;
			DiscountPercent = customData.DiscountPercent;
			DiscountSum = customData.DiscountSum;
			BonusSum = customData.BonusSum;
			OrderPaid = customData.OrderPaid;
			SendOrderResponse = customData.SendOrderResponse;
		}

		[JsonProperty("OrderId")]
		public Guid OrderId { get; set; }	//текущий заказ терминала Айко

		[JsonProperty("UserId")]
		public string UserId { get; set; }	//id карты в кластер-карте

		[JsonProperty("DiscountPercent")]
		public int DiscountPercent { get; set; }	//скидка на заказ

		/// <summary>
		/// DiscountSum and BonusSum are strings, unlike the integer DiscountPercent, so whoever
		/// sets them picks their text format.
		/// </summary>
		[JsonProperty("DiscountSum")]
		public string DiscountSum { get; set; }	//скидка на заказ

		[JsonProperty("BonusSum")]
		public string BonusSum { get; set; }	//сумма бонусов заказа

		[JsonProperty("OrderPaid")]
		public bool OrderPaid { get; set; }		//заказ оплачен?

        [JsonProperty("SendOrderResponse")]
        public SendOrderResponse SendOrderResponse { get; set; }	//ответ кластерки при отправке заказа
    }
}
