// Stand-in for the version server library's stores (RentaRel.VersionServer.Impl): the store of
// catalogs and versions, kept in memory or under a folder, the streams over a version's content,
// and the context and rights services that are only registered.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using RentaRel.Framework;
using RentaRel.VersionServer.Exceptions;
using RentaRel.VersionServer.Query.Filtering;
using RentaRel.VersionServer.Query.Sorting;

namespace RentaRel.VersionServer.Impl
{
   /// <summary>
   /// The store: catalogs, and versions with their content, modification date, checked-out and
   /// deleted flags. It hands out copies; changes go through its methods.
   /// </summary>
   public abstract class VersionServerBase : IVersionServerBrowser, IVersionServerControl, IVersionServerControlExt, IVersionServerService
   {
      private protected readonly Dictionary<Guid, VersionInfo> Versions = new Dictionary<Guid, VersionInfo>();
      private protected readonly HashSet<string> Catalogs = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "" };

      /// <summary>Called, under the lock, after each change; a_version is the changed version, if any.</summary>
      private protected virtual void Stored(VersionInfo a_version, bool a_contentChanged)
      {
      }

      public IEnumerable<VersionInfo> GetVersions(Filter a_filter)
      {
         lock (Versions)
            return Versions.Values.Where(a_filter.Matches).Select(v => v.Copy()).ToList();
      }

      public IEnumerable<VersionInfo> GetVersions(Filter a_filter, LoadOptions a_options) => GetVersions(a_filter);

      public IEnumerable<VersionInfo> GetVersions(Filter a_filter, PathOrder a_order)
         => GetVersions(a_filter).OrderBy(v => v.FullPath, StringComparer.OrdinalIgnoreCase).ToList();

      public VersionInfo GetVersion(Guid a_id, LoadOptions a_options) => GetVersions(new VersionIdFilter(a_id)).FirstOrDefault();

      public string GetVersionFullPath(Guid a_id) => GetVersion(a_id, LoadOptions.Static)?.FullPath;

      public object GetContent(Guid a_id)
      {
         lock (Versions)
            return Find(a_id).Content;
      }

      public object GetValidContent(Guid a_id) => GetContent(a_id);

      public bool IsVersionDeleted(Guid a_id)
      {
         lock (Versions)
            return Find(a_id).Deleted;
      }

      public bool IsCheckedOut(Guid a_id)
      {
         lock (Versions)
            return Find(a_id).CheckedOut;
      }

      public void CheckOut(Guid a_id) => Change(a_id, v => v.CheckedOut = true);

      public void Delete(VersionInfo a_version) => Change(a_version.Id, v => v.Deleted = true);

      /// <summary>Creates the version, checked out, and its catalog when missing.</summary>
      public void Create(VersionInfo a_version)
      {
         a_version.Server = this;
         var version = a_version.Copy();
         version.CheckedOut = true;
         version.ModificationDate = Now();
         lock (Versions)
         {
            Versions[version.Id] = version;
            AddCatalog(version.Path);
            Stored(version, false);
         }
      }

      /// <summary>Saves where the version is kept: its catalog and name.</summary>
      public void Save(VersionInfo a_version) => Change(a_version.Id, v =>
      {
         v.Path = a_version.Path;
         v.Name = a_version.Name;
         AddCatalog(v.Path);
      });

      /// <summary>Saves the content; a_checkIn also ends the check-out.</summary>
      public void Save(Guid a_id, string a_content, List<Guid> a_references, string a_comment, bool a_checkIn)
         => SaveContent(a_id, a_content, a_checkIn);

      internal void SaveContent(Guid a_id, object a_content, bool a_checkIn) => Change(a_id, v =>
      {
         v.Content = a_content;
         v.ModificationDate = Now();
         v.CheckedOut &= !a_checkIn;
      }, true);

      public bool CatalogExists(string a_path)
      {
         lock (Versions)
            return Catalogs.Contains(a_path.TrimEnd('/'));
      }

      /// <summary>Creates the catalog and those above it.</summary>
      public void Create(CatalogInfo a_catalog)
      {
         lock (Versions)
         {
            AddCatalog(a_catalog.FullPath);
            Stored(null, false);
         }
      }

      /// <summary>The catalogs that match a_filter, each seen as an item named after its last segment in its parent.</summary>
      public IEnumerable<CatalogInfo> GetCatalogs(Filter a_filter)
      {
         lock (Versions)
            return Catalogs.Where(c => c.Length > 0)
               .Where(c => a_filter.Matches(new VersionInfo(Guid.Empty, null, c.Substring(0, c.LastIndexOf('/')), c.Substring(c.LastIndexOf('/') + 1))))
               .Select(c => new CatalogInfo(c)).ToList();
      }

      private void AddCatalog(string a_path)
      {
         for (var path = a_path.TrimEnd('/'); Catalogs.Add(path); path = path.Substring(0, Math.Max(0, path.LastIndexOf('/'))))
         {
         }
      }

      private VersionInfo Find(Guid a_id) => Versions.TryGetValue(a_id, out var version) ? version : throw new VersionNotExistsException(a_id);

      private void Change(Guid a_id, Action<VersionInfo> a_change, bool a_contentChanged = false)
      {
         lock (Versions)
         {
            var version = Find(a_id);
            a_change(version);
            Stored(version, a_contentChanged);
         }
      }

      /// <summary>The time now, to the millisecond, as a date tag gives it.</summary>
      private static DateTime Now()
      {
         var now = DateTime.Now;
         return now.AddTicks(-(now.Ticks % TimeSpan.TicksPerMillisecond));
      }

