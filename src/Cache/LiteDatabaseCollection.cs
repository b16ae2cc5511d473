using System;
using System.Collections.Generic;
using System.Linq;
using LiteDB;

namespace Get.Common.Cache
{
    /// <summary>
    /// Entities of one type, each stored under a Guid key of its own.
    /// </summary>
    public class LiteDatabaseCollection<T>
    {
        public class Entry
        {
            public Guid Id { get; set; }

            public T Value { get; set; }
        }

        private readonly ILiteCollection<Entry> _collection;

        internal LiteDatabaseCollection(ILiteCollection<Entry> collection)
        {
            _collection = collection;
        }

        /// <summary>
        /// Stores the entity under a new key and returns that key.
        /// </summary>
        public Guid Add(T entity)
        {
            var key = Guid.NewGuid();

            _collection.Insert(new Entry { Id = key, Value = entity });

            return key;
        }

        public List<T> GetAllEntities()
        {
            return _collection.FindAll().Select(e => e.Value).ToList();
        }

        public List<KeyValuePair<Guid, T>> GetAll()
        {
            return _collection.FindAll().Select(e => new KeyValuePair<Guid, T>(e.Id, e.Value)).ToList();
        }

        public bool Remove(Guid key)
        {
            return _collection.Delete(key);
        }
    }
}
