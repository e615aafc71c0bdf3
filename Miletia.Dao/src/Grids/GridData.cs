/*
 * Holds the paging and sorting state for a grid query: rows per page, a 1-based page number,
 * optional filters and an ordered list of sorters. The Add methods return this so calls can be
 * chained. They reject a second sorter on the same property name or the same projection instance.
 * Sorters exposes the list in insertion order, which becomes the order of precedence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate.Criterion;

namespace Miletia.Dao.Grids
{
  public class GridData
  {
    public int                 Rows    { get; }
    public int                 Page    { get; }
    public GridFilters         Filters { get; set; }
    public Sorter[]            Sorters
    {
      get
      {
        // Returns null rather than an empty array when there are no sorters. The array is a
        // snapshot, so changing it does not affect the internal list.
        return _sorters.Count == 0
                 ? null
                 : _sorters.ToArray();
      }
    }

    private readonly IList<Sorter> _sorters;

    public GridData(int rows, int page)
    {
      _sorters = new List<Sorter>();

      Rows  = rows;
      Page = page;
    }

    /// <summary>
    /// Page is 1-based: 20 rows on page 3 gives 40 rows to skip. Page 0 would give a negative
    /// value.
    /// </summary>
    public int Skip
    {
      get { return Rows * (Page - 1); }
    }

    public PropertySorter GetFirstPropertySorter()
    {
      var sorters = _sorters;

      return sorters?.OfType<PropertySorter>().FirstOrDefault(x => x != null);
    }

    public GridData AddSorter(PropertySorter sorter)
    {
      if (sorter == null)
        throw new ArgumentNullException("sorter");

      // Duplicates match on the exact, case-sensitive name, so "Name" and "name" can both be
      // added.
      if (_sorters.Where(x => x is PropertySorter).Cast<PropertySorter>().Any(x => x.Property == sorter.Property))
        throw new ArgumentException("the property is already in the sorters list");

      _sorters.Add(sorter);

      return this;
    }

    public GridData AddSorter(ProjectionSorter sorter)
    {
      if (sorter == null)
        throw new ArgumentNullException("sorter");

      // == on IProjection is reference equality, so two equal but separate projection objects are
      // both accepted.
      if (
        _sorters.Where(x => x is ProjectionSorter)
                .Cast<ProjectionSorter>()
                .Any(x => x.Projection == sorter.Projection))
        throw new ArgumentException("the projection is already in the sorters list");

      _sorters.Add(sorter);

      return this;
    }

    public GridData AddSorter(string property, SortOrder order = SortOrder.Ascending)
    {
      // A blank property name is silently ignored, whereas a null sorter object throws.
      if (string.IsNullOrWhiteSpace(property))
        return this;

      var sorter = new PropertySorter(property, order);
      return AddSorter(sorter);
    }

    public GridData AddSorter(IProjection projection, SortOrder order = SortOrder.Ascending)
    {
      if (projection == null)
        throw new ArgumentNullException("projection");

      var sorter = new ProjectionSorter(projection, order);
      return AddSorter(sorter);
    }

    public GridData RemoveSorter(Sorter sorter)
    {
      if (sorter == null)
        throw new ArgumentNullException("sorter");

      // No sorter class overrides Equals, so only the same instance is removed. A new
      // PropertySorter for the same property removes nothing.
      _sorters.Remove(sorter);

      return this;
    }

    public bool IsSortedBy(string property)
    {
      var sorters = _sorters.OfType<PropertySorter>().Where(x => x != null);

      // Exact, case-sensitive match; projection sorters are never considered.
      return sorters.Any(x => x.Property == property);
    }
  }
}
