// Stand-in for the loyalty service that the WelteRix plug-in talks to over HTTP: guests with their cards and
// balances, the product list, and the orders registered, paid and cancelled. State lives in memory.
using System.Text.Json;

namespace LoyaltyServer
{
    public static class Program
    {
        public static void Main(string[] args) => Create(args).Run();

        /// <summary>The server with its settings (appsettings.json) and guests (guests.json) beside the program.</summary>
        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                Args = args,
                ContentRootPath = AppContext.BaseDirectory,
            });
            builder.Logging.ClearProviders();
            builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
            builder.Services.AddSingleton(new LoyaltyStore(Path.Combine(AppContext.BaseDirectory, "guests.json")));

            var app = builder.Build();
            var token = app.Configuration["Token"];

            app.UsePathBase(app.Configuration["PathBase"]);
            app.Use(async (context, next) =>
            {
                if (context.Request.Headers.Authorization != $"Bearer {token}")
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                else
                    await next();

                Console.WriteLine($"{context.Request.Method} {context.Request.PathBase}{context.Request.Path} -> {context.Response.StatusCode}");
            });
            app.UseRouting();

            var cafe = app.MapGroup("/bfftorsavel/cafe");

            cafe.MapGet("/card/{number}", (string number, LoyaltyStore store) =>
                store.FindCard(number) is { } guest ? Results.Ok(guest) : Results.NotFound());

            cafe.MapPost("/init", (List<Product> products, LoyaltyStore store) =>
                Results.Ok(new { count = store.SetProducts(products) }));

            cafe.MapPost("/order", (OrderRequest order, LoyaltyStore store) =>
                store.Register(order) is { } registered
                    ? Results.Ok(new { order_id = registered.Id, available_bonuses = registered.Offered })
                    : Results.BadRequest());

            cafe.MapPost("/order/pay", (OrderPay pay, LoyaltyStore store) =>
                store.Pay(pay.OrderId, pay.Bonuses) ? Results.Ok(new { order_id = pay.OrderId }) : Results.BadRequest());

            cafe.MapPost("/order/cancel", (OrderPay cancel, LoyaltyStore store) =>
                Results.Ok(new { order_id = store.Cancel(cancel.OrderId) ? cancel.OrderId : 0 }));

            return app;
        }
    }

    public class Owner
    {
        public string Id { get; set; }
        public string Firstname { get; set; }
        public string Lastname { get; set; }
        public string Middlename { get; set; }
        public string Organization { get; set; }
    }

    public class Guest
    {
        public string Number { get; set; }
        public string Type { get; set; }

        /// <summary>In hundredths.</summary>
        public int Balance { get; set; }

        public int Cashback { get; set; }
        public int Discount { get; set; }
        public Owner Owner { get; set; }
    }

    public class Tax
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public decimal Percent { get; set; }
        public bool Calculated { get; set; }
    }

    public class Product
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public decimal Price { get; set; }
        public string Unit { get; set; }
        public Tax Tax { get; set; }
    }

    public class Item
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public decimal Count { get; set; }
        public int Price { get; set; }
        public int Discount { get; set; }
        public int Total { get; set; }
    }

    public class OrderRequest
    {
        public string TableId { get; set; }
        public string TerminalId { get; set; }
        public string IikoId { get; set; }
        public string IikoNumber { get; set; }
        public string UserId { get; set; }
        public List<Item> Items { get; set; } = new();
    }

    public class OrderPay
    {
        public int OrderId { get; set; }
        public int Bonuses { get; set; }
    }

    public class RegisteredOrder
    {
        public int Id { get; init; }
        public Guest Guest { get; init; }
        public OrderRequest Request { get; init; }
        public int Total { get; init; }

        /// <summary>The bonuses offered for the order: the smaller of the guest's balance and the total.</summary>
        public int Offered { get; init; }

        public bool Paid { get; set; }
        public bool Cancelled { get; set; }

        /// <summary>What the payment did to the guest's balance, undone by a cancel.</summary>
        public int BalanceChange { get; set; }
    }

    /// <summary>The service's state: all of it behind one lock.</summary>
    public class LoyaltyStore
    {
        private readonly List<Guest> _guests;
        private readonly Dictionary<int, RegisteredOrder> _orders = new();

        public LoyaltyStore(string guestsPath)
        {
            _guests = JsonSerializer.Deserialize<List<Guest>>(File.ReadAllText(guestsPath),
                new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower });
        }

        public List<Product> Products { get; private set; } = new();

        public Guest FindCard(string number)
        {
            lock (this)
                return _guests.FirstOrDefault(g => g.Number == number);
        }

        public RegisteredOrder FindOrder(int id)
        {
            lock (this)
                return _orders.GetValueOrDefault(id);
        }

        public int SetProducts(List<Product> products)
        {
            lock (this)
            {
                Products = products;
                return Products.Count;
            }
        }

        /// <summary>Registers the order of a known guest under a new id; null for an unknown guest.</summary>
        public RegisteredOrder Register(OrderRequest request)
        {
            lock (this)
            {
                var guest = _guests.FirstOrDefault(g => g.Owner.Id == request.UserId);
                if (guest == null)
                    return null;

                var total = request.Items.Sum(i => i.Total);
                var order = new RegisteredOrder
                {
                    Id = _orders.Count + 1,
                    Guest = guest,
                    Request = request,
                    Total = total,
                    Offered = Math.Min(guest.Balance, total),
                };

                _orders.Add(order.Id, order);
                return order;
            }
        }

        /// <summary>Takes the bonuses from the balance and adds the cashback on the rest of the total.</summary>
        public bool Pay(int orderId, int bonuses)
        {
            lock (this)
            {
                if (!_orders.TryGetValue(orderId, out var order) || order.Paid || order.Cancelled
                    || bonuses < 0 || bonuses > order.Offered)
                    return false;

                order.BalanceChange = (order.Total - bonuses) * order.Guest.Cashback / 100 - bonuses;
                order.Guest.Balance += order.BalanceChange;
                order.Paid = true;
                return true;
            }
        }

        /// <summary>Cancels a registered order, undoing its payment; false when there is none to cancel.</summary>
        public bool Cancel(int orderId)
        {
            lock (this)
            {
                if (!_orders.TryGetValue(orderId, out var order) || order.Cancelled)
                    return false;

                if (order.Paid)
                    order.Guest.Balance -= order.BalanceChange;
                order.Cancelled = true;
                return true;
            }
        }
    }
}
