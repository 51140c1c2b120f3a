// Stand-in for the host's VTS2.Base.Utilities: version references by id and path, the naming
// service that gives them, and small collection helpers.
using System;
using System.Collections.Generic;
using System.Linq;
using RentaRel.Framework;

namespace VTS2.Base.Utilities
{
   /// <summary>Finds version paths and the versions of given types in the version server.</summary>
   public interface IVersionServerNamingSvc
   {
      string GetPath(Guid a_version);
      IEnumerable<VsInfo> GetAvailableVersions(params string[] a_vsType);
   }

   /// <summary>A version kept in the version server: its id and, where known, its path.</summary>
   public class VsInfo
   {
      public VsInfo(Guid a_id) : this(a_id, null)
      {
      }

      public VsInfo(Guid a_id, string a_path)
      {
         Id = a_id;
         Path = a_path;
      }

      public Guid Id { get; }
      public string Path { get; }

      public static VsInfo Empty { get; } = new VsInfo(Guid.Empty);

      /// <summary>The version with its path taken from the naming service.</summary>
      public static VsInfo GetWithName(Guid a_id)
      {
         if (a_id == Guid.Empty)
            return Empty;
         return new VsInfo(a_id, GetVsService()?.GetPath(a_id));
      }

      public static IVersionServerNamingSvc GetVsService()
      {
         return ObjectBuilder.CurrentContainer.IsRegistered(typeof(IVersionServerNamingSvc))
            ? ObjectBuilder.GetInstance<IVersionServerNamingSvc>()
            : null;
      }

      public VsInfo DeserializedId(Guid a_id) => new VsInfo(a_id, Path);

      public VsInfo DeserializedPath(string a_path) => new VsInfo(Id, a_path);

      public override string ToString() => Path ?? Id.ToString();
   }

   public static class UtilityExtensions
   {
      /// <summary>a_name itself when no item has it, else the first of a_name1, a_name2, ... that none has.</summary>
      public static string NextUniqName<T>(this string a_name, Func<T, string> a_getName, IEnumerable<T> a_items)
      {
         var names = new HashSet<string>(a_items.Select(a_getName));
         var name = a_name;
         for (int i = 1; names.Contains(name); i++)
            name = a_name + i;
         return name;
      }

      /// <summary>Adds a_item unless the collection already holds an item of its type.</summary>
      public static void AddIfTypeNotExists<T>(this ICollection<T> a_items, T a_item)
      {
         lock (a_items)
         {
            if (!a_items.Any(i => i.GetType() == a_item.GetType()))
               a_items.Add(a_item);
         }
      }
   }
}
