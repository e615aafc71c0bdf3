/*
 * Fluent NHibernate mapping extensions that attach custom user types, SQL types, lengths,
 * nullability and defaults to property and identity mappings. Several are aliases of one another:
 * CustomGuid and AsCustomGuid, CustomInt and AsCustomInt, CustomText and AsText, and
 * CustomDateTime and AsDateTime. AsDateTime alone depends on the dialect, which it reads from
 * DaoHelper.NhibernateDialect while the mapping is being built.
 */
using System;
using FluentNHibernate.Conventions;
using FluentNHibernate.Mapping;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;
using NHibernate.Type;

namespace Miletia.Dao.Utils
{
	public static class SchemaUtils
	{
		/// <summary>
		/// The length of a JSON column, see AsJson.
		/// </summary>
		public const int JsonLength = 16777215;

		public static PropertyPart CustomDateTime(this PropertyPart propertyPart)
		{
			return propertyPart.AsDateTime();
		}

		public static PropertyPart AsDateTime(this PropertyPart propertyPart)
		{
			// The dialect name is compared exactly, so only this string selects datetime2; any
			// other value keeps the default mapping.
			if (DaoHelper.NhibernateDialect == "NHibernate.Dialect.MsSql2008Dialect")
			{
				return propertyPart.CustomType("datetime2");
			}
			return propertyPart;
		}

		public static PropertyPart AsUtcDateTime(this PropertyPart propertyPart)
		{
			return propertyPart.CustomType<UtcDateTimeUserType>();
		}

		public static PropertyPart AsTimeSpan(this PropertyPart propertyPart)
		{
			return propertyPart.CustomType<TimeSpanUserType>();
		}

		public static PropertyPart CustomGuid(this PropertyPart propertyPart)
		{
			return propertyPart.CustomType<StringBackedGuidUserType>();
		}

		public static PropertyPart AsCustomGuid(this PropertyPart propertyPart)
		{
			return propertyPart.CustomType<StringBackedGuidUserType>();
		}

		public static IdentityPart AsCustomGuid(this IdentityPart identityPart)
		{
			return identityPart.CustomType<StringBackedGuidUserType>();
		}

		public static PropertyPart CustomInt(this PropertyPart propertyPart)
		{
			return propertyPart.CustomType<int>();
		}

		public static PropertyPart AsCustomInt(this PropertyPart propertyPart)
		{
			return propertyPart.CustomType<int>();
		}

		public static PropertyPart CustomText(this PropertyPart propertyPart)
		{
			return propertyPart.AsText();
		}

		public static PropertyPart CustomSerializable(this PropertyPart propertyPart)
		{
			// Length is set to int.MaxValue so that the serialized value gets the largest column
			// the dialect offers.
			return propertyPart.CustomType("Serializable").Length(int.MaxValue);
		}

		public static PropertyPart AsJson<T>(this PropertyPart propertyPart)
		{
			// The JSON gets a long text column (MEDIUMTEXT on MySQL, nvarchar(max) on SQL Server)
			// rather than the default 255 characters: NHibernate's MySQL dialect names no string
			// type above 16777215 characters and falls back to VARCHAR(255) for int.MaxValue.
			return propertyPart.CustomType<JsonUserType<T>>().Length(JsonLength);
		}

		public static PropertyPart AsEnum<T>(this PropertyPart propertyPart) where T : Enum
		{
			// default(T) is the enum's zero value, so the column default is "0"; the column is
			// also made non-nullable.
			return propertyPart.CustomType<EnumUserType<T>>().Not.Nullable().Default(string.Format("{0}", Convert.ToInt32(default(T))));
		}

		public static PropertyPart AsNullableBool(this PropertyPart propertyPart)
		{
			return propertyPart.CustomType<NullableBooleanTypeConverter>();
		}

		public static PropertyPart AsNullableInt(this PropertyPart propertyPart)
		{
			return propertyPart.CustomType<NullableIntTypeConverter>();
		}

		public static PropertyPart AsBoolean(this PropertyPart propertyPart, bool defaultValue = false)
		{
			// The default is written as a number: AsBoolean(true) gives Default("1"), and the
			// plain call gives "0".
			return propertyPart.CustomType<bool>().Not.Nullable().Default(string.Format("{0}", Convert.ToInt32(defaultValue)));
		}

		public static PropertyPart AsText(this PropertyPart propertyPart)
		{
			// "Text" is passed through as the literal SQL column type in the generated DDL.
			return propertyPart.CustomSqlType("Text");
		}
	}
}
