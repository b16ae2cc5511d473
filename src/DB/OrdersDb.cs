/*
 * Keeps three persistent lists in one local database file: ids of orders that carry plugin data,
 * and two lists of FailedOrder records. The constructor opens the file in the plugin's data
 * storage directory and assigns the shared static collections, so an OrdersDb must be constructed
 * before any static member is called. Dispose closes the database that all of them use. Order ids
 * are stored as Guid.ToString() text, and each Remove method first finds the collection key of the
 * matching entry and then deletes by that key.
 */
using Get.Common.Cache;
using Get.Front.WelteRix.DTOs;
using Resto.Front.Api;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Get.Front.WelteRix.DB
{
    internal class OrdersDb : IDisposable
    {
        /// <summary>
        /// Static and shared by every instance, so a second construction replaces the database and
        /// all three collections.
        /// </summary>
        private static DataBase _db;

        private static LiteDatabaseCollection<string> _orderIds;

        private static LiteDatabaseCollection<FailedOrder> _failedCancelOrderIds;

        private static LiteDatabaseCollection<FailedOrder> _failedCloseOrdersIds;

        private const string _dbName = "OrderInfo.db";
        private const string _ordersIdsCollName = "OrderIds";
        private const string _failedCancelOrdersCollName = "FailedCancelOrders";
        private const string _failedCloseOrdersCollName = "FailedCloseOrders";

        public OrdersDb()
        {
            _db = new DataBase(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), _dbName));
            _orderIds = _db.CreateNewCollection<string>(_ordersIdsCollName);
            _failedCancelOrderIds = _db.CreateNewCollection<FailedOrder>(_failedCancelOrdersCollName);
            _failedCloseOrdersIds = _db.CreateNewCollection<FailedOrder>(_failedCloseOrdersCollName);
        }

        #region Orders

        /// <summary>
        /// Does not check for duplicates; CustomDataHandler.AddOrUpdate calls Contains first.
        /// </summary>
        public static void Add(Guid orderId)
        {
            _orderIds.Add(orderId.ToString());
        }

        public static bool Contains(Guid orderId)
        {
            // Matches on the same string form that Add wrote, and a null entity list counts as not
            // found.
            return _orderIds.GetAllEntities()?.FirstOrDefault(i => i == orderId.ToString()) != null;
        }

        public static List<string> GetAll()
        {
            // Returns a copy, so callers such as RemoveAllOldOrders can remove entries while
            // iterating it; a null entity list yields an empty list.
            return new List<string>(_orderIds.GetAllEntities() ?? new List<string>());
        }

        /// <summary>
        /// Looks up the collection key under which Add stored the id as a string; an id that is not
        /// stored removes nothing.
        /// </summary>
        public static void Remove(Guid orderId)
        {
            var guid = _orderIds.GetAll().FirstOrDefault(i => i.Value == orderId.ToString()).Key;

            if (guid == Guid.Empty) return;

            _orderIds.Remove(guid);
        }
        #endregion

        #region Failed Canceled Orders

        /// <summary>
        /// Adds without a duplicate check; ContainsFailedCancelOrder can be called first to avoid
        /// repeats by Id.
        /// </summary>
        public static void AddFailedCancelOrder(FailedOrder failedOrder)
        {
            _failedCancelOrderIds.Add(failedOrder);
        }

        public static bool ContainsFailedCancelOrder(FailedOrder failedOrder)
        {
            return _failedCancelOrderIds.GetAllEntities()?.FirstOrDefault(i => i.Id == failedOrder.Id) != null;
        }

        public static List<FailedOrder> GetAllFailedCancelOrders()
        {
            return new List<FailedOrder>(_failedCancelOrderIds.GetAllEntities() ?? new List<FailedOrder>());
        }

        public static void RemoveFailedCancelOrder(FailedOrder failedOrder)
        {
            // Uses the same key lookup as Remove, matching by FailedOrder.Id; the null-conditional
            // skips entries whose stored value is null.
            var guid = _failedCancelOrderIds.GetAll().FirstOrDefault(i => i.Value?.Id == failedOrder.Id).Key;

            if (guid == Guid.Empty) return;

            _failedCancelOrderIds.Remove(guid);
        }
        #endregion

        #region Сlosed Orders

        public static void AddFailedCloseOrder(FailedOrder failedOrder)
        {
            _failedCloseOrdersIds.Add(failedOrder);
        }

        public static bool ContainsFailedCloseOrder(FailedOrder failedOrder)
        {
            return _failedCloseOrdersIds.GetAllEntities()?.FirstOrDefault(i => i.Id == failedOrder.Id) != null;
        }

        public static List<FailedOrder> GetAllFailedCloseOrders()
        {
            return new List<FailedOrder>(_failedCloseOrdersIds.GetAllEntities() ?? new List<FailedOrder>());
        }

        public static void RemoveFailedCloseOrder(FailedOrder failedOrder)
        {
            var guid = _failedCloseOrdersIds.GetAll().FirstOrDefault(i => i.Value?.Id == failedOrder.Id).Key;

            if (guid == Guid.Empty) return;

            _failedCloseOrdersIds.Remove(guid);
        }
        #endregion

        /// <summary>
        /// Disposes the shared static database, which every instance and every static method of
        /// this class uses.
        /// </summary>
        public void Dispose()
        {
            _db?.Dispose();
        }
    }
}
