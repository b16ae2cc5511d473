/*
 * Exercises the plug-in's jobs end to end by starting it inside the in-memory `Front` host and
 * driving its `Terminal` through buttons, bills, payment screens, payments, refunds and deletions.
 * Each test builds its own `Front` in a `using`, so the plug-in is started on construction and
 * released on dispose. Loyalty data is read back through `Front.LoyaltyData` and `OrdersDb`, and
 * the remote side through `Front.Store` and `Front.Registered`. The three buttons are addressed by
 * index: 0 links a guest by card, 1 checks a balance and 2 unlinks the guest.
 */
using System;
using System.Linq;
using System.Reflection;
using Get.Front.WelteRix.DB;
using Get.Front.WelteRix.DTOs;
using Get.Front.WelteRix.Handlers;
using Get.Front.WelteRix.Properties;
using Resto.Front.Api;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.InMemory;
using Xunit;
using Order = Resto.Front.Api.InMemory.Order;
using RegisteredOrder = LoyaltyServer.RegisteredOrder;

namespace WelteRix.Tests
{
    /// <summary>One test a job, through the plug-in as the terminal joins it.</summary>
    public class JobTests
    {
        /// <summary>
        /// Startup on the main terminal registers one payment system and three buttons, then sends
        /// the products of the terminal's sections to the store.
        /// </summary>
        [Fact]
        public void Start_registers_payment_system_and_buttons_and_sends_the_products_of_the_terminals_sections()
        {
            // Clears the remote product list first, because `Front.Store` is static and would
            // otherwise still hold products sent by an earlier test.
            Front.Store.SetProducts(new());
            using var front = new Front(d => d.IsMainTerminal = true);

            Assert.Equal(new[] { "WelteRix Payment" }, front.Terminal.PaymentSystems);
            Assert.Equal(3, front.Terminal.Buttons.Count);
            // Sending the products finishes after construction, so the test polls for the success
            // message before it reads the store.
            Front.WaitFor(() => front.Text.Contains("Номенклатура успешно отправлена"));
            Assert.DoesNotContain("[error]", front.Text);
            // Only these three products, in this order, belong to the terminal's sections; the
            // first one carries a 20% tax.
            Assert.Equal(new[] { "Latte", "Cheesecake", "Syrup" }, Front.Store.Products.Select(p => p.Name));
            Assert.Equal(20m, Front.Store.Products[0].Tax.Percent);
        }

        /// <summary>
        /// With no products in the terminal's sections, an error is shown and the store receives
        /// nothing.
        /// </summary>
        [Fact]
        public void Products_none_in_the_terminals_sections_shows_an_error_and_sends_nothing()
        {
            Front.Store.SetProducts(new());
            using var front = new Front(d =>
            {
                d.IsMainTerminal = true;
                // A fresh section id matches no product's section, so the product list to send is
                // empty.
                d.Sections[0].Id = Guid.NewGuid();
            });

            Front.WaitFor(() => front.Text.Contains("Не найдена номенклатура"));
            Assert.Empty(Front.Store.Products);
        }

        /// <summary>
        /// Each case breaks one part of the setup before startup; the plug-in must show that case's
        /// error, stop running and register no buttons.
        /// </summary>
        [Theory]
        [InlineData("pin", "Некорректный пин-код")]
        [InlineData("discount missing", "Не настроена скидка")]
        [InlineData("discount automatic", "Некорректная настройка у скидкм 'WelteRix guest'")]
        [InlineData("endpoint", "Некорректные настройки подключения к API")]
        [InlineData("payment type", "Не создан или некорректно настроен тип оплаты")]
        public void Start_with_wrong_setup_shows_its_message_and_stops(string wrong, string message)
        {
            // The configurator runs before the plug-in starts, so both changes to
            // `Settings.Default` and changes to the terminal data take effect at startup.
            using var front = new Front(d =>
            {
                switch (wrong)
                {
                    case "pin": Settings.Default.UserPin = "0000"; break;
                    case "discount missing": Settings.Default.DiscountId = Guid.NewGuid(); break;
                    case "discount automatic": d.DiscountTypes[0].IsAutomatic = true; break;
                    case "endpoint": Settings.Default.EndPoint = ""; break;
                    // Removing every payment type that has a payment system key leaves the
                    // plug-in's payment type missing.
                    case "payment type": d.PaymentTypes.RemoveAll(p => p.PaymentSystemKey != null); break;
                }
            });

            Assert.Contains($"[error] WelteRix: {message}", front.Text);
            Assert.False(front.Terminal.PluginRunning);
            Assert.Empty(front.Terminal.Buttons);
            // When the configured discount id matches nothing, the log lists the available
            // discounts by name and id to help pick the right one.
            if (wrong == "discount missing")
                Assert.Contains($"Discounts:\nWelteRix guest : {front.Data.DiscountTypes[0].Id}", front.Log);
        }

