/*
 * Maps report column names for drive disks to NHibernate property projections. GetProperty
 * switches on the column name and calls one helper per column. Each helper returns a projection on
 * the base builder's rootPoco when T is DriveDiskPoco, and otherwise one on the alias disk, which
 * serves a query rooted at another entity. The initialisation and join overrides do nothing, so
 * the only behaviour here is this name-to-projection lookup.
 */
using System;
using System.Linq.Expressions;
using NHibernate;
using NHibernate.Criterion;
using Miletia.Manager.Common.Domain.Inventory.Drive;

namespace Miletia.ReportingEngine.Builders.Inventory
{
	public class QueryBuilderDisk : QueryBuilder<DriveDiskPoco>
	{
		public QueryBuilderDisk(ISession session)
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
		/// Nine names are recognised, with exact, case-sensitive matching. Any other value, null
		/// included, leaves ip null, and null is returned.
		/// </summary>
		protected override IProjection GetProperty<T>(string property)
		{
			IProjection ip = null;

			switch (property)
			{
				case "Description":
					ip = GetDescriptionProjection<T>();
					break;
				case "Manufacturer":
					ip = GetManufacturerProjection<T>();
					break;
				case "Model":
					ip = GetModelProjection<T>();
					break;
				case "Name":
					ip = GetNameProjection<T>();
					break;
				case "Serial":
					ip = GetSerialProjection<T>();
					break;
				case "Size":
					ip = GetSizeProjection<T>();
					break;
				case "Status":
					ip = GetStatusProjection<T>();
					break;
				case "Type":
					ip = GetTypeProjection<T>();
					break;
				case "Version":
					ip = GetVersionProjection<T>();
					break;
			}

			return ip;
		}

		/// <summary>
		/// The local disk is never dereferenced, because NHibernate only inspects the expression.
		/// The variable's name becomes the alias, so "Description" on a non-disk root yields
		/// disk.Description. That alias has to exist in the calling query.
		/// </summary>
		private IProjection GetDescriptionProjection<T>()
		{
			DriveDiskPoco disk = null;
			return typeof (T) == typeof (DriveDiskPoco)
				       ? Projections.Property<T>(x => rootPoco.Description)
				       : Projections.Property<T>(x => disk.Description);
		}

		private IProjection GetManufacturerProjection<T>()
		{
			DriveDiskPoco disk = null;
			return typeof (T) == typeof (DriveDiskPoco)
				       ? Projections.Property<T>(x => rootPoco.Manufacturer)
				       : Projections.Property<T>(x => disk.Manufacturer);
		}

		private IProjection GetModelProjection<T>()
		{
			DriveDiskPoco disk = null;
			return typeof (T) == typeof (DriveDiskPoco)
				       ? Projections.Property<T>(x => rootPoco.Model)
				       : Projections.Property<T>(x => disk.Model);
		}

		private IProjection GetNameProjection<T>()
		{
			DriveDiskPoco disk = null;
			return typeof (T) == typeof (DriveDiskPoco)
				       ? Projections.Property<T>(x => rootPoco.Name)
				       : Projections.Property<T>(x => disk.Name);
		}

		private IProjection GetSerialProjection<T>()
		{
			DriveDiskPoco disk = null;
			return typeof (T) == typeof (DriveDiskPoco)
				       ? Projections.Property<T>(x => rootPoco.Serial)
				       : Projections.Property<T>(x => disk.Serial);
		}

		/// <summary>
		/// Same two-way choice as the other helpers. Size is projected as stored, with no unit
		/// conversion or aggregation.
		/// </summary>
		private IProjection GetSizeProjection<T>()
		{
			DriveDiskPoco disk = null;
			return typeof (T) == typeof (DriveDiskPoco)
				       ? Projections.Property<T>(x => rootPoco.Size)
				       : Projections.Property<T>(x => disk.Size);
		}

		private IProjection GetStatusProjection<T>()
		{
			DriveDiskPoco disk = null;
			return typeof (T) == typeof (DriveDiskPoco)
				       ? Projections.Property<T>(x => rootPoco.Status)
				       : Projections.Property<T>(x => disk.Status);
		}

		private IProjection GetTypeProjection<T>()
		{
			DriveDiskPoco disk = null;
			return typeof (T) == typeof (DriveDiskPoco)
				       ? Projections.Property<T>(x => rootPoco.Type)
				       : Projections.Property<T>(x => disk.Type);
		}

		private IProjection GetVersionProjection<T>()
		{
			DriveDiskPoco disk = null;
			return typeof (T) == typeof (DriveDiskPoco)
				       ? Projections.Property<T>(x => rootPoco.Version)
				       : Projections.Property<T>(x => disk.Version);
		}

		/// <summary>
		/// Intentionally does nothing: no alias or join is registered, even when forceJoin is true.
		/// </summary>
		protected override void AddJoinAlias<T>(IQueryOver<T, T> query, string alias, bool forceJoin)
		{
		}
	}
}
