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
        /// Stores the entity under a new key.
        /// </summary>
        public void Add(T entity)
        {
            _collection.Insert(new Entry { Id = Guid.NewGuid(), Value = entity });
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