        /// <summary>
        /// Button 0 with a known card stores the guest's loyalty data on the order and reports
        /// balance, discount and cashback.
        /// </summary>
        [Fact]
        public void Add_guest_stores_loyalty_data_and_tells_balance_discount_and_cashback()
        {
            using var front = new Front();
            var order = front.GuestOrder("1001");

            var data = Front.LoyaltyData(order);
            Assert.Equal("u-1001", data.UserId);
            Assert.Equal(10, data.DiscountPercent);
            Assert.False(data.OrderPaid);
            Assert.Contains("Гость Ivan успешно привязан к заказу 1!\nБаланс: 500 баллов. Скидка: 10%. Процент кэшбека: 5", front.Text);
            // The order id is also kept in `OrdersDb`, which lets a later start find the data of
            // orders that no longer exist.
            Assert.Contains(order.Id.ToString(), OrdersDb.GetAll());

            var unknown = front.NewOrder();
            // Card 4242 matches no guest, so a popup is shown and nothing is stored.
            front.Terminal.PressButton(front.Terminal.Buttons[0], unknown, "4242");
            Assert.Contains("[popup] WelteRix: Не удалось найти гостя по номеру карты.", front.Text);
            Assert.Null(Front.LoyaltyData(unknown));

            var billed = front.NewOrder();
            // Once a bill is printed, adding a guest is refused until the bill is cancelled, and
            // no data is stored.
            front.Terminal.PrintBill(billed);
            front.Terminal.PressButton(front.Terminal.Buttons[0], billed, "1001");
            Assert.Contains("Отмените пречек перед добавлением гостя в заказ.", front.Text);
            Assert.Null(Front.LoyaltyData(billed));
        }

        /// <summary>
        /// Button 1 only reports the guest's balance and discount; unlike button 0 it leaves no
        /// loyalty data on the order.
        /// </summary>
        [Fact]
        public void Check_balance_tells_the_guest_and_stores_nothing()
        {
            using var front = new Front();
            var order = front.NewOrder();

            front.Terminal.PressButton(front.Terminal.Buttons[1], order, "1001");

            Assert.Contains("[notification] WelteRix: Гость: Ivan.\nБаланс: 500 баллов. Скидка: 10%.", front.Text);
            Assert.Null(Front.LoyaltyData(order));
        }

        /// <summary>
        /// Button 2 cancels the order registered remotely, removes the plug-in's discount so that
        /// `ResultSum` returns to `FullSum`, and deletes the loyalty data.
        /// </summary>
        [Fact]
        public void Unlink_guest_cancels_the_remote_order_and_removes_discount_and_data()
        {
            using var front = new Front();
            var order = front.GuestOrder("1001");
            // Going to the payment screen registers the order remotely, so there is a registered
            // order for the unlink to cancel.
            Assert.True(front.Terminal.GoToPayment(order));
            var registered = Front.Registered(order);

            front.Terminal.PressButton(front.Terminal.Buttons[2], order, null);

            Assert.True(registered.Cancelled);
            Assert.Empty(order.Discounts);
            Assert.Equal(order.FullSum, order.ResultSum);
            Assert.Null(Front.LoyaltyData(order));

            var other = front.NewOrder();
            // On an order without a linked guest, button 2 only shows a message naming the order
            // number.
            front.Terminal.PressButton(front.Terminal.Buttons[2], other, null);
            Assert.Contains($"В заказе {other.Number} отсутвует гость WelteRix", front.Text);
        }

