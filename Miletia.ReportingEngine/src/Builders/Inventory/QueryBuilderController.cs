/*
 * Maps report column names for card controllers to NHibernate property projections. GetProperty
 * overrides the base builder, switches on the column name and calls one small helper per column.
 * Each helper picks between the base builder's rootPoco and a local alias named controller,
 * depending on whether the query type T is CardControllerPoco. The setup and join overrides are
 * empty, so this builder adds no sub-builders, extra properties or joins of its own.
 */
using System;
using System.Linq.Expressions;
using NHibernate;
using NHibernate.Criterion;
using Miletia.Manager.Common.Domain.Inventory.Card;

namespace Miletia.ReportingEngine.Builders.Inventory
{
	public class QueryBuilderController : QueryBuilder<CardControllerPoco>
	{
		public QueryBuilderController(ISession session)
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
		/// Matching is exact and case-sensitive on the seven names below. Any other name, including
		/// null, falls through the switch, so the method returns null and callers must cope with a
		/// missing projection.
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
				case "HardwareVersion":
					ip = GetHardwareVersionProjection<T>();
					break;
				case "Manufacturer":
					ip = GetManufacturerProjection<T>();
					break;
				case "Model":
					ip = GetModelProjection<T>();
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
		/// The lambda is only parsed as an expression tree and never run, so the null local is
		/// harmless: NHibernate takes its name as the alias. When T is another type, the result is
		/// controller.Caption, which works only in a query that uses the alias controller. Every
		/// helper below follows the same pattern.
		/// </summary>
		private IProjection GetCaptionProjection<T>()
		{
			CardControllerPoco controller = null;
			return typeof (T) == typeof (CardControllerPoco)
				       ? Projections.Property<T>(x => rootPoco.Caption)
				       : Projections.Property<T>(x => controller.Caption);
		}

		private IProjection GetDescriptionProjection<T>()
		{
			CardControllerPoco controller = null;
			return typeof (T) == typeof (CardControllerPoco)
				       ? Projections.Property<T>(x => rootPoco.Description)
				       : Projections.Property<T>(x => controller.Description);
		}

		private IProjection GetHardwareVersionProjection<T>()
		{
			CardControllerPoco controller = null;
			return typeof (T) == typeof (CardControllerPoco)
				       ? Projections.Property<T>(x => rootPoco.HardwareVersion)
				       : Projections.Property<T>(x => controller.HardwareVersion);
		}

		private IProjection GetManufacturerProjection<T>()
		{
			CardControllerPoco controller = null;
			return typeof (T) == typeof (CardControllerPoco)
				       ? Projections.Property<T>(x => rootPoco.Manufacturer)
				       : Projections.Property<T>(x => controller.Manufacturer);
		}

		private IProjection GetModelProjection<T>()
		{
			CardControllerPoco controller = null;
			return typeof (T) == typeof (CardControllerPoco)
				       ? Projections.Property<T>(x => rootPoco.Model)
				       : Projections.Property<T>(x => controller.Model);
		}

		private IProjection GetSerialProjection<T>()
		{
			CardControllerPoco controller = null;
			return typeof (T) == typeof (CardControllerPoco)
				       ? Projections.Property<T>(x => rootPoco.Serial)
				       : Projections.Property<T>(x => controller.Serial);
		}

		private IProjection GetTypeProjection<T>()
		{
			CardControllerPoco controller = null;
			return typeof (T) == typeof (CardControllerPoco)
				       ? Projections.Property<T>(x => rootPoco.Type)
				       : Projections.Property<T>(x => controller.Type);
		}

		/// <summary>
		/// Left empty, so no join is added whatever alias or forceJoin value is passed.
		/// </summary>
		protected override void AddJoinAlias<T>(IQueryOver<T, T> query, string alias, bool forceJoin)
		{
		}
	}
}
