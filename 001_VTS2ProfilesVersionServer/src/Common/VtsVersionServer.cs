/*
 * Wraps the base version-server file operations so that each one runs inside a data-context scope
 * from SimpleDataContextManager.ContinueScoped(). Every override sends its base call through Run,
 * which opens the scope, runs the call and disposes the scope when the call returns or throws.
 * GetVersionServerInternal supplies the backing VersionServerBase that the base class works
 * against.
 */
using System;
using BaseLib.IO.VFS;
using RentaRel.VersionServer;
using RentaRel.VersionServer.Impl;
using RentaRel.Framework.Data;
using RentaRel.Framework;

namespace VTS2.Profiles.VersionServer.Common
{
   /// <summary>
   /// Version server access that runs every operation within a scoped data context.
   /// </summary>
   public class VtsVersionServer : VtsVersionServerBase
   {
      /// <summary>
      /// Resolves the backing server through ObjectBuilder.GetInstance rather than constructing it
      /// here.
      /// </summary>
      protected override VersionServerBase GetVersionServerInternal()
      {
         return ObjectBuilder.GetInstance<VersionServerBase>();
      }

      /// <summary>
      /// The using block disposes the scope even if a_action throws, so a failed operation never
      /// leaves the scope open.
      /// </summary>
      public void Run(Action a_action)
      {
         using (SimpleDataContextManager.ContinueScoped())
         {
            a_action();
         }
      }

      /// <summary>
      /// The result is computed inside the scope, and the scope is disposed only after a_func
      /// returns its value.
      /// </summary>
      public TResult Run<TResult>(Func<TResult> a_func)
      {
         using (SimpleDataContextManager.ContinueScoped())
         {
            return a_func();
         }
      }

      public override VersionInfo ResolveFile(Uri a_path)
      {
         // The lambda calls base.ResolveFile, not ResolveFile; calling the override would re-enter
         // this method and recurse without end.
         return Run(() => base.ResolveFile(a_path));
      }

      public override VersionInfo ResolveFile(Guid a_versionGuid)
      {
         return Run(() => base.ResolveFile(a_versionGuid));
      }

      public override bool FileExists(Uri a_path)
      {
         return Run(() => base.FileExists(a_path));
      }

      public override void Delete(Uri a_path)
      {
         Run(() => base.Delete(a_path));
      }

      public override long GetLength(Uri a_path)
      {
         return Run(() => base.GetLength(a_path));
      }

      public override bool DirectoryExists(Uri a_uri)
      {
         return Run(() => base.DirectoryExists(a_uri));
      }

      public override void CreateDirectory(Uri a_uri)
      {
         Run(() => base.CreateDirectory(a_uri));
      }

      /// <summary>
      /// Run returns the sequence object once base.GetDirectories returns, and the scope closes at
      /// that point.
      /// </summary>
      public override System.Collections.Generic.IEnumerable<Uri> GetDirectories(Uri a_uri)
      {
         return Run(() => base.GetDirectories(a_uri));
      }

      public override System.Collections.Generic.IEnumerable<Uri> GetFiles(Uri a_uri)
      {
         return Run(() => base.GetFiles(a_uri));
      }

      public override System.Collections.Generic.IEnumerable<Uri> GetFiles(Uri a_uri, params string[] a_typesNoDot)
      {
         return Run(() => base.GetFiles(a_uri, a_typesNoDot));
      }

      public override bool IsReadonly(Uri a_uri)
      {
         return Run(() => base.IsReadonly(a_uri));
      }

      public override void SetReadonly(Uri a_uri, bool a_readonly)
      {
         Run(() => base.SetReadonly(a_uri, a_readonly));
      }

      public override string ReadAllText(Uri a_uri, System.Text.Encoding a_encoding)
      {
         return Run(() => base.ReadAllText(a_uri, a_encoding));
      }

      public override VersionInfo GetVersionInfo(Guid a_versionGuid)
      {
         return Run(() => base.GetVersionInfo(a_versionGuid));
      }

      /// <summary>
      /// The scope covers only the call that opens the stream, not the reads the caller makes
      /// afterwards.
      /// </summary>
      public override System.IO.Stream GetInputStream(Uri a_path)
      {
         return Run(() => base.GetInputStream(a_path));
      }

      public override DateTime GetLastWriteTime(Uri a_path)
      {
         return Run(() => base.GetLastWriteTime(a_path));
      }

      /// <summary>
      /// The scope covers only opening the output stream with a_mode, not the later writes.
      /// </summary>
      public override System.IO.Stream GetOutputStream(Uri a_path, System.IO.FileMode a_mode)
      {
         return Run(() => base.GetOutputStream(a_path, a_mode));
      }

      public override void WriteAllText(Uri a_uri, System.Text.Encoding a_encoding, string a_text)
      {
         Run(() => base.WriteAllText(a_uri, a_encoding, a_text));
      }

      public override string GetValidContent(Guid a_id)
      {
         return Run(() => base.GetValidContent(a_id));
      }

      public override byte[] GetValidContentBytes(Guid a_id)
      {
         return Run(() => base.GetValidContentBytes(a_id));
      }
   }
}