        /// <summary>
        /// Entering the payment screen applies the guest's discount and registers the order
        /// remotely.
        /// </summary>
        [Fact]
        public void Payment_screen_applies_the_guests_discount_and_registers_the_order()
        {
            using var front = new Front();
            var order = front.NewOrder("Latte", 2, "Syrup");
            front.Terminal.PressButton(front.Terminal.Buttons[0], order, "1002");

            Assert.True(front.Terminal.GoToPayment(order));

            // 38.50 + 511.50 = 550.00 full sum, so card 1002 gives 7%; the remote total is the
            // result sum in hundredths, 511.50 becoming 51150.
            Assert.Equal(38.50m, order.Discounts.Single().DiscountSum);
            Assert.Equal(511.50m, order.ResultSum);
            var registered = Front.Registered(order);
            Assert.Equal(51150, registered.Total);
            // The bonuses offered back are capped at the order total: the smaller of the guest's
            // balance and 51150.
            Assert.Equal(Math.Min(registered.Guest.Balance, 51150), Front.LoyaltyData(order).SendOrderResponse.AvailableBonuses);
            Assert.Equal("38.50", Front.LoyaltyData(order).DiscountSum);
        }

        /// <summary>
        /// The payment screen is refused when a bill was printed but no order was registered, and
        /// when registering the order fails.
        /// </summary>
        [Fact]
        public void Payment_screen_is_stopped_after_a_bill_without_a_registered_order_or_when_the_send_fails()
        {
            using var front = new Front();
            var order = front.GuestOrder("1001");
            // Marking the order as last changed by another terminal makes the bill print without
            // registering the order here.
            order.LastChangedTerminalId = Guid.NewGuid();
            Assert.True(front.Terminal.PrintBill(order));

            Assert.False(front.Terminal.GoToPayment(order));

            Assert.Contains("[error popup] Нельзя применить скидку после печати пречека.", front.Text);

            var failing = front.NewOrder();
            // Loyalty data for user "nobody" matches no guest on the remote side, so sending the
            // order fails.
            CustomDataHandlerAdd(failing, "nobody");
            Assert.False(front.Terminal.GoToPayment(failing));
            Assert.Contains("[error popup] Не удалось отправить заказ в CyberHouse.", front.Text);
        }

        /// <summary>
        /// Before a bill is printed the discount is applied and the order sent; if that fails,
        /// printing is stopped.
        /// </summary>
        [Fact]
        public void Bill_applies_the_discount_and_sends_the_order_first_and_a_failure_stops_printing()
        {
            using var front = new Front();
            var order = front.GuestOrder("1001", "Cheesecake");
            Assert.True(front.Terminal.GoToPayment(order));
            // Wraps the terminal's operations so that the first discount deletion throws
            // `EntityModifiedException`, as if the order had changed meanwhile.
            var changed = DispatchProxy.Create<IOperationService, ChangedMeanwhile>();
            ((ChangedMeanwhile)(object)changed).Terminal = front.Terminal;
            OrderHandler.TryApplyDiscountBeforeBill((order, front.Terminal.Cashier, changed, front.Terminal));
            // Even though the first deletion was refused, the order ends up with exactly one
            // discount: 10% of 320.00 for card 1001, that is 32.00.
            Assert.Equal(32.00m, order.Discounts.Single().DiscountSum);

            Assert.True(front.Terminal.PrintBill(order));
            // Printing the bill keeps that single discount rather than adding a second one, and
            // registers 288.00 as 28800 hundredths.
            Assert.Equal(32.00m, order.Discounts.Single().DiscountSum);
            Assert.Equal(28800, Front.Registered(order).Total);

            var failing = front.NewOrder();
            CustomDataHandlerAdd(failing, "nobody");
            Assert.False(front.Terminal.PrintBill(failing));
            // A failed send leaves `BillTime` null, so no bill was printed.
            Assert.Null(failing.BillTime);
            Assert.Contains("[error popup] Произошла одна или несколько ошибок в процессе применения скидок.", front.Text);
        }

        /// <summary>The terminal's operations, where the first deletion of a discount meets a change made meanwhile.</summary>
        public class ChangedMeanwhile : DispatchProxy
        {
            /// <summary>
            /// Set after the first deletion, so the failure happens only once.
            /// </summary>
            private bool _changed;

            public Terminal Terminal { get; set; }

            protected override object Invoke(MethodInfo method, object[] args)
            {
                if (method.Name == nameof(IOperationService.DeleteDiscount) && !_changed)
                {
                    _changed = true;
                    throw new EntityModifiedException();
                }

                // `Terminal` implements the operations, so the call reaches it by reflection with
                // the same arguments.
                return method.Invoke(Terminal, args);
            }
        }

        /// <summary>
        /// Stores loyalty data directly, skipping the guest lookup, with a fixed 5% discount for
        /// the given user id.
        /// </summary>
        private static void CustomDataHandlerAdd(Order order, string userId) =>
            CustomDataHandler.AddOrUpdate(new CustomData { OrderId = order.Id, UserId = userId, DiscountPercent = 5 });

