// Stand-in for the version server library (RentaRel.VersionServer): the records of catalogs and
// versions, the interfaces the profiles call the store through, and its exceptions.
using System;
using System.Collections.Generic;
using RentaRel.VersionServer.Impl;
using RentaRel.VersionServer.Query.Filtering;
using RentaRel.VersionServer.Query.Sorting;

namespace RentaRel.VersionServer
{
   /// <summary>A version (a file) kept in catalog Path under Name, with content of its Type.</summary>
   public class VersionInfo
   {
      public VersionInfo(Guid a_id, string a_type, string a_catalog, string a_name)
      {
         Id = a_id;
         Type = a_type;
         Path = a_catalog;
         Name = a_name;
      }

      public Guid Id { get; }
      public string Type { get; }
      public string Path { get; set; }
      public string Name { get; set; }
      public string FullPath => Path + "/" + Name;
      public DateTime ModificationDate { get; internal set; }
      public bool Deleted { get; internal set; }

      internal bool CheckedOut;
      internal object Content;
      internal VersionServerBase Server;

      internal VersionInfo Copy() => new VersionInfo(Id, Type, Path, Name)
      {
         ModificationDate = ModificationDate,
         Deleted = Deleted,
         CheckedOut = CheckedOut,
         Content = Content,
         Server = Server
      };
   }

   /// <summary>A catalog: "/a/b", the root is "".</summary>
   public class CatalogInfo
   {
      public CatalogInfo(string a_path)
      {
         FullPath = a_path;
      }

      public string FullPath { get; }
   }

   [Flags]
   public enum LoadOptions
   {
      Static = 1,
      ObjectInfo = 2
   }

   public interface IVersionServerBrowser
   {
      IEnumerable<VersionInfo> GetVersions(Filter a_filter, LoadOptions a_options);
      IEnumerable<VersionInfo> GetVersions(Filter a_filter, PathOrder a_order);
      string GetVersionFullPath(Guid a_id);
   }

   public interface IVersionServerControl
   {
      void Create(VersionInfo a_version);
      bool IsVersionDeleted(Guid a_id);
      bool IsCheckedOut(Guid a_id);
      void Save(VersionInfo a_version);
      void Save(Guid a_id, string a_content, List<Guid> a_references, string a_comment, bool a_checkIn);
   }

   public interface IVersionServerControlExt
   {
   }

   public interface IVersionServerService
   {
      object GetContent(Guid a_id);
      object GetValidContent(Guid a_id);
      VersionInfo GetVersion(Guid a_id, LoadOptions a_options);
   }

   public interface IVersionServerContextManager
   {
   }

   public interface IVersionServerRightsService
   {
   }
}

namespace RentaRel.VersionServer.Integration
{
   internal static class Placeholder
   {
   }
}

namespace RentaRel.VersionServer.VersionSelectors
{
   internal static class Placeholder
   {
   }
}

namespace RentaRel.VersionServer.Exceptions
{
   public class VersionNotExistsException : Exception
   {
      public VersionNotExistsException(Guid a_id) : base("Version does not exist: " + a_id)
      {
      }
   }
}
