// Stand-in for the host's BaseLib: the application object with its file resolvers, and the
// small extension methods that the profiles call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BaseLib.IO.VFS;

namespace BaseLib
{
   /// <summary>The host application: its file resolver routes each URI to the handler that claims it.</summary>
   public class App
   {
      public static App I { get; } = new App();

      public CompositeFileResolver CompositeFileResolver { get; } = new CompositeFileResolver();

      public IFileResolutionService FileResolver => CompositeFileResolver;
   }

   public static class Extensions
   {
      public static string String(this object a_o) => a_o?.ToString();

      public static bool IsEmpty<T>(this IEnumerable<T> a_items) => a_items == null || !a_items.Any();

      public static TValue GetOrAdd<TKey, TValue>(this IDictionary<TKey, TValue> a_dic, TKey a_key, Func<TKey, TValue> a_factory)
      {
         if (!a_dic.TryGetValue(a_key, out var value))
            a_dic[a_key] = value = a_factory(a_key);
         return value;
      }

      public static IEnumerable<T> Yield<T>(this T a_item)
      {
         yield return a_item;
      }
   }
}

namespace BaseLib.Collections
{
   public static class CollectionExtensions
   {
      public static bool IsEmpty<T>(this ICollection<T> a_items) => a_items == null || a_items.Count == 0;
   }

   public static class TupleRW
   {
      public static TupleRW<T1, T2, T3, T4> Create<T1, T2, T3, T4>(T1 a_1, T2 a_2, T3 a_3, T4 a_4)
         => new TupleRW<T1, T2, T3, T4> { Item1 = a_1, Item2 = a_2, Item3 = a_3, Item4 = a_4 };
   }

   /// <summary>A tuple whose items can be written.</summary>
   public class TupleRW<T1, T2, T3, T4>
   {
      public T1 Item1 { get; set; }
      public T2 Item2 { get; set; }
      public T3 Item3 { get; set; }
      public T4 Item4 { get; set; }
   }
}

namespace BaseLib.IO.VFS
{
   /// <summary>A file system reached through URIs; each scheme has its own handler.</summary>
   public interface IFileResolutionService
   {
      DateTime GetLastWriteTime(Uri a_path);
      IFileSystemWatcher GetWatcher(Uri a_dir, string a_filter);
      Stream GetInputStream(Uri a_path);
      Stream GetOutputStream(Uri a_path, FileMode a_mode);
      bool FileExists(Uri a_path);
      void Delete(Uri a_path);
      void Move(Uri a_oldPath, Uri a_newPath);
      bool DirectoryExists(Uri a_uri);
      void CreateDirectory(Uri a_uri);
      IEnumerable<Uri> GetDirectories(Uri a_uri);
      IEnumerable<Uri> GetFiles(Uri a_uri);
      IEnumerable<Uri> GetFiles(Uri a_uri, params string[] a_typesNoDot);
      bool IsReadonly(Uri a_uri);
      void SetReadonly(Uri a_uri, bool a_readonly);
      string ReadAllText(Uri a_uri, System.Text.Encoding a_encoding);
      void WriteAllText(Uri a_uri, System.Text.Encoding a_encoding, string a_text);
      void WriteAllText(Uri a_uri, System.Text.Encoding a_encoding, string a_text, IEnumerable<object> a_references);
   }

   public interface IFileSystemWatcher : IDisposable
   {
      event FileSystemEventHandler Changed;
      event FileSystemEventHandler Created;
      event FileSystemEventHandler Deleted;
      event RenamedEventHandler Renamed;
      bool EnableRaisingEvents { get; set; }
      NotifyFilters NotifyFilter { get; set; }
      Uri DirPath { get; }
      string Filter { get; }
   }

   public interface IVersioningDesignerService
   {
   }

   public class FileResolverHandlers
   {
      public Func<Uri, IFileResolutionService> Handlers;
   }

   /// <summary>Hands each call to the first handler that claims the URI.</summary>
   public class CompositeFileResolver : IFileResolutionService
   {
      public FileResolverHandlers Handlers { get; } = new FileResolverHandlers();

      public IFileResolutionService Resolve(Uri a_path)
      {
         var handlers = Handlers.Handlers?.GetInvocationList() ?? new Delegate[0];
         foreach (Func<Uri, IFileResolutionService> handler in handlers)
         {
            var service = handler(a_path);
            if (service != null)
               return service;
         }
         throw new NotSupportedException("No file handler for " + a_path);
      }

      public DateTime GetLastWriteTime(Uri a_path) => Resolve(a_path).GetLastWriteTime(a_path);
      public IFileSystemWatcher GetWatcher(Uri a_dir, string a_filter) => Resolve(a_dir).GetWatcher(a_dir, a_filter);
      public Stream GetInputStream(Uri a_path) => Resolve(a_path).GetInputStream(a_path);
      public Stream GetOutputStream(Uri a_path, FileMode a_mode) => Resolve(a_path).GetOutputStream(a_path, a_mode);
      public bool FileExists(Uri a_path) => Resolve(a_path).FileExists(a_path);
      public void Delete(Uri a_path) => Resolve(a_path).Delete(a_path);
      public void Move(Uri a_oldPath, Uri a_newPath) => Resolve(a_oldPath).Move(a_oldPath, a_newPath);
      public bool DirectoryExists(Uri a_uri) => Resolve(a_uri).DirectoryExists(a_uri);
      public void CreateDirectory(Uri a_uri) => Resolve(a_uri).CreateDirectory(a_uri);
      public IEnumerable<Uri> GetDirectories(Uri a_uri) => Resolve(a_uri).GetDirectories(a_uri);
      public IEnumerable<Uri> GetFiles(Uri a_uri) => Resolve(a_uri).GetFiles(a_uri);
      public IEnumerable<Uri> GetFiles(Uri a_uri, params string[] a_typesNoDot) => Resolve(a_uri).GetFiles(a_uri, a_typesNoDot);
      public bool IsReadonly(Uri a_uri) => Resolve(a_uri).IsReadonly(a_uri);
      public void SetReadonly(Uri a_uri, bool a_readonly) => Resolve(a_uri).SetReadonly(a_uri, a_readonly);
      public string ReadAllText(Uri a_uri, System.Text.Encoding a_encoding) => Resolve(a_uri).ReadAllText(a_uri, a_encoding);
      public void WriteAllText(Uri a_uri, System.Text.Encoding a_encoding, string a_text) => Resolve(a_uri).WriteAllText(a_uri, a_encoding, a_text);
      public void WriteAllText(Uri a_uri, System.Text.Encoding a_encoding, string a_text, IEnumerable<object> a_references) => Resolve(a_uri).WriteAllText(a_uri, a_encoding, a_text, a_references);
   }

   public static class VPath
   {
      /// <summary>Joins a directory URI and a file name with exactly one '/'.</summary>
      public static Uri Combine(string a_dir, string a_name) => new Uri(a_dir.TrimEnd('/') + "/" + a_name.TrimStart('/'));
   }
}
