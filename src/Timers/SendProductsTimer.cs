/*
 * Periodically uploads to the SolraRen service the active products that appear in the menus of
 * this terminal's restaurant sections. The constructor starts a thread-pool timer that fires at
 * once and then every SendProductsTimeout. Each tick filters the products, sends them through
 * ApiClient and reports progress or errors as front messages, and Dispose stops the timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Get.Front.WelteRix.Api;
using Get.Front.WelteRix.DTOs;
using Get.Front.WelteRix.Handlers;
using Get.Front.WelteRix.Properties;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api;
using Resto.Front.Api.Data.Organization.Sections;

namespace Get.Front.WelteRix.Timers
{
    /// <summary>
    /// Timer for sending nomenclature.
    /// </summary>
    internal class SendProductsTimer : IDisposable
    {
        /// <summary>
        /// Source for logs.
        /// </summary>
        private const string _source = "[SendProductsTimer]";

        /// <summary>
        /// Timer for sending products.
        /// </summary>
        private static Timer _timer;

        /// <summary>
        /// Timer for sending products.
        /// </summary>
        public SendProductsTimer()
        {
            // The timer field is static, so all instances share it and each constructor call
            // replaces it. A due time of zero starts the first upload at once, and later ticks do
            // not wait for a previous run to finish.
            _timer = new Timer(SendNomenclature, null,
                TimeSpan.FromSeconds(0),
                Settings.Default.SendProductsTimeout);
        }

        /// <summary>
        /// Send nomenclature to SolraRen.
        /// </summary>
        private async void SendNomenclature(object state)
        {
            // A timer callback must return void, hence async void. No exception escapes, because
            // SendNomenclatureAsync catches them all.
            await SendNomenclatureAsync();
        }

        /// <summary>
        /// Sends nomenclature to SolraRen for the current terminal.
        /// </summary>
        /// <returns></returns>
        private static async Task SendNomenclatureAsync()
        {
            try
            {
                PluginContext.Operations.AddWarningMessage(
                    "Началась отправка номенклатуры в SolraRen. Пожалуйста, подождите...",
                    "WelteRix");

                PluginContext.Operations.GetHostTerminalsGroup();
                var restSections = PluginContext.Operations.GetHostTerminalRestaurantSections().ToList() ?? new List<IRestaurantSection>();
                var allProducts = PluginContext.Operations.GetActiveProducts()?.ToList() ?? new List<IProduct>();
                var productsToSend = new List<IProduct>();
                // A product is kept if any of its menu sections shares an id with one of the
                // terminal's restaurant sections, and break adds it only once. For example,
                // sections A and B against terminal sections B and C add the product once, at B.
                foreach (var product in allProducts)
                {
                    var menuSections = product.GetIncludedInMenuSections().ToList();
                    foreach (var restSection in restSections)
                    {
                        if (menuSections.FirstOrDefault(s => s.Id == restSection.Id) != null)
                        {
                            productsToSend.Add(product);
                            break;
                        }
                    }
                }
                // Having no sections or no matches ends the run with an error message. With the
                // 02:00:00 default, the message shows 120 minutes until the retry.
                if (restSections.Count == 0 || productsToSend.Count == 0)
                {
                    PluginContext.Operations.AddErrorMessage(
                        $"Не найдена номенклатура для отправки в SolraRen. Повторная попытка через {Settings.Default.SendProductsTimeout.TotalMinutes} минут.",
                        "WelteRix");

                    LogHandler
                        .LogPrinter
                        .Warn(_source, $"Products will not be sent because no active products could be found for this terminal.");

                    return;
                }

                LogHandler.LogPrinter.Info($"Count products for send: {productsToSend.Count}");

                await ApiClient.SendNomenclature(Product.GetProducts(productsToSend));

                PluginContext.Operations.AddNotificationMessage(
                    "Номенклатура успешно отправлена в SolraRen.",
                    "WelteRix");
            }
            catch (Exception ex)
            {
                // Failures are only logged and shown to the cashier; the next tick retries on
                // schedule.
                LogHandler.LogPrinter.Error(_source, ex);
                LogHandler.LogPrinter.FullError(_source, ex);

                PluginContext.Operations.AddErrorMessage(
                    $"Произошла ошибка при отправке номенклатуры в SolraRen. Повторная попытка через {Settings.Default.SendProductsTimeout.TotalMinutes} минут.",
                    "WelteRix");
            }
        }

        /// <summary>
        /// Disposed.
        /// </summary>
        public void Dispose()
        {
            _timer?.Dispose();
        }
    }
}
