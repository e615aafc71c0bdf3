/*
 * Data access over LiteDB for entities of type T, looked up by BsonValue id or by a LINQ
 * predicate. Models of type TU are written either one at a time, returning a success bool, or as a
 * collection stamped with a single timestamp and returning nothing. Instances are IDisposable.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using LiteDB;

namespace Miletia.Common.Dao
{

    public delegate void EntityHandler<TU>(TU a);

    public interface IDao<T,TU> : IDisposable where T : Entity
    { 
        bool Exists(BsonValue id);
        T Get(BsonValue id);
        bool Delete(BsonValue id);

        bool Exists(Expression<Func<T, bool>> predicate);
        T[] Get(Expression<Func<T, bool>> predicate);
        bool Delete(Expression<Func<T, bool>> predicate);

        void Save(ICollection<TU> array, DateTime timestamp);
        void Update(ICollection<TU> array, DateTime timestamp);
        void SaveOrUpdate(ICollection<TU> array, DateTime timestamp);

        bool Exists(TU model);
        bool Save(TU model,DateTime timestamp);
        bool Update(TU model,DateTime timestamp);
        bool SaveOrUpdate(TU model,DateTime timestamp);
       
        bool DeleteAll();
        bool Drop();

       
    }


}
