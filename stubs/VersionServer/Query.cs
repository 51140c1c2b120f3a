// Stand-in for the version server library's queries (RentaRel.VersionServer.Query): filters that
// the store evaluates on each version (and catalog), and the sort order by path.
using System;
using System.Collections.Generic;
using System.Linq;

namespace RentaRel.VersionServer.Query.Filtering
{
   public abstract class Filter
   {
      internal abstract bool Matches(VersionInfo a_version);

      public static Filter operator &(Filter a_left, Filter a_right) => new AndFilter(a_left, a_right);
   }

   public class AndFilter : Filter
   {
      private readonly Filter[] _filters;

      public AndFilter(params Filter[] a_filters)
      {
         _filters = a_filters;
      }

      public Filter And(params Filter[] a_filters) => new AndFilter(_filters.Concat(a_filters).ToArray());

      internal override bool Matches(VersionInfo a_version) => _filters.All(f => f.Matches(a_version));
   }

   public class OrFilter : Filter
   {
      private readonly Filter[] _filters;

      public OrFilter(IEnumerable<Filter> a_filters)
      {
         _filters = a_filters.ToArray();
      }

      internal override bool Matches(VersionInfo a_version) => _filters.Any(f => f.Matches(a_version));
   }

   public class TypeFilter : Filter
   {
      private readonly string _type;

      public TypeFilter(string a_type)
      {
         _type = a_type;
      }

      internal override bool Matches(VersionInfo a_version) => string.Equals(a_version.Type, _type, StringComparison.OrdinalIgnoreCase);
   }

   /// <summary>Items directly in the catalog.</summary>
   public class ParentFilter : Filter
   {
      private readonly string _catalog;

      public ParentFilter(string a_catalog)
      {
         _catalog = a_catalog;
      }

      internal override bool Matches(VersionInfo a_version) => string.Equals(a_version.Path, _catalog, StringComparison.OrdinalIgnoreCase);
   }

   /// <summary>Items with the name, or with names holding it when not Exact.</summary>
   public class NameFilter : Filter
   {
      private readonly string _name;

      public NameFilter(string a_name)
      {
         _name = a_name;
      }

      public bool Exact { get; set; }

      internal override bool Matches(VersionInfo a_version) => Exact
         ? string.Equals(a_version.Name, _name, StringComparison.OrdinalIgnoreCase)
         : a_version.Name.IndexOf(_name, StringComparison.OrdinalIgnoreCase) >= 0;
   }

   public class VersionIdFilter : Filter
   {
      private readonly Guid _id;

      public VersionIdFilter(Guid a_id)
      {
         _id = a_id;
      }

      internal override bool Matches(VersionInfo a_version) => a_version.Id == _id;
   }

   /// <summary>Versions last modified within the range, both ends included.</summary>
   public class ModificationDateTimeFilter : Filter
   {
      private readonly DateTime _from;
      private readonly DateTime _to;

      public ModificationDateTimeFilter(DateTime a_from, DateTime a_to)
      {
         _from = a_from;
         _to = a_to;
      }

      internal override bool Matches(VersionInfo a_version) => a_version.ModificationDate >= _from && a_version.ModificationDate <= _to;
   }

   public class DeletedFilter : Filter
   {
      public static Filter No { get; } = new DeletedFilter();

      internal override bool Matches(VersionInfo a_version) => !a_version.Deleted;
   }

   /// <summary>Versions that can be read: those not deleted.</summary>
   public class IsAccessibleFilter : Filter
   {
      public static Filter Yes { get; } = new IsAccessibleFilter();

      internal override bool Matches(VersionInfo a_version) => !a_version.Deleted;
   }

   /// <summary>Versions that have content.</summary>
   public class IsValidFilter : Filter
   {
      public static Filter Yes { get; } = new IsValidFilter();

      internal override bool Matches(VersionInfo a_version) => a_version.Content != null;
   }
}

namespace RentaRel.VersionServer.Query.Sorting
{
   public enum PathOrder
   {
      Ascending
   }
}
