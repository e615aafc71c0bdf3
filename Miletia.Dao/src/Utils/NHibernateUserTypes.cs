/*
 * Custom NHibernate IUserType mappings for UTC date-times, values stored as JSON text, and
 * nullable Guid, int, enum, bool and date-time columns. Each type reads the first named column in
 * NullSafeGet and writes one command parameter in NullSafeSet, sending DBNull for null. Every
 * mapping reports IsMutable false and returns values unchanged from DeepCopy, Replace, Assemble
 * and Disassemble. The date-time types use DateTime2 only when DaoHelper.NhibernateDialect names
 * the SQL Server 2008 dialect, and they force every DateTime to Kind Utc.
 */
using NHibernate;
using NHibernate.SqlTypes;
using NHibernate.Type;
using NHibernate.UserTypes;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Data;
using System.Data.Common;
using NHibernate.Engine;
using NHibernate.Dialect;
using Miletia.Dao.Dialect;

namespace Miletia.Dao.Utils
{
    /// <summary>
    /// NHibernate <c>UTC type</c> mapping that always expects/saves UTC
    /// </summary>
    public class UtcDateTimeUserType : IUserType
    {
        public bool Equals(object x, object y)
        {
            return object.Equals(x, y);
        }

        public int GetHashCode(object x)
        {
            return x.GetHashCode();
        }

        /// <summary>
        /// Local values are converted to UTC, while Unspecified ones keep their clock time and are
        /// relabelled UTC, so an Unspecified 10:00 becomes 10:00 UTC. A DBNull or other
        /// non-DateTime value returns DateTime.MinValue with Kind Utc, never null.
        /// </summary>
        public object NullSafeGet(DbDataReader rs, string[] names, ISessionImplementor session, object owner)
        {
            var obj = rs[names[0]];
            if (obj is DateTime)
            {
                var dt = (DateTime)obj;
                switch (dt.Kind)
                {
                    case DateTimeKind.Utc:
                        return dt;
                    case DateTimeKind.Local:
                        return dt.ToUniversalTime();
                    case DateTimeKind.Unspecified:
                        return DateTime.SpecifyKind(dt, DateTimeKind.Utc);
                }
            }
            return DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
        }

        /// <summary>
        /// Uses the same Kind rules as NullSafeGet: on a machine at UTC+2, a Local 10:00 is written
        /// as 08:00. Null or any non-DateTime value is written as DBNull.
        /// </summary>
        public void NullSafeSet(DbCommand cmd, object value, int index, ISessionImplementor session)
        {
            object newVal = DBNull.Value;
            if (value is DateTime)
            {
                var dt = (DateTime)value;
                switch (dt.Kind)
                {
                    case DateTimeKind.Utc:
                        newVal = dt;
                        break;
                    case DateTimeKind.Local:
                        newVal = dt.ToUniversalTime();
                        break;
                    case DateTimeKind.Unspecified:
                        newVal = DateTime.SpecifyKind(dt, DateTimeKind.Utc);
                        break;
                }
            }
            ((IDataParameter)cmd.Parameters[index]).Value = newVal;
        }

        public object DeepCopy(object value)
        {
            return value;
        }

        public object Replace(object original, object target, object owner)
        {
            return original;
        }

        public object Assemble(object cached, object owner)
        {
            return cached;
        }

        public object Disassemble(object value)
        {
            return value;
        }

        #region Default values for NHibernate

        public SqlType[] SqlTypes
        {
            get
            {
                // Only an exact match on the MsSql2008Dialect class name selects DateTime2; every
                // other dialect name gets DateTime.
                SqlType sqlType = DaoHelper.NhibernateDialect == "NHibernate.Dialect.MsSql2008Dialect" ?
                    new SqlType(DbType.DateTime2) : new SqlType(DbType.DateTime);
                return new[]{ sqlType };
            }
        }

        public Type ReturnedType
        {
            get
            {
                return typeof (DateTime);
            }
        }

        public bool IsMutable
        {
            get
            {
                return false;
            }
        }

        #endregion
    }