        /// <summary>
        /// A bonus payment is sized from the offered bonuses, paid along with cash, and cancels the
        /// remote order when deleted after paying.
        /// </summary>
        [Fact]
        public void Bonus_payment_is_added_paid_and_deleted_after_paying()
        {
            using var front = new Front();
            var order = front.GuestOrder("1002", "Cheesecake", 2);
            Assert.True(front.Terminal.GoToPayment(order));
            var registered = Front.Registered(order);
            var balance = registered.Guest.Balance;

            var bonuses = front.Terminal.AddPayment(order, front.PaymentType("Bonuses"));
            // The bonus sum is the offered bonuses, in hundredths, converted to money and capped
            // at the order's result sum.
            Assert.Equal(Math.Min(registered.Offered / 100m, order.ResultSum), bonuses.Sum);
            front.Terminal.AddPayment(order, front.PaymentType("Cash"));
            Assert.True(front.Terminal.PayAndClose(order));

            Assert.True(registered.Paid);
            var spent = (int)(bonuses.Sum * 100);
            // Card 1002 earns 3% cashback on the part not paid with bonuses, in integer
            // hundredths: for example 10000 old, 2000 spent and 30000 total give 10000 − 2000 +
            // 28000 × 3 / 100 = 8840.
            Assert.Equal(balance - spent + (registered.Total - spent) * 3 / 100, registered.Guest.Balance);
            Assert.True(Front.LoyaltyData(order).OrderPaid);
            Assert.Equal(bonuses.Sum.ToString(), Front.LoyaltyData(order).BonusSum);

            // Deleting the bonus payment of a paid order cancels the remote order and warns about
            // it.
            Assert.True(front.Terminal.DeletePayment(order, bonuses));
            Assert.True(registered.Cancelled);
            Assert.Contains("[warning] WelteRix: Заказ был отменен в SolraRen после удаления типа оплаты.", front.Text);
        }

        /// <summary>
        /// A bonus payment is refused on the order edit screen and on orders without a linked
        /// guest, and in both cases nothing is added.
        /// </summary>
        [Fact]
        public void Bonus_payment_is_refused_on_the_order_edit_screen_and_without_a_guest()
        {
            using var front = new Front();
            var order = front.GuestOrder("1002");

            front.Terminal.ShowScreen(Terminal.OrderEditScreen);
            Assert.Null(front.Terminal.AddPayment(order, front.PaymentType("Bonuses")));
            Assert.Contains("[error popup] Нельзя добавлять предоплаты типом оплаты WelteRix!", front.Text);

            front.Terminal.ShowScreen(Terminal.OrderPayScreen);
            var plain = front.NewOrder();
            Assert.Null(front.Terminal.AddPayment(plain, front.PaymentType("Bonuses")));
            Assert.Empty(plain.Payments);
            Assert.Contains("Нельзя оплачивать заказы типом оплаты WelteRix без привязанного к заказу гостя", front.Text);
        }

        /// <summary>
        /// Registers the order by entering the payment screen, pays it with bonuses plus cash, and
        /// returns the remote order.
        /// </summary>
        private static RegisteredOrder PaidWithBonuses(Front front, Order order)
        {
            Assert.True(front.Terminal.GoToPayment(order));
            front.Terminal.AddPayment(order, front.PaymentType("Bonuses"));
            front.Terminal.AddPayment(order, front.PaymentType("Cash"));
            Assert.True(front.Terminal.PayAndClose(order));

            return Front.Registered(order);
        }

        /// <summary>
        /// A refund cancels the remote order and removes the loyalty data; if the remote side has
        /// already cancelled the order, the refund is refused.
        /// </summary>
        [Fact]
        public void Refund_cancels_the_remote_order_and_a_refused_cancel_blocks_it()
        {
            using var front = new Front();
            var order = front.GuestOrder("1002");
            var registered = PaidWithBonuses(front, order);

            Assert.True(front.Terminal.Refund(order));
            Assert.True(registered.Cancelled);
            Assert.Null(Front.LoyaltyData(order));

            var refused = front.GuestOrder("1002");
            var cancelledElsewhere = PaidWithBonuses(front, refused);
            // Cancels the order on the remote side first, so the plug-in's own cancel is refused
            // and the refund must be blocked.
            Front.Store.Cancel(cancelledElsewhere.Id);

            Assert.False(front.Terminal.Refund(refused));
            Assert.Contains("[error popup] Не удалось отменить заказ в SolraRen.", front.Text);
        }

