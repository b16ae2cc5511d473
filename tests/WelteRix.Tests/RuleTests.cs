/*
 * Tests the rules the jobs rest on: how order items are turned into remote items in hundredths
 * with truncated discount percents, how `ApiClient` maps HTTP statuses to results or exceptions,
 * how `OrderObserver.CancelOrder` avoids a second cancel and records refused ones, and how
 * `OrdersDb` keeps its data across reopening. The private records give the smallest
 * implementations of the Front API's order interfaces, so items that the in-memory terminal can't
 * build can be fed straight to `Order.TryGetItems`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Get.Front.WelteRix.Api;
using Get.Front.WelteRix.DB;
using Get.Front.WelteRix.DTOs;
using Get.Front.WelteRix.Observers;
using Get.Front.WelteRix.Properties;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Xunit;
using Product = Resto.Front.Api.InMemory.Product;

namespace WelteRix.Tests
{
    /// <summary>The rules that the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// The records below implement only the properties these tests need: compound items with a
        /// primary component and common modifiers, product items, and service items with periods.
        /// </summary>
        private record Modifier(Guid Id, bool Deleted, decimal PayableAmount, decimal Cost, decimal ResultSum) : IOrderModifierItem;

        private record Component(Guid Id, IProduct Product, decimal Price, decimal ResultSum) : IOrderCompoundItemComponent;

        private record Compound(Guid Id, bool Deleted, decimal Amount, IOrderCompoundItemComponent PrimaryComponent,
            IReadOnlyList<IOrderModifierItem> CommonModifiers) : IOrderCompoundItem;

        private record ProductItem(Guid Id, bool Deleted, IProduct Product, decimal Price, decimal Amount, decimal ResultSum,
            IReadOnlyList<IOrderModifierItem> AssignedModifiers) : IOrderProductItem;

        private record Period(Guid Id) : IOrderServiceItemPeriod;

        private record ServiceItem(Guid Id, bool Deleted, IProduct Service, decimal Cost, decimal ResultSum,
            IReadOnlyList<IOrderServiceItemPeriod> Periods) : IOrderServiceItem;

        /// <summary>
        /// An applied discount whose per-item sums are keyed by the ids of components, modifiers
        /// and periods.
        /// </summary>
        private record Applied(IDiscountItem Discount, decimal DiscountSum, IReadOnlyDictionary<Guid, decimal> DiscountSumByOrderItemId)
            : IAppliedDiscountItem;

        /// <summary>
        /// Only `Items` and `AppliedDiscounts` carry data; every other member is a fixed value.
        /// </summary>
        private record FakeOrder(IReadOnlyList<IOrderRootItem> Items, IReadOnlyList<IAppliedDiscountItem> AppliedDiscounts) : IOrder
        {
            public Guid Id => Guid.Empty;
            public int Number => 1;
            public OrderStatus Status => OrderStatus.New;
            public DateTime? BillTime => null;
            public Guid LastChangedTerminalId => Guid.Empty;
            public IReadOnlyList<ITable> Tables => null;
            public IReadOnlyList<IDiscountItem> Discounts => null;
            public IReadOnlyList<IPaymentItem> Payments => null;
            public decimal FullSum => 0;
            public decimal ResultSum => 0;
        }

        /// <summary>
        /// A remote item's price and total are sums in hundredths, and its discount percent is the
        /// item's discount divided by its price, with the fraction dropped.
        /// </summary>
        [Fact]
        public void Order_items_carry_truncated_discount_percent_and_sums_in_hundredths()
        {
            using var front = new Front();
            var order = front.NewOrder("Latte", 2, "Syrup");
            // A 55.00 discount on a 550.00 line gives 10%, and 550.00 − 55.00 = 495.00 becomes a
            // total of 49500.
            front.Terminal.AddFlexibleSumDiscount(55, front.Data.DiscountTypes[0], order, front.Terminal.Cashier);

            // The syrup yields no item of its own, so the order produces a single item.
            var product = new Order(order, "u-1").Items.Single();

            Assert.Equal((order.Items[0].Product.Id.ToString(), 2m, 55000, 10, 49500),
                (product.Id, product.Count, product.Price, product.Discount, product.Total));

            var meal = new Product { Id = Guid.NewGuid(), Name = "Lunch" };
            var primary = new Component(Guid.NewGuid(), meal, 100, 250);
            var sauce = new Modifier(Guid.NewGuid(), false, 1, 20, 20);
            var hall = new Product { Id = Guid.NewGuid(), Name = "Hall hour" };
            var period = new Period(Guid.NewGuid());
            var discounts = new Dictionary<Guid, decimal> { [primary.Id] = 150, [sauce.Id] = 10, [period.Id] = 3 };
            var fake = new FakeOrder(
                new IOrderRootItem[]
                {
                    new Compound(Guid.NewGuid(), false, 4, primary, new[] { sauce }),
                    new ServiceItem(Guid.NewGuid(), false, hall, 12.345m, 9.345m, new[] { period }),
                    new ProductItem(Guid.NewGuid(), false, meal, 30, 1, 30, null),
                },
                new[] { new Applied(null, 163, discounts) });

            // The compound item becomes one item under its primary component's product: price (100
            // × 4 + 20) = 420.00, total 250 + 20 = 270.00, and discount (150 + 10) / 420 = 38.09%,
            // truncated to 38.
            var items = Order.TryGetItems(fake);

            Assert.Equal((meal.Id.ToString(), 4m, 42000, 38, 27000),
                (items[0].Id, items[0].Count, items[0].Price, items[0].Discount, items[0].Total));
            // The product item comes second, at 30.00 with no discount.
            Assert.Equal((3000, 3000), (items[1].Price, items[1].Total));
            // The service item comes last: 12.345 is truncated to 1234 hundredths and 9.345 to
            // 934, and a 3.00 discount on its period gives 3 / 12.345 = 24.3%, truncated to 24.
            Assert.Equal((hall.Id.ToString(), 1m, 1234, 24, 934),
                (items[2].Id, items[2].Count, items[2].Price, items[2].Discount, items[2].Total));
        }

        [Fact]
        public async Task ApiClient_turns_statuses_into_null_or_WebException_with_a_message()
        {
            using var front = new Front();
            // The responder reads this variable on each request, so every step changes the status
            // by assigning it before its call.
            var status = 0;
            var responder = WebApplication.CreateBuilder().Build();
            // Port 0 lets the system pick a free port, which is then read back from `Urls` to
            // build the endpoint.
            responder.Urls.Add("http://127.0.0.1:0");
            responder.Run(context =>
            {
                context.Response.StatusCode = status;
                return status == 404 ? Task.CompletedTask : context.Response.WriteAsync("{}");
            });
            await responder.StartAsync();
            Settings.Default.EndPoint = responder.Urls.First() + "/api/";
            using var client = new ApiClient();

            status = 404;
            // A 404 means no guest, so the result is null and no error is shown.
            Assert.Null(await ApiClient.GetCyberGuest("1001", null));
            Assert.DoesNotContain("[error]", front.Text);

            status = 400;
            Assert.Null(await ApiClient.GetCyberGuest("1001", null));
            Assert.Contains("[error] WelteRix: Произошла ошибка при отправке запроса.", front.Text);

            status = 401;
            // A 401 is the only status here that throws `WebException` to the caller instead of
            // returning null.
            await Assert.ThrowsAsync<WebException>(() => ApiClient.GetCyberGuest("1001", null));
            Assert.Contains("[error] WelteRix: Доступ запрещен", front.Text);

            status = 500;
            Assert.Null(await ApiClient.OrderPay(new OrderPay { OrderId = 1 }));
            Assert.Contains("[error] WelteRix: Внутренняя ошибка сервиса.", front.Text);
            // A failed payment shows both the status message and a message for the failed payment.
            Assert.Contains("[error] WelteRix: Не удалось отправить оплату по заказу.", front.Text);

            await responder.StopAsync();
            // With the responder stopped, the connection itself fails, and the server-unavailable
            // message is shown.
            Assert.Null(await ApiClient.OrderPay(new OrderPay { OrderId = 1 }));
            Assert.Contains("[error] WelteRix: Сервер недоступен.", front.Text);
        }

        /// <summary>
        /// A second cancel of the same order isn't sent, and a cancel the remote side refuses is
        /// recorded as a failed order.
        /// </summary>
        [Fact]
        public async Task CancelOrder_is_not_repeated_for_the_same_order_and_records_a_refused_cancel()
        {
            using var front = new Front();
            var order = front.GuestOrder("1001");
            front.Terminal.GoToPayment(order);
            var first = Front.Registered(order);

            // The first cancel returns the id of the registered remote order.
            Assert.Equal(first.Id, (await OrderObserver.CancelOrder(order)).OrderId);
            front.Terminal.GoToPayment(order);
            // Registering again after the cancel doesn't make the order cancellable again; the
            // second call returns null and the new remote order stays open.
            Assert.Null(await OrderObserver.CancelOrder(order));
            Assert.False(Front.Registered(order).Cancelled);

            var refused = front.GuestOrder("1001");
            front.Terminal.GoToPayment(refused);
            var external = Front.Registered(refused).Id;
            // Cancelling on the remote side first makes the plug-in's own cancel fail.
            Front.Store.Cancel(external);

            Assert.Null(await OrderObserver.CancelOrder(refused));
            // The failed order is recorded with both the terminal's order id and the remote id.
            var failed = OrdersDb.GetAllFailedCloseOrders().Single();
            Assert.Equal((refused.Id.ToString(), external), (failed.Id, failed.ExternalId));
        }

        /// <summary>
        /// `OrdersDb` data survives stopping the plug-in and reopening the database, and removal by
        /// order id lasts across a later reopen.
        /// </summary>
        [Fact]
        public void OrdersDb_keeps_its_data_when_reopened_and_removes_by_order_id()
        {
            using var front = new Front();
            var id = Guid.NewGuid();
            OrdersDb.Add(id);
            OrdersDb.AddFailedCancelOrder(new FailedOrder(id, 7));
            // Stopping the plug-in releases the database so the test can open a new instance on
            // the same data.
            front.Terminal.StopPlugin();

            using (new OrdersDb())
            {
                Assert.True(OrdersDb.Contains(id));
                Assert.Equal(7, OrdersDb.GetAllFailedCancelOrders().Single().ExternalId);

                OrdersDb.Remove(id);
                OrdersDb.RemoveFailedCancelOrder(new FailedOrder(id, 7));
            }

            // The third open checks that the removals were written, not only held by the closed
            // instance.
            using (new OrdersDb())
            {
                Assert.False(OrdersDb.Contains(id));
                Assert.Empty(OrdersDb.GetAllFailedCancelOrders());
            }
        }
    }
}