    /// <summary>
    /// Defines a JSON mapped type
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class JsonUserType<T>
        : IUserType
    {
        /// <summary>
        /// With Auto, $type is written only where the runtime type differs from the declared one,
        /// and it is honoured when reading. With includeType, All puts $type on the root object,
        /// and the resolver below keeps it off nested values. DefaultValueHandling.Ignore omits
        /// members holding default values, so on reading they get whatever the type's constructor
        /// sets.
        /// </summary>
        private JsonSerializerSettings GetSerializerSettings(bool includeType = false)
        {
            var settings = new JsonSerializerSettings
            {
                DefaultValueHandling = DefaultValueHandling.Ignore,
                TypeNameHandling = TypeNameHandling.Auto
            };
            if (includeType)
            {
                settings.TypeNameHandling = TypeNameHandling.All;
                settings.ContractResolver = new SuppressItemTypeNameContractResolver();
            }
            return settings;
        }

        bool IUserType.Equals(object x, object y)
        {
            return object.Equals(x, y);
        }

        public int GetHashCode(object x)
        {
            return x.GetHashCode();
        }

        public object NullSafeGet(DbDataReader rs, string[] names, ISessionImplementor session, object owner)
        {
            // The column must hold a string. DBNull yields default(T), which is null for reference
            // types.
            var obj = rs[names[0]];
            try
            {
                // Malformed JSON or a type mismatch fails the load, so a later save cannot
                // overwrite the stored text with NULL.
                return obj != DBNull.Value ? JsonConvert.DeserializeObject<T>((string)obj, GetSerializerSettings()) : default(T);
            }
            catch (Exception e)
            {
                throw new SerializationException(string.Format("Could not read the JSON of {0} as {1}", names[0], typeof(T)), e);
            }
        }

        public void NullSafeSet(DbCommand cmd, object value, int index, ISessionImplementor session)
        {
            object val;
            if (value is T)
            {
                var actualValue = (T)value;
                var actualType = value.GetType();
                // Example: with T = Shape and a Circle value, actualType differs from
                // ReturnedType, so the root gets a $type naming Circle and NullSafeGet later
                // rebuilds a Circle. A plain Shape is written without $type. Null fails the is T
                // test and is written as DBNull.
                var includeType = actualType != ReturnedType;
                val = JsonConvert.SerializeObject(actualValue, actualType, GetSerializerSettings(includeType));
            }
            else
            {
                val = DBNull.Value;
            }
            ((IDataParameter)cmd.Parameters[index]).Value = val;
        }

        /// <summary>
        /// DeepCopy keeps the same instance and Equals uses object.Equals, so edits made inside a
        /// loaded object compare equal to the snapshot. To have a change saved, assign a new
        /// instance that is not equal to the old one.
        /// </summary>
        public object DeepCopy(object value)
        {
            return value;
        }

        public object Replace(object original, object target, object owner)
        {
            return original;
        }

        public object Assemble(object cached, object owner)
        {
            return cached;
        }

        public object Disassemble(object value)
        {
            return value;
        }

        #region Default values for NHibernate

        public SqlType[] SqlTypes
        {
            get
            {
                // StringClobSqlType maps the JSON to a large-text column instead of a
                // length-limited string.
                return new SqlType[] { new StringClobSqlType() };
            }
        }

        public Type ReturnedType
        {
            get
            {
                return typeof(T);
            }
        }

        public bool IsMutable
        {
            get
            {
                return false;
            }
        }

        #endregion
    }

    /// <summary>
    /// A contract resolver that removes the ItemTypeNameHandling property from all containers including classes that has not been directly configured.
    /// </summary>
    public class SuppressItemTypeNameContractResolver
        : DefaultContractResolver
    {
        protected override JsonContract CreateContract(Type objectType)
        {
            var contract = base.CreateContract(objectType);
            var containerContract = contract as JsonContainerContract;
            if (containerContract == null) return contract;
            // Only a null ItemTypeNameHandling is replaced, so a value set by an attribute on the
            // type is kept. Non-container contracts, such as primitives, are returned unchanged.
            containerContract.ItemTypeNameHandling = containerContract.ItemTypeNameHandling ?? TypeNameHandling.None;
            return contract;
        }
    }

    [Serializable]
    abstract class NullableTypeConverter<T> : IUserType
    {
        /// <summary>
        /// Built from the DbType passed to the constructor, with length and precision 0.
        /// NullSafeSet stamps this DbType on every parameter it writes.
        /// </summary>
        protected SqlType[] sqlTypes;
        protected NullableTypeConverter(DbType databaseType)
        {
            sqlTypes = new[] { SqlTypeFactory.GetSqlType(databaseType, 0, 0) };
        }

        public SqlType[] SqlTypes
        {
            get { return sqlTypes; }
        }

        public Type ReturnedType
        {
            get { return typeof(T); }
        }

        public virtual object NullSafeGet(DbDataReader rs, string[] names, ISessionImplementor session, object owner)
        {
            var objValue = rs[names[0]];
            // The value is unboxed straight to T, so the provider must return exactly the
            // underlying type. For example, a boxed Int64 read by an int? mapping throws
            // InvalidCastException.
            return objValue != DBNull.Value ? (object)(T)rs[names[0]] : null;
        }

        public virtual void NullSafeSet(DbCommand cmd, object value, int index, ISessionImplementor session)
        {
            var parameter = (IDataParameter)cmd.Parameters[index];
            parameter.DbType = sqlTypes[0].DbType;
            // The value must be a T or its boxed underlying type, or the cast throws; null becomes
            // DBNull.
            parameter.Value = value != null ? (T)value : (object)DBNull.Value;
        }

