/*
 * Maps report column names for keyboards to NHibernate property projections. GetProperty
 * dispatches on the column name to a helper. Each helper projects from rootPoco when the query
 * type T is DeviceKeyboardPoco, or from the alias keyboard otherwise. The setup and join overrides
 * are empty, so nothing beyond the lookup is registered.
 */
using System;
using System.Linq.Expressions;
using NHibernate;
using NHibernate.Criterion;
using Miletia.Manager.Common.Domain.Inventory.Device;

namespace Miletia.ReportingEngine.Builders.Inventory
{
	public class QueryBuilderKeyboard : QueryBuilder<DeviceKeyboardPoco>
	{
		public QueryBuilderKeyboard(ISession session)
			: base(session)
		{
		}

		protected override void InitializeSubBuilders()
		{
		}

		protected override void InitializeProperties()
		{
		}

		/// <summary>
		/// Seven names match exactly and case-sensitively. An unknown or null name skips every case
		/// and returns null.
		/// </summary>
		protected override IProjection GetProperty<T>(string property)
		{
			IProjection ip = null;

			switch (property)
			{
				case "Caption":
					ip = GetCaptionProjection<T>();
					break;
				case "Description":
					ip = GetDescriptionProjection<T>();
					break;
				case "Manufacturer":
					ip = GetManufacturerProjection<T>();
					break;
				case "Model":
					ip = GetModelProjection<T>();
					break;
				case "NbFunctionKeys":
					ip = GetNbFunctionKeysProjection<T>();
					break;
				case "Serial":
					ip = GetSerialProjection<T>();
					break;
				case "Type":
					ip = GetTypeProjection<T>();
					break;
			}

			return ip;
		}

		/// <summary>
		/// The null local is there only so its name, keyboard, can serve as the alias in the parsed
		/// expression; the lambda never executes. When T is another type, the projection is
		/// keyboard.Caption.
		/// </summary>
		private IProjection GetCaptionProjection<T>()
		{
			DeviceKeyboardPoco keyboard = null;
			return typeof (T) == typeof (DeviceKeyboardPoco)
				       ? Projections.Property<T>(x => rootPoco.Caption)
				       : Projections.Property<T>(x => keyboard.Caption);
		}

		private IProjection GetDescriptionProjection<T>()
		{
			DeviceKeyboardPoco keyboard = null;
			return typeof (T) == typeof (DeviceKeyboardPoco)
				       ? Projections.Property<T>(x => rootPoco.Description)
				       : Projections.Property<T>(x => keyboard.Description);
		}

		private IProjection GetManufacturerProjection<T>()
		{
			DeviceKeyboardPoco keyboard = null;
			return typeof (T) == typeof (DeviceKeyboardPoco)
				       ? Projections.Property<T>(x => rootPoco.Manufacturer)
				       : Projections.Property<T>(x => keyboard.Manufacturer);
		}

		private IProjection GetModelProjection<T>()
		{
			DeviceKeyboardPoco keyboard = null;
			return typeof (T) == typeof (DeviceKeyboardPoco)
				       ? Projections.Property<T>(x => rootPoco.Model)
				       : Projections.Property<T>(x => keyboard.Model);
		}

		/// <summary>
		/// NbFunctionKeys is the only keyboard-specific column here. It follows the same
		/// root-or-alias choice as the others.
		/// </summary>
		private IProjection GetNbFunctionKeysProjection<T>()
		{
			DeviceKeyboardPoco keyboard = null;
			return typeof (T) == typeof (DeviceKeyboardPoco)
				       ? Projections.Property<T>(x => rootPoco.NbFunctionKeys)
				       : Projections.Property<T>(x => keyboard.NbFunctionKeys);
		}

		private IProjection GetSerialProjection<T>()
		{
			DeviceKeyboardPoco keyboard = null;
			return typeof (T) == typeof (DeviceKeyboardPoco)
				       ? Projections.Property<T>(x => rootPoco.Serial)
				       : Projections.Property<T>(x => keyboard.Serial);
		}

		private IProjection GetTypeProjection<T>()
		{
			DeviceKeyboardPoco keyboard = null;
			return typeof (T) == typeof (DeviceKeyboardPoco)
				       ? Projections.Property<T>(x => rootPoco.Type)
				       : Projections.Property<T>(x => keyboard.Type);
		}

		/// <summary>
		/// Empty override, so no join is added for any alias.
		/// </summary>
		protected override void AddJoinAlias<T>(IQueryOver<T, T> query, string alias, bool forceJoin)
		{
		}
	}
}
