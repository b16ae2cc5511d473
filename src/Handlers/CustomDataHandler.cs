/*
 * Stores one CustomData object per order as JSON in front custom data, under the plugin key plus
 * an underscore and the order id. AddOrUpdate is the write path that also registers the order id
 * in OrdersDb, while Save writes the JSON only. RemoveAllOldOrders uses those OrdersDb ids to
 * delete the data of orders that are gone or deleted. Clear and AllExternalData instead scan the
 * orders returned by GetOrders. Readers treat a missing or empty value as no data.
 */
namespace Get.Front.WelteRix.Handlers
{
    using System;
    using System.Collections.Generic;

    using Get.Front.WelteRix.DB;

    using Newtonsoft.Json;

    using Resto.Front.Api;
    using Resto.Front.Api.Data.Orders;

    using Properties;

    using DTOs;

    /// <summary>
    /// Keeps per-order loyalty data as JSON in front custom data under
    /// "WelteRixData_&lt;orderId&gt;", and records each order id in OrdersDb for later cleanup.
    /// </summary>
    internal class CustomDataHandler
    {
        /// <summary>
        /// Success is judged by reading the stored key back after the write, because AddOrUpdate
        /// returns nothing.
        /// </summary>
        internal static bool TryAddCustomData(CustomData customData)
        {
            AddOrUpdate(customData);

            return Contains(customData.OrderId);
        }

        public static void AddOrUpdate(CustomData customData)
        {
            if (customData == null)
            {
                return;
            }

            var propName = WelteRixPlugin.CustomDataKey + string.Format("_{0}", customData.OrderId);
            var json = PluginContext.Operations.TryGetCustomData(propName);

            if (json == null)
            {
                json = string.Empty;
            }

            var order = PluginContext.Operations.GetOrderById(customData.OrderId);

            // An existing non-empty value is removed before the new JSON is written, so the stored
            // object is replaced whole and never merged with the old one.
            if (!string.IsNullOrEmpty(json))
            {
                PluginContext.Operations.TryRemoveCustomData(propName);
            }

            // The id is registered only once, so that RemoveAllOldOrders can later find this
            // order's data; order.Id is the same id that was looked up above.
            if (!OrdersDb.Contains(customData.OrderId))
            {
                OrdersDb.Add(order.Id);
            }

            PluginContext.Operations.AddOrUpdateCustomData(propName, JsonConvert.SerializeObject(customData));

            if (Settings.Default.FullLog)
            {
                LogHandler.LogPrinter.FullInfo($"Order {order.Number} (id: {order.Id})." +
                                               $" ExternalData has been successfully added." +
                                               $" Current ExternalData:\n{JsonConvert.SerializeObject(customData, Formatting.Indented)}");
            }
        }

        public static bool Contains(Guid orderId)
        {
            var propName = WelteRixPlugin.CustomDataKey + string.Format("_{0}", orderId);
            var json = PluginContext.Operations.TryGetCustomData(propName);

            return !string.IsNullOrEmpty(json);
        }

        public static bool TryGet(Guid orderId, out CustomData customData)
        {
            var propName = WelteRixPlugin.CustomDataKey + string.Format("_{0}", orderId);
            var json = PluginContext.Operations.TryGetCustomData(propName);

            // Missing JSON, empty JSON and JSON that deserializes to null all give false, with
            // customData set to null.
            customData = !string.IsNullOrEmpty(json)
                ? JsonConvert.DeserializeObject<CustomData>(json)
                : null;

            return customData != null;
        }

        /// <summary>
        /// Unlike AddOrUpdate, this neither registers the id in OrdersDb nor logs, so data written
        /// only here is not reached by RemoveAllOldOrders.
        /// </summary>
        public static void Save(CustomData customData)
        {
            var propName = WelteRixPlugin.CustomDataKey + string.Format("_{0}", customData.OrderId);

            PluginContext.Operations.AddOrUpdateCustomData(propName, JsonConvert.SerializeObject(customData));
        }

        /// <summary>
        /// Leaves the id in OrdersDb; RemoveAllOldOrders drops it once the order is deleted or
        /// gone.
        /// </summary>
        public static void Remove(Guid orderId)
        {
            var propName = WelteRixPlugin.CustomDataKey + string.Format("_{0}", orderId);

            if (PluginContext.Operations.TryRemoveCustomData(propName))
            {
                LogHandler.LogPrinter.FullInfo($"Order with id {orderId} remove from DB.");
            }
        }

        public static bool ContainsExternalDataByOrderId(Guid orderId)
        {
            var propName = WelteRixPlugin.CustomDataKey + string.Format("_{0}", orderId);
            var json = PluginContext.Operations.TryGetCustomData(propName);

            return !string.IsNullOrEmpty(json);
        }

        public static void Clear()
        {
            // Covers only the orders that GetOrders(false, true) returns, so data of any other
            // order remains.
            var orders = PluginContext.Operations.GetOrders(false, true);

            foreach (var order in orders)
            {
                var propName = WelteRixPlugin.CustomDataKey + string.Format("_{0}", order.Id);

                PluginContext.Operations.TryRemoveCustomData(propName);
            }
        }

        public static List<CustomData> AllExternalData()
        {
            var list = new List<CustomData>();
            var orders = PluginContext.Operations.GetOrders(false, true);

            foreach (var order in orders)
            {
                var propName = WelteRixPlugin.CustomDataKey + string.Format("_{0}", order.Id);
                var json = PluginContext.Operations.TryGetCustomData(propName);

                if (!string.IsNullOrEmpty(json))
                {
                    list.Add(JsonConvert.DeserializeObject<CustomData>(json));
                }
            }

            return list;
        }

        /// <summary>
        /// Walks the ids that OrdersDb holds rather than the current orders, so it also reaches
        /// orders the front no longer returns.
        /// </summary>
        public static void RemoveAllOldOrders()
        {
            var list = OrdersDb.GetAll();

            foreach (var id in list)
            {
                // Entries that are not valid Guid text are skipped and stay in OrdersDb.
                if (!Guid.TryParse(id, out Guid guid))
                {
                    continue;
                }

                var order = PluginContext.Operations.TryGetOrderById(guid);

                // The entry is kept if the order still exists and is not deleted. It is removed if
                // TryGetOrderById returned null or the status is Deleted.
                if (order != null && order.Status != OrderStatus.Deleted)
                {
                    continue;
                }

                // The key is built from the stored string, which matches the key AddOrUpdate used
                // because Add stored the Guid's default ToString() text.
                PluginContext.Operations.TryRemoveCustomData(WelteRixPlugin.CustomDataKey + "_" + id);
                OrdersDb.Remove(guid);
                LogHandler.LogPrinter.FullInfo($"Order with id {id} remove fromve DB");
            }
        }
    }
}
