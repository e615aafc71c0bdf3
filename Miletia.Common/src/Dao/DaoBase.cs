using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using LiteDB;

namespace Miletia.Common.Dao
{
    /// <summary>
    /// LiteDB storage of TModel values as TPoco documents, in the collection that the poco's
    /// EntityInfo attribute names (the type name without it). The database belongs to the caller
    /// and stays open on Dispose; a transaction begun and not committed is rolled back.
    /// </summary>
    public abstract class DaoBase<TPoco, TModel> : IDisposable where TPoco : Entity, new()
    {
        private readonly ILiteDatabase _database;
        private readonly ILiteCollection<TPoco> _collection;
        private bool _inTransaction;

        protected DaoBase(ILiteDatabase database)
        {
            _database = database;
            _collection = database.GetCollection<TPoco>(CollectionName);
        }

        protected static string CollectionName
        {
            get { return typeof(TPoco).GetCustomAttribute<EntityInfoAttribute>()?.Name ?? typeof(TPoco).Name; }
        }

        /// <summary>
        /// Narrows the query to the document stored for the model.
        /// </summary>
        protected abstract ILiteQueryable<TPoco> FindPredicate(ILiteQueryable<TPoco> query, TModel model);

        /// <summary>
        /// Copies the model into the poco.
        /// </summary>
        protected abstract void Load(TModel model, ref TPoco poco);

        public bool BeginTransaction()
        {
            _inTransaction = _database.BeginTrans();
            return _inTransaction;
        }

        public bool Commit()
        {
            _inTransaction = false;
            return _database.Commit();
        }

        public bool Rollback()
        {
            _inTransaction = false;
            return _database.Rollback();
        }

        public TPoco[] Get(Expression<Func<TPoco, bool>> predicate)
        {
            return _collection.Find(predicate).ToArray();
        }

        public bool Exists(Expression<Func<TPoco, bool>> predicate)
        {
            return _collection.Exists(predicate);
        }

        public bool Delete(BsonValue id)
        {
            return _collection.Delete(id);
        }

        /// <summary>
        /// Inserts the model. The timestamp is the time of the write batch; the pocos hold no
        /// field for it.
        /// </summary>
        public bool Save(TModel model, DateTime timestamp)
        {
            var poco = new TPoco();
            Load(model, ref poco);
            _collection.Insert(poco);
            return true;
        }

        /// <summary>
        /// Rewrites the stored document of the model; returns false when none is stored or when
        /// the model changes nothing in it.
        /// </summary>
        public bool Update(TModel model, DateTime timestamp)
        {
            var stored = FindPredicate(_collection.Query(), model).FirstOrDefault();
            if (stored == null)
            {
                return false;
            }
            var poco = _database.Mapper.ToObject<TPoco>(_database.Mapper.ToDocument(stored));
            Load(model, ref poco);
            return !EqualityComparer<TPoco>.Default.Equals(poco, stored) && _collection.Update(poco);
        }

        /// <summary>
        /// Drops the whole collection.
        /// </summary>
        public bool Drop()
        {
            return _database.DropCollection(CollectionName);
        }

        public void Dispose()
        {
            if (_inTransaction)
            {
                Rollback();
            }
        }
    }
}
