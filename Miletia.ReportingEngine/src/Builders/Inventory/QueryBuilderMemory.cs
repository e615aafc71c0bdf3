/*
 * Builds NHibernate projections for memory-module report columns. Ordinary columns each map to one
 * CardMemoryPoco property, on rootPoco or the alias memory, depending on T. Two counter columns,
 * TotalSize and SlotsQuantity, are registered in InitializeProperties and computed by a
 * per-inventory SQL subquery whose form depends on the database dialect. The "*" column returns
 * all module fields at once and also replaces the builder's Transformer, so requesting it changes
 * state that later result handling shares.
 */
using System;
using System.Linq.Expressions;
using NHibernate;
using NHibernate.Criterion;
using Miletia.Dao.Dialect;
using Miletia.Manager.Common.Domain.Inventory;
using Miletia.Manager.Common.Domain.Inventory.Card;

namespace Miletia.ReportingEngine.Builders.Inventory
{
	public class QueryBuilderMemory : QueryBuilder<CardMemoryPoco>
	{
		private const string MemoryTotalSize = "SELECT sum(card_memory.Size) FROM wp_card_memory card_memory WHERE card_memory.inventory_Id = {0}";
		private const string SlotsQuantitySize = "SELECT count(*) FROM wp_card_memory card_memory WHERE card_memory.inventory_Id = {0}";

		public QueryBuilderMemory(ISession session)
			: base(session)
		{
		}

		protected override void InitializeSubBuilders()
		{
		}

		protected override void InitializeProperties()
		{
			// The keys "TotalSize" and "SlotsQuantity" must match the case labels in GetProperty,
			// or the registered property has no projection. Both are flagged IsCounter and typed
			// long and int respectively.
			devicesListProperties.Add(
				() => "TotalSize",
				new Property(typeof (long), true, "QueryMemories_TotalSize") {IsCounter = true});
			devicesListProperties.Add(
				() => "SlotsQuantity",
				new Property(typeof (int), true, "QueryMemories_SlotsQuantity") {IsCounter = true});
		}

		/// <summary>
		/// Twelve names are recognised, including the wildcard "*". Any other name, or null,
		/// returns null. "Information" maps to the Info property rather than a property with that
		/// name.
		/// </summary>
		protected override IProjection GetProperty<T>(string property)
		{
			IProjection ip = null;

			switch (property)
			{
				case "TotalSize":
					ip = GetTotalSizeProjection<T>();
					break;
				case "*":
					ip = GetMemoriesDataProjection<T>();
					break;
				case "SlotsQuantity":
					ip = GetSlotsQuantityProjection<T>();
					break;
				case "BankLabel":
					ip = GetBankLabelProjection<T>();
					break;
				case "Information":
					ip = GetInformationProjection<T>();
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
				case "Size":
					ip = GetSizeProjection<T>();
					break;
				case "SlotNumber":
					ip = GetSlotNumberProjection<T>();
					break;
				case "Speed":
					ip = GetSpeedProjection<T>();
					break;
				case "Type":
					ip = GetTypeProjection<T>();
					break;
			}

			return ip;
		}

		/// <summary>
		/// The subquery's argument is an inventory id: rootPoco.Id when T is InventoryPoco,
		/// otherwise the Id of the alias inventory. That id is then passed to the SQL function as
		/// its only projection.
		/// </summary>
		private IProjection GetTotalSizeProjection<T>()
		{
			InventoryPoco inventory = null;

			IProjection[] projData;
			if (typeof (T) == typeof (InventoryPoco))
				projData = new IProjection[] {Projections.Property(() => rootPoco.Id)};
			else
				projData = new IProjection[] {Projections.Property(() => inventory.Id)};

			// For MySQL the subquery is inlined in parentheses, giving "(SELECT
			// sum(card_memory.Size) FROM wp_card_memory card_memory WHERE card_memory.inventory_Id
			// = ?1)". For other dialects, the same text with @InventoryId goes to
			// CreateSqlFunction along with the name "MemoryTotalSize" and a varchar(max) parameter
			// declaration, and its result is used as the SQL.
			var sql = DialectExtensions.IsMySqlDialect
				          ? string.Format("({0})", string.Format(MemoryTotalSize, "?1"))
				          : CreateSqlFunction("MemoryTotalSize", typeof (long), string.Format(MemoryTotalSize, "@InventoryId"), new[] {"@InventoryId varchar(max)"});

			return CreateSqlFunction(sql, typeof (long), projData);
		}