        /// <summary>
        /// Closing with cash only still registers and pays the remote order with no bonuses spent.
        /// </summary>
        [Fact]
        public void Close_without_bonus_payment_sends_and_pays_the_order_with_no_bonuses()
        {
            using var front = new Front();
            var order = front.GuestOrder("1003");
            var balance = Front.Store.FindCard("1003").Balance;

            front.Terminal.AddPayment(order, front.PaymentType("Cash"));
            Assert.True(front.Terminal.PayAndClose(order));

            var registered = Front.Registered(order);
            Assert.True(registered.Paid);
            Assert.Equal(25000, registered.Total);
            // Card 1003 earns 2% cashback: 25000 × 2 / 100 = 500 added to the balance.
            Assert.Equal(balance + 25000 * 2 / 100, registered.Guest.Balance);
            Assert.True(Front.LoyaltyData(order).OrderPaid);
        }

        /// <summary>
        /// Cancelling the bill cancels the remote order but keeps the guest, clearing only the
        /// stored send response so that the order can be sent again.
        /// </summary>
        [Fact]
        public void Bill_cancel_cancels_the_remote_order_and_keeps_the_guest()
        {
            using var front = new Front();
            var order = front.GuestOrder("1001");
            Assert.True(front.Terminal.PrintBill(order));
            var registered = Front.Registered(order);

            front.Terminal.CancelBill(order);

            Assert.True(registered.Cancelled);
            Assert.Equal("u-1001", Front.LoyaltyData(order).UserId);
            Assert.Null(Front.LoyaltyData(order).SendOrderResponse);
        }

        /// <summary>
        /// Deleting an order cancels it remotely only when the deletion comes from this terminal
        /// and the cafe session is open.
        /// </summary>
        [Fact]
        public void Order_deleted_cancels_the_remote_order_and_removes_the_data_only_in_session_on_this_terminal()
        {
            using var front = new Front();

            var order = front.GuestOrder("1001");
            front.Terminal.GoToPayment(order);
            var registered = Front.Registered(order);
            front.Terminal.DeleteOrder(order);
            Assert.True(registered.Cancelled);
            Assert.Null(Front.LoyaltyData(order));

            var elsewhere = front.GuestOrder("1001");
            front.Terminal.GoToPayment(elsewhere);
            // A deletion under a different terminal id leaves the remote order as it was.
            front.Terminal.DeleteOrder(elsewhere, Guid.NewGuid());
            Assert.False(Front.Registered(elsewhere).Cancelled);

            // Once the cafe session is closed, deletions no longer cancel remote orders.
            front.Terminal.CloseCafeSession();
            var closed = front.GuestOrder("1001");
            front.Terminal.GoToPayment(closed);
            front.Terminal.DeleteOrder(closed);
            Assert.False(Front.Registered(closed).Cancelled);
        }

        /// <summary>
        /// At startup, loyalty data of orders that no longer exist on the terminal is purged from
        /// `OrdersDb`.
        /// </summary>
        [Fact]
        public void Start_purges_the_data_of_orders_that_are_gone()
        {
            string directory, id;
            using (var first = new Front())
            {
                var order = first.GuestOrder("1001");
                first.Terminal.DeleteOrder(order);
                // Deleting this order does not remove its data, so only the next startup can clear
                // it.
                Assert.NotNull(Front.LoyaltyData(order));
                directory = first.Directory;
                id = order.Id.ToString();
            }

            // Reuses the first host's data directory, so the second startup opens the same stored
            // data but sees no such order.
            using var second = new Front(dataDirectory: directory);

            Assert.DoesNotContain(id, OrdersDb.GetAll());
            Assert.Contains($"Order with id {id} remove fromve DB", second.Log);
        }

        /// <summary>
        /// Stopping the plug-in removes its buttons and payment system and ends its event
        /// subscriptions.
        /// </summary>
        [Fact]
        public void Dispose_releases_the_registrations_and_subscriptions()
        {
            using var front = new Front();
            var order = front.GuestOrder("1001");
            front.Terminal.GoToPayment(order);

            front.Terminal.StopPlugin();
            // Deleting after the stop no longer reaches the plug-in, so the remote order stays
            // uncancelled.
            front.Terminal.DeleteOrder(order);

            Assert.Empty(front.Terminal.Buttons);
            Assert.Empty(front.Terminal.PaymentSystems);
            Assert.False(Front.Registered(order).Cancelled);
        }
    }
}
