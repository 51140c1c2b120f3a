using System;
using System.IO;
using System.Linq;
using BaseLib;
using BaseLib.IO.VFS;
using RentaRel.VersionServer;
using VTS2.Profiles.VersionServer.Common;

namespace VTS2.Profiles.VersionServer
{
   /// <summary>
   /// This static class contains some useful VersionServer-related Uri extensions.
   /// </summary>
   public static class VSUriExtensions
   {
      /// <summary>
      /// Extension method for Uri that returns the name of the catalog from a path.
      /// </summary>
      /// <param name="a_path">The path from which to extract the catalog name.</param>
      /// <returns>Catalog name.</returns>
      public static string GetCatalog(this Uri a_path)
      {
         return string.Join("", a_path.Segments.Select(Uri.UnescapeDataString).ToArray(), 0, a_path.Segments.Length - 1).TrimEnd('/');
      }

      /// <summary>
      /// Extension method for Uri that returns the name of the file from a path.
      /// </summary>
      /// <param name="a_path">The path from which to extract the file name.</param>
      /// <returns>File name.</returns>
      public static string GetFileName(this Uri a_path)
      {
         // The outer Path.GetFileName removes the directory part, and the inner call removes the
         // extension; "/a/b/f.x" gives "f".
         return Path.GetFileName(Path.GetFileNameWithoutExtension(a_path.GetComponents(UriComponents.Path, UriFormat.Unescaped)));
      }

      /// <summary>
      /// Extension method for Uri that returns the type of the file from a path.
      /// </summary>
      /// <param name="a_path">The path from which to extract the file type.</param>
      /// <returns>File type.</returns>
      public static string GetFileType(this Uri a_path)
      {
         // The extension is taken from the raw, still-escaped last segment, without its dot, and
         // mapped to a store type name.
         return VtsVersionServerBase.GetNameForExtension(Path.GetExtension(a_path.Segments[a_path.Segments.Length - 1]).TrimStart('.'));
      }

      /// <summary>
      /// Extension method for VersionInfo that returns Uri corresponding to the item represented by
      /// the VersionInfo object.
      /// </summary>
      /// <param name="a_versionInfo">VersionInfo object on which the method is invoked.</param>
      /// <returns>Uri of the item.</returns>
      public static Uri GetVersionServerUri(this VersionInfo a_versionInfo)
      {
         // The host part of the URI is built from FullPath, and the type is appended as the file
         // extension, so GetFileType reverses it.
         return new Uri(VtsVersionServerBase.Scheme + Uri.SchemeDelimiter + a_versionInfo.FullPath + "." + a_versionInfo.Type, UriKind.Absolute);
      }

      /// <summary>
      /// Extension method for CatalogInfo that returns Uri corresponding to the item represented by
      /// the CatalogInfo object.
      /// </summary>
      /// <param name="a_catalog">CatalogInfo object on which the method is invoked.</param>
      /// <returns>Uri of the item.</returns>
      public static Uri GetVersionServerUri(this CatalogInfo a_catalog)
      {
         // Catalog URIs always end in exactly one '/', so a trailing forward or back slash in
         // FullPath is never doubled.
         return new Uri(VtsVersionServerBase.Scheme + Uri.SchemeDelimiter + a_catalog.FullPath.TrimEnd(new []{'/','\\'}) + "/", UriKind.Absolute);
      }

      /// <summary>
      /// Extension method for Uri that returns the logical path in Version server that the Uri points to.
      /// </summary>
      /// <param name="a_path">The Uri pointing to some item in Version server.</param>
      /// <returns>Logical path of the item.</returns>
      public static string GetVersionServerPath(this Uri a_path)
      {
         string absolutePath = a_path.AbsolutePath;
         // The root "/" is kept as is, and every other path loses its trailing slash, so "/a/b/"
         // and "/a/b" map to the same store path.
         if (absolutePath != "/")
            absolutePath = absolutePath.TrimEnd('/');
         return Uri.UnescapeDataString(absolutePath);
      }
   }
}
