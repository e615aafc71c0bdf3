/*
 * Converts saved request definitions between domain models and persistence POCOs, in both
 * directions. LoadRequest copies a RequestModel into a RequestPoco and hands each projection,
 * criteria node, order and group to a matching Load method; ExtractRequest does the reverse
 * through the Extract methods. Each method takes its target by ref and creates it when null, so a
 * caller can pass an existing object to update or null to get a new one. Criteria form a tree of
 * Criteria nodes with Left and Right children and Criterion leaves, and both directions walk it by
 * recursion. Enum values are kept as ints on the POCO side and cast back on extraction.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.WebService;
using Miletia.Manager.Common.Models.WebService;

namespace Miletia.Dao.Adapter.WebService
{
	public class WebServiceAdapter
	{
		#region Request

		public void LoadRequest(RequestModel requestModel, ref RequestPoco requestPoco)
		{
			if (requestPoco == null)
				requestPoco = new RequestPoco();

			requestPoco.Locked = requestModel.Locked;
			requestPoco.Id = requestModel.Id;
			requestPoco.Name = requestModel.Name;
			requestPoco.Description = requestModel.Description ?? "";
			requestPoco.Viewable = requestModel.Viewable;
			// Entity and its extension are packed into one string, e.g. an Entity value X with
			// extension "abc" becomes "X/abc". Without an extension it is just "X". ExtractRequest
			// splits this string on '/' to undo it.
			requestPoco.Entity = string.IsNullOrEmpty(requestModel.EntityExtension) ? requestModel.Entity.ToString() : string.Format("{0}/{1}", requestModel.Entity, requestModel.EntityExtension);

			// An Id of 0 means the poco has not been saved yet, so it gets fresh lists. Otherwise
			// the existing list is cleared and refilled in place, which needs Projections, Orders
			// and Groups to be non-null on any poco with a nonzero Id.
			if (requestPoco.Id == 0)
				requestPoco.Projections = new List<ProjectionPoco>();
			else
				requestPoco.Projections.Clear();

			if (requestModel.Projections != null)
				foreach (var pr in requestModel.Projections)
				{
					// The SqlFunction check must come first; otherwise a function would go through
					// LoadProjection and keep only its Field.
					if (pr is SqlFunction)
					{
						SqlFunctionPoco sqlFunctionPoco = null;
						LoadSqlFunction(pr as SqlFunction, ref sqlFunctionPoco);
						requestPoco.Projections.Add(sqlFunctionPoco);
					}
					else
					{
						ProjectionPoco projectionPoco = null;
						LoadProjection(pr, ref projectionPoco);
						requestPoco.Projections.Add(projectionPoco);
					}
				}

			// The existing criteria poco is offered for reuse only when the model has criteria. A
			// null model criteria passes null through LoadCriteria unchanged, so the poco's
			// Criteria is cleared.
			var criteria = requestModel.Criteria != null ? requestPoco.Criteria : null;
			LoadCriteria(requestModel.Criteria, ref criteria);
			// The root keeps its Id only when its kind (node or leaf) is unchanged. A change of
			// kind produces a new poco without the old Id.
			if (requestPoco.Criteria != null && criteria != null)
			{
				if ((requestPoco.Criteria is CriteriaPoco && requestModel.Criteria is Criteria)
					|| (requestPoco.Criteria is CriterionPoco && requestModel.Criteria is Criterion))
				{
					criteria.Id = requestPoco.Criteria.Id;
				}
			}
			requestPoco.Criteria = criteria;

			if (requestPoco.Id == 0)
				requestPoco.Orders = new List<OrderByPoco>();
			else
				requestPoco.Orders.Clear();

			if (requestModel.Orders != null)
				foreach (var o in requestModel.Orders)
				{
					OrderByPoco orderByPoco = null;
					LoadOrderBy(o, ref orderByPoco);
					requestPoco.Orders.Add(orderByPoco);
				}

			if (requestPoco.Id == 0)
				requestPoco.Groups = new List<GroupByPoco>();
			else
				requestPoco.Groups.Clear();

			if (requestModel.Groups != null)
				foreach (var g in requestModel.Groups)
				{
					GroupByPoco groupByPoco = null;
					LoadGroupBy(g, ref groupByPoco);
					requestPoco.Groups.Add(groupByPoco);
				}
		}

		public void LoadProjection(Projection projection, ref ProjectionPoco projectionPoco)
		{
			if (projectionPoco == null)
				projectionPoco = new ProjectionPoco();

			projectionPoco.Field = projection.Field;
		}

		public void LoadSqlFunction(SqlFunction sqlFunction, ref SqlFunctionPoco sqlFunctionPoco)
		{
			if (sqlFunctionPoco == null)
				sqlFunctionPoco = new SqlFunctionPoco();

			sqlFunctionPoco.Field = sqlFunction.Field;
			sqlFunctionPoco.FunctionName = sqlFunction.FunctionName;
			sqlFunctionPoco.ReturnType = sqlFunction.ReturnType;
			sqlFunctionPoco.SqlCode = sqlFunction.SqlCode;
			sqlFunctionPoco.Projections = sqlFunction.Projections;
			sqlFunctionPoco.Type = sqlFunction.Type;
		}

		/// <summary>
		/// Walks the tree recursively. For a model (A AND B) it yields a CriteriaPoco whose Left
		/// and Right are CriterionPocos for A and B. Existing child pocos are reused when their
		/// kind still matches. A null input, or one of any other type, leaves criteriaPoco as it
		/// was.
		/// </summary>
		public void LoadCriteria(AbstractCriteria criteria, ref AbstractCriteriaPoco criteriaPoco)
		{
			if (criteria is Criterion)
			{
				// An existing Criteria node is not a CriterionPoco, so the as-cast gives null and
				// LoadCriterion builds a new leaf.
				CriterionPoco criterionPoco = criteriaPoco as CriterionPoco;
				LoadCriterion(criteria as Criterion, ref criterionPoco);
				criteriaPoco = criterionPoco;
			}
			if (criteria is Criteria)
			{
				// An existing leaf cannot hold children, so it is replaced by a new node.
				if (criteriaPoco == null || !(criteriaPoco is CriteriaPoco))
					criteriaPoco = new CriteriaPoco();

				var left = ((CriteriaPoco)criteriaPoco).Left;
				LoadCriteria((criteria as Criteria).Left, ref left);
				((CriteriaPoco)criteriaPoco).Left = left;

				criteriaPoco.Inverse = (criteria as Criteria).Inverse;
				((CriteriaPoco)criteriaPoco).LogicalOperator = (int)(criteria as Criteria).LogicalOperator;

				var right = ((CriteriaPoco)criteriaPoco).Right;
				LoadCriteria((criteria as Criteria).Right, ref right);
				((CriteriaPoco)criteriaPoco).Right = right;
			}
		}

		public void LoadCriterion(Criterion criterion, ref CriterionPoco criterionPoco)
		{
			if (criterionPoco == null)
				criterionPoco = new CriterionPoco();

			criterionPoco.Field = criterion.Field;
			criterionPoco.Inverse = criterion.Inverse;
			criterionPoco.Operator = (int)criterion.Operator;
			criterionPoco.Value = criterion.Value;
		}

		public void LoadOrderBy(OrderBy orderBy, ref OrderByPoco orderByPoco)
		{
			if (orderByPoco == null)
				orderByPoco = new OrderByPoco();

			orderByPoco.Field = orderBy.Field;
			orderByPoco.OrderDirection = (int)orderBy.OrderDirection;
			orderByPoco.FunctionAlias = orderBy.FunctionAlias;
		}

		public void LoadGroupBy(GroupBy groupBy, ref GroupByPoco groupByPoco)
		{
			if (groupByPoco == null)
				groupByPoco = new GroupByPoco();

			groupByPoco.Field = groupBy.Field;
			groupByPoco.FunctionAlias = groupBy.FunctionAlias;
		}

		public void ExtractRequest(RequestPoco requestPoco, ref RequestModel requestModel)
		{
			if (requestModel == null)
				requestModel = new RequestModel();

			requestModel.Locked = requestPoco.Locked;
			requestModel.Id = requestPoco.Id;
			requestModel.Name = requestPoco.Name;
			requestModel.Description = requestPoco.Description;
			requestModel.Viewable = requestPoco.Viewable;

			// Reverses the Entity packing: "X/abc" splits to ["X","abc"], giving Entity X and
			// EntityExtension "abc". Without a slash the extension is empty. Enum.Parse throws
			// when the first part is not a RequestEntity name, and a null Entity string fails at
			// Split.
			var requestEntity = requestPoco.Entity.Split('/').Select(x => x.Trim()).ToArray();
			requestModel.Entity = (RequestEntity) Enum.Parse(typeof (RequestEntity), requestEntity != null && requestEntity.Length > 0 ? requestEntity[0] : string.Empty);
			requestModel.EntityExtension = requestEntity != null && requestEntity.Length > 1 ? requestEntity[1] : string.Empty;

			// Unlike LoadRequest, the projection, order and group lists are always rebuilt as new
			// lists rather than cleared in place.
			requestModel.Projections = new List<Projection>();
			if (requestPoco.Projections != null)
				foreach (var pr in requestPoco.Projections)
				{
					// The subtype is tested first for the same reason as in LoadRequest.
					if (pr is SqlFunctionPoco)
					{
						SqlFunction sqlFunction = null;
						ExtractSqlFunction(pr as SqlFunctionPoco, ref sqlFunction);
						requestModel.Projections.Add(sqlFunction);
					}
					else
					{
						Projection projection = null;
						ExtractProjection(pr, ref projection);
						requestModel.Projections.Add(projection);
					}
				}

			// The model's current criteria is offered for reuse. If the poco has no criteria,
			// ExtractCriteria leaves it untouched, so the model keeps whatever criteria it already
			// had.
			var criteria = requestModel.Criteria;
			ExtractCriteria(requestPoco.Criteria, ref criteria);
			requestModel.Criteria = criteria;

			requestModel.Orders = new List<OrderBy>();
			if (requestPoco.Orders != null)
				foreach (var o in requestPoco.Orders)
				{
					OrderBy orderBy = null;
					ExtractOrderBy(o, ref orderBy);
					requestModel.Orders.Add(orderBy);
				}

			requestModel.Groups = new List<GroupBy>();
			if (requestPoco.Groups != null)
				foreach (var g in requestPoco.Groups)
				{
					GroupBy groupBy = null;
					ExtractGroupBy(g, ref groupBy);
					requestModel.Groups.Add(groupBy);
				}
		}

		public void ExtractProjection(ProjectionPoco projectionPoco, ref Projection projection)
		{
			if (projection == null)
				projection = new Projection();

			projection.Field = projectionPoco.Field;
		}

		public void ExtractSqlFunction(SqlFunctionPoco sqlFunctionPoco, ref SqlFunction sqlFunction)
		{
			if (sqlFunction == null)
				sqlFunction = new SqlFunction();

			sqlFunction.Field = sqlFunctionPoco.Field;
			sqlFunction.FunctionName = sqlFunctionPoco.FunctionName;
			sqlFunction.ReturnType = sqlFunctionPoco.ReturnType;
			sqlFunction.SqlCode = sqlFunctionPoco.SqlCode;
			sqlFunction.Projections = sqlFunctionPoco.Projections;
			sqlFunction.Type = sqlFunctionPoco.Type;
		}

		/// <summary>
		/// Mirrors LoadCriteria. A CriterionPoco becomes a Criterion leaf; a CriteriaPoco becomes a
		/// Criteria node whose Left and Right are filled recursively, reusing existing children of
		/// the same kind.
		/// </summary>
		public void ExtractCriteria(AbstractCriteriaPoco criteriaPoco, ref AbstractCriteria criteria)
		{
			if (criteriaPoco is CriterionPoco)
			{
				Criterion criterion = criteria as Criterion;
				ExtractCriterion(criteriaPoco as CriterionPoco, ref criterion);
				criteria = criterion;
			}
			if (criteriaPoco is CriteriaPoco)
			{
				// An existing Criterion leaf is swapped for a new Criteria node, because only a
				// node has Left, Right and LogicalOperator.
				if (criteria == null || !(criteria is Criteria))
					criteria = new Criteria();

				var left = ((Criteria)criteria).Left;
				ExtractCriteria((criteriaPoco as CriteriaPoco).Left, ref left);
				((Criteria)criteria).Left = left;

				criteria.Inverse = (criteriaPoco as CriteriaPoco).Inverse;
				((Criteria)criteria).LogicalOperator = (CriteriaOperator)(criteriaPoco as CriteriaPoco).LogicalOperator;

				var right = ((Criteria)criteria).Right;
				ExtractCriteria((criteriaPoco as CriteriaPoco).Right, ref right);
				((Criteria)criteria).Right = right;
			}
		}

		public void ExtractCriterion(CriterionPoco criterionPoco, ref Criterion criterion)
		{
			if (criterion == null)
				criterion = new Criterion();

			criterion.Field = criterionPoco.Field;
			criterion.Inverse = criterionPoco.Inverse;
			// The stored int is cast straight to CriterionOperator. C# does no range check here,
			// so an unknown number becomes an undefined enum value instead of an error.
			criterion.Operator = (CriterionOperator)criterionPoco.Operator;
			criterion.Value = criterionPoco.Value;
		}

		public void ExtractOrderBy(OrderByPoco orderByPoco, ref OrderBy orderBy)
		{
			if (orderBy == null)
				orderBy = new OrderBy();

			orderBy.Field = orderByPoco.Field;
			// The same unchecked int-to-enum cast applies to the order direction.
			orderBy.OrderDirection = (Order)orderByPoco.OrderDirection;
			orderBy.FunctionAlias = orderByPoco.FunctionAlias;
		}

		public void ExtractGroupBy(GroupByPoco groupByPoco, ref GroupBy groupBy)
		{
			if (groupBy == null)
				groupBy = new GroupBy();

			groupBy.Field = groupByPoco.Field;
			groupBy.FunctionAlias = groupByPoco.FunctionAlias;
		}

		#endregion
	}
}