      internal byte[] GetBytes(Guid a_id)
      {
         var content = GetContent(a_id);
         return content as byte[] ?? Encoding.UTF8.GetBytes((string)content ?? "");
      }
   }

   /// <summary>The store kept in memory only, as the database, TFS and service-client providers get it here.</summary>
   public class MemoryVersionServer : VersionServerBase
   {
   }

   /// <summary>
   /// The store kept under a folder: index.xml holds the catalogs and the versions' records, and a
   /// file named after each version's id its content.
   /// </summary>
   internal class FileSystemVersionServer : VersionServerBase
   {
      private readonly string _folder;

      public FileSystemVersionServer(string a_folder)
      {
         _folder = a_folder;
         Directory.CreateDirectory(a_folder);
         if (!File.Exists(IndexPath))
            return;
         var index = XElement.Load(IndexPath);
         foreach (var catalog in index.Elements("catalog"))
            Catalogs.Add(catalog.Value);
         foreach (var v in index.Elements("version"))
         {
            var id = (Guid)v.Attribute("id");
            var content = File.Exists(ContentPath(id)) ? File.ReadAllBytes(ContentPath(id)) : null;
            Versions[id] = new VersionInfo(id, (string)v.Attribute("type"), (string)v.Attribute("catalog"), (string)v.Attribute("name"))
            {
               ModificationDate = new DateTime((long)v.Attribute("modified")),
               CheckedOut = (bool)v.Attribute("checkedOut"),
               Deleted = (bool)v.Attribute("deleted"),
               Content = content == null || (bool)v.Attribute("binary") ? (object)content : Encoding.UTF8.GetString(content),
               Server = this
            };
         }
      }

      private string IndexPath => Path.Combine(_folder, "index.xml");

      private string ContentPath(Guid a_id) => Path.Combine(_folder, a_id.ToString());

      private protected override void Stored(VersionInfo a_version, bool a_contentChanged)
      {
         if (a_contentChanged)
            File.WriteAllBytes(ContentPath(a_version.Id), GetBytes(a_version.Id));
         new XElement("store",
            Catalogs.Select(c => new XElement("catalog", c)),
            Versions.Values.Select(v => new XElement("version",
               new XAttribute("id", v.Id),
               new XAttribute("type", v.Type),
               new XAttribute("catalog", v.Path),
               new XAttribute("name", v.Name),
               new XAttribute("modified", v.ModificationDate.Ticks),
               new XAttribute("checkedOut", v.CheckedOut),
               new XAttribute("deleted", v.Deleted),
               new XAttribute("binary", v.Content is byte[])))).Save(IndexPath);
      }
   }

   /// <summary>Reads a version's content: text as UTF-8.</summary>
   public class InputStream : MemoryStream
   {
      public InputStream(VersionInfo a_version) : base(a_version.Server.GetBytes(a_version.Id), false)
      {
      }
   }

   /// <summary>Writes a version's content, as bytes, when flushed or disposed.</summary>
   public class OutputStream : MemoryStream
   {
      private readonly VersionInfo _version;

      public OutputStream(VersionInfo a_version)
      {
         _version = a_version;
      }

      public override void Flush() => _version.Server.SaveContent(_version.Id, ToArray(), false);

      protected override void Dispose(bool a_disposing)
      {
         if (a_disposing && CanWrite)
            Flush();
         base.Dispose(a_disposing);
      }
   }

   public class WindowsIdentityVersionServerContextManager : IVersionServerContextManager
   {
   }

   public class ReadOnlyRightsService : IVersionServerRightsService
   {
   }
}

namespace RentaRel.VersionServer.Impl.Config
{
   public class AppSettingsOverrideDecorator<T> : IVersionServerContextManager
   {
   }
}

namespace RentaRel.VersionServer.Impl.Integration
{
   /// <summary>Registers stores in the container under names, and the default one.</summary>
   public static class VersionServerRegistration
   {
      public static void RegisterFileSystemVersionServer(this Container a_container, string a_connectionStringName, string a_name)
         => a_container.RegisterFactory(typeof(VersionServerBase),
            () => new FileSystemVersionServer(ConfigurationManager.ConnectionStrings[a_connectionStringName].ConnectionString), a_name);

      public static void RegisterTfsVersionServer(this Container a_container, string a_connectionStringName, string a_name)
         => a_container.RegisterFactory(typeof(VersionServerBase), () => new MemoryVersionServer(), a_name);

      public static void RegisterVersionServerServiceClient(this Container a_container, string a_connectionStringName, string a_name)
         => a_container.RegisterFactory(typeof(VersionServerBase), () => new MemoryVersionServer(), a_name);

      public static DatabaseVersionServerBuilder RegisterDatabaseVersionServer(this Container a_container, string a_connectionStringName, string a_name)
      {
         a_container.RegisterFactory(typeof(VersionServerBase), () => new MemoryVersionServer(), a_name);
         return new DatabaseVersionServerBuilder();
      }

      /// <summary>a_name gives the store registered as a_inner.</summary>
      public static void RegisterCachedVersionServer(this Container a_container, string a_inner, string a_name)
         => a_container.RegisterFactory(typeof(VersionServerBase), () => a_container.Resolve(typeof(VersionServerBase), a_inner), a_name);

      /// <summary>The store registered as a_inner becomes the default store, browser, control and service.</summary>
      public static void RegisterSimpleContextVersionServer(this Container a_container, string a_inner)
      {
         foreach (var type in new[] { typeof(VersionServerBase), typeof(IVersionServerBrowser), typeof(IVersionServerControl), typeof(IVersionServerService) })
            a_container.RegisterFactory(type, () => a_container.Resolve(typeof(VersionServerBase), a_inner));
      }
   }

   public class DatabaseVersionServerBuilder
   {
      public DatabaseVersionServerBuilder Use2ndLevelCache() => this;

      public DatabaseVersionServerBuilder UseBroker() => this;
   }
}