		/// <summary>
		/// Always uses the alias memory, whatever T is. The ten projections are aliased with the
		/// matching CardMemoryPoco property names. Setting Transformer here is a side effect of
		/// asking for "*".
		/// </summary>
		private IProjection GetMemoriesDataProjection<T>()
		{
			CardMemoryPoco memory = null;
			Transformer = new Transformer<CardMemoryPoco>();

			return Projections.ProjectionList()
				.Add(Projections.Property(() => memory.Id), "Id")
				.Add(Projections.Property(() => memory.Manufacturer), "Manufacturer")
				.Add(Projections.Property(() => memory.Model), "Model")
				.Add(Projections.Property(() => memory.Size), "Size")
				.Add(Projections.Property(() => memory.Serial), "Serial")
				.Add(Projections.Property(() => memory.Speed), "Speed")
				.Add(Projections.Property(() => memory.Info), "Info")
				.Add(Projections.Property(() => memory.BankLabel), "BankLabel")
				.Add(Projections.Property(() => memory.SlotNumber), "SlotNumber")
				.Add(Projections.Property(() => memory.Type), "Type");
		}

		/// <summary>
		/// Same structure as GetTotalSizeProjection, but it counts the inventory's memory rows
		/// instead of summing Size. The function name is "SlotsQuantitySize".
		/// </summary>
		private IProjection GetSlotsQuantityProjection<T>()
		{
			InventoryPoco inventory = null;

			IProjection[] projData;
			if (typeof (T) == typeof (InventoryPoco))
				projData = new IProjection[] {Projections.Property(() => rootPoco.Id)};
			else
				projData = new IProjection[] {Projections.Property(() => inventory.Id)};

			var sql = DialectExtensions.IsMySqlDialect
				          ? string.Format("({0})", string.Format(SlotsQuantitySize, "?1"))
				          : CreateSqlFunction("SlotsQuantitySize", typeof (long), string.Format(SlotsQuantitySize, "@InventoryId"), new[] {"@InventoryId varchar(max)"});

			return CreateSqlFunction(sql, typeof (long), projData);
		}

		private IProjection GetBankLabelProjection<T>()
		{
			CardMemoryPoco memory = null;
			return typeof (T) == typeof (CardMemoryPoco)
				       ? Projections.Property<T>(x => rootPoco.BankLabel)
				       : Projections.Property<T>(x => memory.BankLabel);
		}

		/// <summary>
		/// The report column is named "Information", but the underlying property is Info.
		/// </summary>
		private IProjection GetInformationProjection<T>()
		{
			CardMemoryPoco memory = null;
			return typeof (T) == typeof (CardMemoryPoco)
				       ? Projections.Property<T>(x => rootPoco.Info)
				       : Projections.Property<T>(x => memory.Info);
		}

		private IProjection GetManufacturerProjection<T>()
		{
			CardMemoryPoco memory = null;
			return typeof (T) == typeof (CardMemoryPoco)
				       ? Projections.Property<T>(x => rootPoco.Manufacturer)
				       : Projections.Property<T>(x => memory.Manufacturer);
		}

		private IProjection GetModelProjection<T>()
		{
			CardMemoryPoco memory = null;
			return typeof (T) == typeof (CardMemoryPoco)
				       ? Projections.Property<T>(x => rootPoco.Model)
				       : Projections.Property<T>(x => memory.Model);
		}

		private IProjection GetSerialProjection<T>()
		{
			CardMemoryPoco memory = null;
			return typeof (T) == typeof (CardMemoryPoco)
				       ? Projections.Property<T>(x => rootPoco.Serial)
				       : Projections.Property<T>(x => memory.Serial);
		}

		private IProjection GetSizeProjection<T>()
		{
			CardMemoryPoco memory = null;
			return typeof (T) == typeof (CardMemoryPoco)
				       ? Projections.Property<T>(x => rootPoco.Size)
				       : Projections.Property<T>(x => memory.Size);
		}

		private IProjection GetSlotNumberProjection<T>()
		{
			CardMemoryPoco memory = null;
			return typeof (T) == typeof (CardMemoryPoco)
				       ? Projections.Property<T>(x => rootPoco.SlotNumber)
				       : Projections.Property<T>(x => memory.SlotNumber);
		}

		private IProjection GetSpeedProjection<T>()
		{
			CardMemoryPoco memory = null;
			return typeof (T) == typeof (CardMemoryPoco)
				       ? Projections.Property<T>(x => rootPoco.Speed)
				       : Projections.Property<T>(x => memory.Speed);
		}

		private IProjection GetTypeProjection<T>()
		{
			CardMemoryPoco memory = null;
			return typeof (T) == typeof (CardMemoryPoco)
				       ? Projections.Property<T>(x => rootPoco.Type)
				       : Projections.Property<T>(x => memory.Type);
		}

		/// <summary>
		/// No joins are added for any alias or forceJoin value.
		/// </summary>
		protected override void AddJoinAlias<T>(IQueryOver<T, T> query, string alias, bool forceJoin)
		{
		}
	}
}
