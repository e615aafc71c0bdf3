/*
 * An NHibernate user type that stores a Guid in a 36-character string column and parses it back on
 * read. Because it reports itself as immutable, DeepCopy, Replace, Assemble and Disassemble all
 * return the value they are given.
 */
using System;
using System.Data;
using System.Data.Common;
using NHibernate.Engine;
using System.Text;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlTypes;
using NHibernate.Type;
using NHibernate.UserTypes;

namespace Miletia.Dao.Utils
{
	class StringBackedGuidUserType : IUserType
	{
		public bool Equals(object x, object y)
		{
			return x.Equals(y);
		}

		public int GetHashCode(object x)
		{
			return x.GetHashCode();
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

		/// <summary>
		/// 36 fits the default Guid text form: 32 hex digits and 4 hyphens.
		/// </summary>
		private static readonly SqlType[] PrivateSqlTypes = new[] { SqlTypeFactory.GetString(36) };

		public SqlType[] SqlTypes { get { return PrivateSqlTypes; } }

		public Type ReturnedType { get { return typeof(Guid); } }

		public bool IsMutable { get { return false; } }

		public void NullSafeSet(DbCommand cmd, object value, int index, ISessionImplementor session)
		{
			// Guid.ToString() uses the hyphenated "D" format, which matches the 36-character
			// column.
			NHibernateUtil.String.NullSafeSet(cmd, value.ToString(), index, session);
		}

		public object NullSafeGet(DbDataReader rs, string[] names, ISessionImplementor session, object owner)
		{
			// Reads the column as a string and parses it with the Guid(string) constructor.
			return new Guid(NHibernateUtil.String.NullSafeGet(rs, names[0], session).ToString());
		}
	}
}
