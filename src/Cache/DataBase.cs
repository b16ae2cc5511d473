using System;
using LiteDB;

namespace Get.Common.Cache
{
    /// <summary>
    /// A LiteDB file that holds named collections; the file is created when it does not exist.
    /// </summary>
    public class DataBase : IDisposable
    {
        private readonly LiteDatabase _db;

        public DataBase(string path)
        {
            _db = new LiteDatabase(path);
        }

        public LiteDatabaseCollection<T> CreateNewCollection<T>(string name)
        {
            return new LiteDatabaseCollection<T>(_db.GetCollection<LiteDatabaseCollection<T>.Entry>(name));
        }

        public void Dispose()
        {
            _db.Dispose();
        }
    }
}
