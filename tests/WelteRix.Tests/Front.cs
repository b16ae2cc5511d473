using System;
using System.IO;
using System.Linq;
using System.Threading;
using Get.Front.WelteRix;
using Get.Front.WelteRix.Handlers;
using Get.Front.WelteRix.Properties;
using LoyaltyServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Resto.Front.Api.InMemory;
using Xunit;
using CustomData = Get.Front.WelteRix.DTOs.CustomData;
using Order = Resto.Front.Api.InMemory.Order;
using Product = Resto.Front.Api.InMemory.Product;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelteRix.Tests
{
    /// <summary>
    /// The in-memory terminal with the host's data, the plug-in started in it as the terminal does, its settings
    /// pointed at the loyalty server stand-in, which runs on 127.0.0.1 for the whole test run.
    /// </summary>
    public sealed class Front : IDisposable
    {
        private static WebApplication _server;
        private static string _url;

        public Front(Action<TerminalData> setup = null, string dataDirectory = null)
        {
            if (_server == null)
            {
                // Port 0 lets the system pick a free port. The address actually bound can be read
                // from Urls only once StartAsync has finished.
                _server = Program.Create(new[] { "--urls", "http://127.0.0.1:0", "--Token", "local-token", "--PathBase", "/api" });
                _server.StartAsync().Wait();
                _url = _server.Urls.First();
            }

            Data = FrontHost.Program.ReadTerminalData(Path.Combine(AppContext.BaseDirectory, "terminal.json"));
            Data.IsMainTerminal = false;
            // The path and token match the --PathBase and --Token arguments the server was started
            // with.
            Settings.Default.EndPoint = _url + "/api/";
            Settings.Default.Token = "local-token";
            Settings.Default.UserPin = "1111";
            Settings.Default.DiscountId = Data.DiscountTypes[0].Id;
            Settings.Default.FullLog = true;
            // The setup runs after the defaults are set and before the terminal is built, so its
            // changes to the data reach the plug-in.
            setup?.Invoke(Data);

            // Without a given directory each instance gets a fresh folder, so plugin.log and
            // stored files never carry over. Passing an earlier instance's Directory starts a
            // terminal over that instance's files.
            Directory = dataDirectory ?? Path.Combine(Path.GetTempPath(), "welterix-" + Guid.NewGuid());
            Terminal = new Terminal(Data, Directory, Output);
            Terminal.StartPlugin(typeof(WelteRixPlugin).Assembly);
        }

        public static LoyaltyStore Store => _server.Services.GetRequiredService<LoyaltyStore>();

        public TerminalData Data { get; }
        public string Directory { get; }
        public Terminal Terminal { get; }
        public StringWriter Output { get; } = new StringWriter();

        public string Text
        {
            // Locks the same StringWriter that the terminal locks while writing, so a read never
            // overlaps a line being written from a plug-in thread.
            get { lock (Output) return Output.ToString(); }
        }

        /// <summary>
        /// File.ReadAllText throws if the plug-in has not logged anything yet, since the file is
        /// created only on the first write.
        /// </summary>
        public string Log => File.ReadAllText(Path.Combine(Directory, "plugin.log"));

        /// <summary>
        /// Builds one product line of the given amount and, when a modifier name is given, one
        /// modifier of amount 1. An unknown name throws from First.
        /// </summary>
        public Order NewOrder(string product = "Latte", decimal amount = 1, string modifier = null) =>
            Terminal.CreateOrder(Data.Tables[0], new[]
            {
                new OrderProductItem(Product(product), amount,
                    modifier == null ? new OrderModifierItem[0] : new[] { new OrderModifierItem(Product(modifier), 1) }),
            });

        /// <summary>A new order with the guest of the card linked through the plug-in's first button.</summary>
        public Order GuestOrder(string card, string product = "Latte", decimal amount = 1)
        {
            var order = NewOrder(product, amount);

            Terminal.PressButton(Terminal.Buttons[0], order, card);
            // Fails the test unless the button press left loyalty data for the order.
            Assert.NotNull(LoyaltyData(order));

            return order;
        }

        public Product Product(string name) => Data.Products.First(p => p.Name == name);

        public PaymentType PaymentType(string name) => Data.PaymentTypes.First(p => p.Name == name);

        public static CustomData LoyaltyData(Order order) =>
            CustomDataHandler.TryGet(order.Id, out var data) ? data : null;

        /// <summary>The order the service holds for the order's loyalty data.</summary>
        public static RegisteredOrder Registered(Order order) =>
            Store.FindOrder(LoyaltyData(order).SendOrderResponse.OrderId);

        /// <summary>
        /// Checks up to 200 times, 100 ms apart, so about 20 seconds in all. The final assert
        /// checks once more, so a condition that became true only on the last wait still passes.
        /// </summary>
        public static void WaitFor(Func<bool> condition)
        {
            for (var i = 0; i < 200 && !condition(); i++)
                Thread.Sleep(100);

            Assert.True(condition());
        }

        public void Dispose()
        {
            // The plug-in may already have been stopped, by the test or by its own shutdown
            // request. The check keeps a second "plug-in stopped" line out of the output.
            if (Terminal.PluginRunning)
                Terminal.StopPlugin();
        }
    }
}