        public bool IsMutable
        {
            get { return false; }
        }

        public object DeepCopy(object value)
        {
            return value;
        }

        public object Replace(object original, object target, object owner)
        {
            return original;
        }

        public object Assemble(object cached, object owner)
        {
            return cached;
        }

        public object Disassemble(object value)
        {
            return value;
        }

        public bool Equals(object x, object y)
        {
            // Two nulls compare as equal, as with object.Equals.
            return object.Equals(x, y);
        }

        public int GetHashCode(object x)
        {
            return x.GetHashCode();
        }
    }

    /// <summary>
    /// This subclass, and each one below, only fixes T and the DbType. Reading and writing come
    /// from NullableTypeConverter unless overridden.
    /// </summary>
    [Serializable]
    class NullableGuidTypeConverter : NullableTypeConverter<Guid?>
    {
        public NullableGuidTypeConverter()
            : base(DbType.Guid)
        {
        }
    }

    [Serializable]
    class NullableInt32TypeConverter : NullableTypeConverter<int?>
    {
        public NullableInt32TypeConverter()
            : base(DbType.Int32)
        {
        }
    }

    /// <summary>
    /// Stores an enum through the Int32 mapping. On reading, a boxed int unboxes to an int-based T,
    /// so a column value of 2 becomes the enum member whose value is 2. On writing, the boxed enum
    /// itself becomes the parameter value, with DbType Int32.
    /// </summary>
    [Serializable]
    class NullableEnumTypeConverter<T> : NullableInt32TypeConverter where T : Enum
    {
        public override object NullSafeGet(DbDataReader rs, string[] names, ISessionImplementor session, object owner)
        {
            var objValue = rs[names[0]];
            return objValue != DBNull.Value ? (object)(T)rs[names[0]] : null;
        }

        public override void NullSafeSet(DbCommand cmd, object value, int index, ISessionImplementor session)
        {
            var parameter = (IDataParameter)cmd.Parameters[index];
            parameter.DbType = sqlTypes[0].DbType;
            parameter.Value = value != null ? (T)value : (object)DBNull.Value;
        }
    }

    [Serializable]
    class NullableUTCDateTimeTypeConverter : NullableTypeConverter<DateTime?>
    {
        /// <summary>
        /// DateTime2 exists only on SQL Server 2008, as in UtcDateTimeUserType; other dialects get
        /// DateTime.
        /// </summary>
        public NullableUTCDateTimeTypeConverter()
            : base(DaoHelper.NhibernateDialect == "NHibernate.Dialect.MsSql2008Dialect" ? DbType.DateTime2 : DbType.DateTime)
        {
        }

        /// <summary>
        /// The stored clock time is kept and labelled UTC, so a column holding 10:00 comes back as
        /// 10:00 UTC. DBNull gives null.
        /// </summary>
        public override object NullSafeGet(DbDataReader rs, string[] names, ISessionImplementor session, object owner)
        {
            var objValue = rs[names[0]];
            return objValue != DBNull.Value ? DateTime.SpecifyKind((DateTime)rs[names[0]], DateTimeKind.Utc) : (DateTime?)null;
        }

        public override void NullSafeSet(DbCommand cmd, object value, int index, ISessionImplementor session)
        {
            var parameter = (IDataParameter)cmd.Parameters[index];
            parameter.DbType = sqlTypes[0].DbType;

            // Non-DateTime input, including null, becomes NULL; the DbType is still set first.
            if (!(value is DateTime)) {
                parameter.Value = DBNull.Value;
                return;
            }

            // Follows the same Kind rules as UtcDateTimeUserType.NullSafeSet: Utc values are kept,
            // Local values are converted, and Unspecified values are relabelled.
            var dt = (DateTime)value;
            switch (dt.Kind)
            {
                case DateTimeKind.Utc:
                    parameter.Value = dt;
                    break;
                case DateTimeKind.Local:
                    parameter.Value = dt.ToUniversalTime();
                    break;
                case DateTimeKind.Unspecified:
                    parameter.Value = DateTime.SpecifyKind(dt, DateTimeKind.Utc);
                    break;
            }
        }
    }

    /// <summary>
    /// Maps bool? to DbType.Boolean; all behaviour comes from the base class.
    /// </summary>
    [Serializable]
    class NullableBooleanTypeConverter : NullableTypeConverter<Boolean?>
    {
        public NullableBooleanTypeConverter()
            : base(DbType.Boolean)
        {
        }
    }

    /// <summary>
    /// Configured identically to NullableInt32TypeConverter: int? over DbType.Int32.
    /// </summary>
    [Serializable]
    class NullableIntTypeConverter : NullableTypeConverter<int?>
    {
        public NullableIntTypeConverter()
            : base(DbType.Int32)
        {
        }
    }
}
