// The example host, a stand-in for the point-of-sale terminal program: it loads the WelteRix plug-in into the
// in-memory terminal and turns the cashier's typed actions, one a line, into the terminal's calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Resto.Front.Api.Extensions.Data;
using Resto.Front.Api.InMemory;

namespace FrontHost
{
    public static class Program
    {
        private const string Help =
            "actions: session open|close; order <table> <product>[*amount][+modifier]...; select <order>;\n" +
            "         screen edit|pay|other; button <n> [card]; payment-screen; bill; cancel-bill;\n" +
            "         pay <payment type>; delete-payment <n>; close; refund; delete; help; quit";

        public static TerminalData ReadTerminalData(string path) =>
            JsonSerializer.Deserialize<TerminalData>(File.ReadAllText(path),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

        public static void Main()
        {
            var data = ReadTerminalData(Path.Combine(AppContext.BaseDirectory, "terminal.json"));
            var terminal = new Terminal(data, Path.Combine(AppContext.BaseDirectory, "PluginData"), Console.Out);

            terminal.StartPlugin(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Get.Front.WelteRix.dll")));
            for (var i = 0; i < terminal.Buttons.Count; i++)
                Console.WriteLine($"button {i + 1}: {terminal.Buttons[i]}");
            Console.WriteLine(Help);

            Order order = null;
            string line;

            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                    continue;
                if (words[0] == "quit")
                    break;

                Console.WriteLine($"> {line}");
                try
                {
                    order = Act(terminal, order, words);
                }
                catch (Exception ex) when (ex is InvalidOperationException || ex is FormatException || ex is IndexOutOfRangeException || ex is ArgumentException)
                {
                    Console.WriteLine($"? {ex.Message}");
                }

                if (order != null)
                    Console.WriteLine(Describe(order));
            }

            if (terminal.PluginRunning)
                terminal.StopPlugin();
        }

        /// <summary>Carries out one action and returns the order the cashier has open after it.</summary>
        private static Order Act(Terminal terminal, Order order, string[] words)
        {
            Order Open() => order ?? throw new InvalidOperationException("no order: create one with 'order'");

            switch (words[0])
            {
                case "session":
                    if (words[1] == "open")
                        terminal.OpenCafeSession();
                    else
                        terminal.CloseCafeSession();
                    return order;
                case "order":
                    var table = terminal.Data.Tables.First(t => t.Number == int.Parse(words[1]));
                    return terminal.CreateOrder(table, words.Skip(2).Select(w => ParseItem(terminal.Data, w)).ToList());
                case "select":
                    return (Order)terminal.GetOrders(true, true).First(o => o.Number == int.Parse(words[1]));
                case "screen":
                    terminal.ShowScreen(words[1] == "edit" ? Terminal.OrderEditScreen
                        : words[1] == "pay" ? Terminal.OrderPayScreen : Terminal.OtherScreen);
                    return order;
                case "button":
                    terminal.PressButton(terminal.Buttons[int.Parse(words[1]) - 1], Open(), words.ElementAtOrDefault(2));
                    return order;
                case "payment-screen":
                    terminal.GoToPayment(Open());
                    return order;
                case "bill":
                    terminal.PrintBill(Open());
                    return order;
                case "cancel-bill":
                    terminal.CancelBill(Open());
                    return order;
                case "pay":
                    terminal.AddPayment(Open(), terminal.Data.PaymentTypes.First(p => p.Name.Equals(words[1], StringComparison.OrdinalIgnoreCase)));
                    return order;
                case "delete-payment":
                    terminal.DeletePayment(Open(), Open().Payments[int.Parse(words[1]) - 1]);
                    return order;
                case "close":
                    terminal.PayAndClose(Open());
                    return order;
                case "refund":
                    terminal.Refund(Open());
                    return order;
                case "delete":
                    terminal.DeleteOrder(Open());
                    return order;
                default:
                    Console.WriteLine(Help);
                    return order;
            }
        }

        /// <summary>Reads an item such as Latte*2+Syrup: a product, its amount and its modifiers.</summary>
        private static OrderProductItem ParseItem(TerminalData data, string word)
        {
            Product Find(string name) => data.Products.First(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

            var parts = word.Split('+');
            var productAndAmount = parts[0].Split('*');
            var amount = productAndAmount.Length > 1 ? decimal.Parse(productAndAmount[1], CultureInfo.InvariantCulture) : 1;

            return new OrderProductItem(Find(productAndAmount[0]), amount,
                parts.Skip(1).Select(m => new OrderModifierItem(Find(m), 1)));
        }

        private static string Describe(Order order)
        {
            var lines = new List<string>
            {
                $"order {order.Number}, table {order.Tables[0].Number}: {order.Status}" +
                (order.BillTime.HasValue ? ", bill printed" : "")
            };

            foreach (var item in order.Items)
            {
                lines.Add($"  {item.Product.Name} x{item.Amount}: {item.Cost:0.00} -> {item.ResultSum:0.00}");
                lines.AddRange(item.Modifiers.Select(m => $"    + {m.Product.Name} x{m.PayableAmount}: {m.Cost:0.00} -> {m.ResultSum:0.00}"));
            }

            lines.AddRange(order.Discounts.Select(d => $"  discount {d.DiscountType.Name}: {d.DiscountSum:0.00}"));
            lines.AddRange(order.Payments.Select((p, i) => $"  payment {i + 1} {p.Type.Name}: {p.Sum:0.00}"));
            lines.Add($"  full {order.FullSum:0.00}, to pay {order.ResultSum:0.00}, unpaid {order.GetUnpaidSum():0.00}");

            return string.Join(Environment.NewLine, lines);
        }
    }
}
