/*
 * Wraps this plugin's HTTP calls to a remote service: the constructor builds a shared static
 * HttpClient with a base address, a 30-second timeout and a bearer token, and static methods then
 * post products, look up guest cards, and send, pay and cancel orders. Each of these methods goes
 * through SendRequest, which calls Request and turns failures into error messages shown to the
 * cashier. Request maps HTTP status codes to exceptions or a null result. Because the client is
 * static, an ApiClient must be constructed before any static method runs, and successful bodies
 * are deserialized with Newtonsoft.Json.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reactive.Disposables;
using System.Text;
using System.Threading.Tasks;
using Get.Front.WelteRix.DTOs;
using Get.Front.WelteRix.Handlers;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.UI;
using static Get.Front.WelteRix.Properties.Settings;
namespace Get.Front.WelteRix.Api
{
    internal class ApiClient : IDisposable
    {
        private const string _source = "[ApiClient]";
        private const string _post = "POST";
        private const string _get = "GET";
        private const string _authHeaderName = "Authorization";
        private const string _pluginName = "WelteRix";
        /// <summary>
        /// Read once from settings when the type is initialized, so a token changed later in
        /// settings is not picked up by this field.
        /// </summary>
        private static string _token = Default.Token;
        /// <summary>
        /// Only one trailing slash is removed, so relative paths that start with "/" can be
        /// appended without doubling it.
        /// </summary>
        private readonly string _endpoint = Default.EndPoint.EndsWith("/")
            ? Default.EndPoint.Remove(Default.EndPoint.Length - 1, 1)
            : Default.EndPoint;
        /// <summary>
        /// Static and shared by all instances; each new ApiClient replaces the client and the
        /// disposable set, and Dispose on any instance disposes whichever client was created last.
        /// </summary>
        private static HttpClient _httpClient;
        private static CompositeDisposable _subs;
        public ApiClient()
        {
            _httpClient = new HttpClient(new HttpClientHandler()) 
            {
                BaseAddress = new Uri(_endpoint),
                Timeout = TimeSpan.FromSeconds(30)
            };
            _httpClient.DefaultRequestHeaders.Add(_authHeaderName, $"Bearer {_token}");
            _subs = new CompositeDisposable
            {
                _httpClient
            };
        }
        /// <summary>
        /// Returns the response body on success, null on a 404 whose body lacks "not found", and
        /// throws for other failures; the exception messages start with "Error &lt;code&gt;", which
        /// SendRequest matches on.
        /// </summary>
        private static async Task<string> Request(string method, string uri, object data = null)
        {
            // An absolute URL is built by hand, so a base of ".../x" plus "/bfftorsavel/cafe/init"
            // gives ".../x/bfftorsavel/cafe/init".
            string url = _httpClient.BaseAddress.AbsoluteUri + uri;
            // With no data the body is the JSON literal "null". The content is only sent on POST.
            string json = JsonConvert.SerializeObject(data);
            StringContent content = new StringContent(json, Encoding.UTF8, "application/json");

            // If the header is missing it is re-added with the raw token, without the "Bearer "
            // prefix the constructor uses.
            if (!_httpClient.DefaultRequestHeaders.Contains(_authHeaderName))
            {
                _httpClient.DefaultRequestHeaders.Add(_authHeaderName, _token);
            }
            LogHandler.LogPrinter.Info(_source, $"Request [{method}]: {url}");
            if (method != _get)
            {
                LogHandler.LogPrinter.FullInfo(_source, $"Request body: {json}");
            }

            // Only POST and GET are supported; any other method throws, and SendRequest reports
            // that as a generic error and returns null.
            HttpResponseMessage response = method == _post ? await _httpClient.PostAsync(url, content) :
                method == _get ? await _httpClient.GetAsync(url) :
                throw new Exception($"API method not found. Uri: {uri}, method: {method}");
            string responseText = response.Content.ReadAsStringAsync().Result;
            // One trailing newline is stripped and one leading newline is added so the body logs
            // on its own line, for example "{}\n" becomes "\n{}". Newtonsoft.Json ignores the
            // leading whitespace.
            if (!string.IsNullOrEmpty(responseText) && responseText.EndsWith("\n"))
            {
                responseText = responseText.Remove(responseText.Length - 1, 1);
            }
            if(!string.IsNullOrEmpty(responseText) && !responseText.StartsWith("\n"))
            {
                responseText = "\n" + responseText;
            }
            LogHandler.LogPrinter.FullInfo(_source, $"Response:{responseText}");
            // Must run before the plain 404 check: a 404 whose body mentions "not found" is an
            // error, while any other 404 yields null.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound && responseText.ToLower().Contains("not found"))
            {
                throw new Exception($"Error {(int)response.StatusCode} ({response.StatusCode}). Not found error.");
            }
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                return null;
            }
            // "bad number" in the body throws even when the status code is a success.
            if (response.StatusCode == System.Net.HttpStatusCode.BadRequest || responseText.Contains("bad number"))
            {
                throw new Exception($"Error {(int)response.StatusCode} ({response.StatusCode}). Bad request.");
            }
            if (response.StatusCode == System.Net.HttpStatusCode.Forbidden || response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                throw new Exception($"Error {(int)response.StatusCode} ({response.StatusCode}). Check token to the config file.");
            }
            if (response.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable || response.StatusCode == System.Net.HttpStatusCode.InternalServerError)
            {
                throw new Exception($"Error {(int)response.StatusCode} ({response.StatusCode}). Server error.");
            }
            if (response.StatusCode == System.Net.HttpStatusCode.RequestEntityTooLarge)
            {
                throw new Exception($"Error {(int)response.StatusCode} ({response.StatusCode}). Request Entity Too Large.");
            }
            // Fallback for any remaining non-2xx status, with the body in the message.
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"Error {(int)response.StatusCode} ({response.StatusCode}). Response: {responseText}");
            }

            LogHandler.LogPrinter.Info(_source, $"Response status code: {(int)response.StatusCode} ({response.StatusCode}).");
            return responseText;
        }

        /// <summary>
        /// Converts failures into cashier messages. Access, server and connectivity failures are
        /// rethrown as WebException; every other error returns null.
        /// </summary>
        private static async Task<string> SendRequest(string method, string uri, IViewManager vm, object data = null)
        {
            try
            {
                return await Request(method, uri, data);
            }
            catch (Exception ex)
            {
                LogHandler.LogPrinter.Error(_source, ex.InnerException ?? ex);
                LogHandler.LogPrinter.FullError(_source, ex);
                
                // Depends on Request's message format, for example "Error 401 (Unauthorized)...".
                if (ex.Message.Contains("Error 401") || ex.Message.Contains("Error 403"))
                {
                    PluginContext.Operations.AddErrorMessage
                        ("Доступ запрещен\nПроверьте настройки авторизации и повторите запрос.", _pluginName);
                    // Rethrown as a bare WebException after the cashier has been notified;
                    // callers such as OrderPay catch it, and HttpRequestException, as connectivity
                    // or access failures.
                    throw new System.Net.WebException();
                }
                // Matches the 500 and 503 message from Request.
                if (ex.Message.Contains("Server error"))
                {
                    PluginContext.Operations.AddErrorMessage
                        ("Внутренняя ошибка сервиса. Подождите и повторите запрос.", _pluginName);
                    throw new System.Net.WebException();
                }
                // Detects an unreachable host by a SocketException nested two levels deep and by
                // its localized message text.
                if (ex.InnerException?.InnerException is System.Net.Sockets.SocketException socketError &&
                    socketError.Message.Contains("Сделана попытка выполнить операцию на сокете для недоступного хоста"))
                {
                    PluginContext.Operations.AddErrorMessage
                        ("Сервер недоступен. Проверьте подключение к интернету", _pluginName);
                    throw new System.Net.WebException();
                }
                // The bare throw keeps the original exception and stack trace for the caller.
                if (ex is System.Net.WebException || ex is HttpRequestException)
                {
                    PluginContext.Operations.AddErrorMessage
                        ("Сервер недоступен. Проверьте подключение к интернету", _pluginName);
                    throw;
                }
                // Reached for 400, 413, a 404 with "not found", unsupported methods and other
                // unexpected errors, so callers get null instead of an exception.
                PluginContext.Operations.AddErrorMessage
                    ("Произошла ошибка при отправке запроса.", _pluginName);
                return null;
            }
        }

        internal static async Task SendNomenclature(List<Product> products)
        {
            string uri = $"/bfftorsavel/cafe/init";

            // The response body is discarded and no view manager is passed.
            await SendRequest(_post, uri, null, products);
        }
        internal static async Task<CyberGuest> GetCyberGuest(string cardNumber, IViewManager vm) 
        {
            string uri = $"/bfftorsavel/cafe/card/{cardNumber}";

            string json = await SendRequest(_get, uri, vm);

            // Null on a plain 404 or on a handled error; otherwise the body is deserialized as a
            // CyberGuest.
            return string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<CyberGuest>(json);
        }
        /// <summary>
        /// WebException and HttpRequestException from SendRequest propagate to the caller.
        /// </summary>
        internal static async Task<SendOrderResponse> SendOrder(Order order, IViewManager vm = null)
        {
            string uri = $"/bfftorsavel/cafe/order";
            string json = await SendRequest(_post, uri, vm, order);

            return string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<SendOrderResponse>(json);
        }
        /// <summary>
        /// Connectivity and access failures are turned into a payment-specific message and a null
        /// result, so this method does not rethrow WebException or HttpRequestException.
        /// </summary>
        internal static async Task<OrderIdData> OrderPay(OrderPay orderPay, IViewManager vm = null)
        {
            try
            {
                string uri = $"/bfftorsavel/cafe/order/pay";
                string json = await SendRequest(_post, uri, vm, orderPay);

                return string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<OrderIdData>(json);
            }
            catch (Exception ex) when (ex is System.Net.WebException || ex is HttpRequestException)
            {
                // This message replaces nothing: SendRequest has already shown its own message
                // before rethrowing, so the cashier sees both.
                PluginContext.Operations.AddErrorMessage
                    ("Не удалось отправить оплату по заказу. Проверьте интернет соединение. Отмените заказ и закройте его повторно.",
                    _pluginName);
                return null;
            }
        }
        /// <summary>
        /// Unlike OrderPay, connectivity and access exceptions propagate from here to the caller.
        /// </summary>
        internal static async Task<OrderIdData> OrderCancel(OrderIdData orderIdData, IViewManager vm = null)
        {
            string uri = $"/bfftorsavel/cafe/order/cancel";
            string json = await SendRequest(_post, uri, vm, orderIdData);

            return string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<OrderIdData>(json);
        }

        public void Dispose()
        {
            // The null-conditional covers the case where no ApiClient constructor has run yet.
            // Disposing _subs also disposes the shared HttpClient.
            _subs?.Dispose();
        }
    }
}
