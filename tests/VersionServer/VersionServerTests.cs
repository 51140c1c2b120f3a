/*
 * Integration tests of the version-server profile, started once by the fixture on an emptied
 * FileSystem store and shared by every test here. Each test works in its own top folder (/v1, /v2
 * and so on), so the files left by one test do not disturb another. Most calls go through the
 * host's file resolver (Files), and the rest go to the profile instance (Vs). Write checks a file
 * out before writing it, and the written file comes back checked in. InNewHost starts a fresh
 * application domain, either to re-register with another configuration or to read the same store
 * after a simulated restart.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using BaseLib;
using BaseLib.IO.VFS;
using RentaRel.Framework;
using RentaRel.VersionServer;
using RentaRel.VersionServer.Exceptions;
using RentaRel.VersionServer.Impl;
using RentaRel.VersionServer.Impl.Config;
using VTS2.Base.Utilities;
using VTS2.Profiles.VersionServer;
using VTS2.Profiles.VersionServer.Common;
using Xunit;
using static Tests.VersionServer.VersionServerFixture;

namespace Tests.VersionServer
{
   /// <summary>Jobs V1-V8: the version-server profile as RegisterCommon() joins it, on a FileSystem store.</summary>
   public class VersionServerTests : IClassFixture<VersionServerFixture>
   {
      /// <summary>
      /// The fixture is created once for the class, and only its Message is read here.
      /// </summary>
      private readonly VersionServerFixture _fixture;
      /// <summary>
      /// Both properties are read on each use, so they follow whatever the host holds after
      /// registration.
      /// </summary>
      private static IFileResolutionService Files => App.I.FileResolver;
      private static VtsVersionServerBase Vs => VtsVersionServerBase.Instance;

      public VersionServerTests(VersionServerFixture a_fixture)
      {
         _fixture = a_fixture;
      }

      [Fact]
      public void V1_StartUpRegistersTheServicesAndTheVsHandler()
      {
         // A null message means RegisterCommon found the connection string and its provider.
         Assert.Null(_fixture.Message);
         Assert.IsType<VtsVersionServer>(Vs);
         // The composite resolver hands vs: URIs to the profile instance itself.
         Assert.Same(Vs, App.I.CompositeFileResolver.Resolve(new Uri("vs:///v1/a.txt")));
         Assert.False(Files.FileExists(new Uri("vs:///v1/none.txt")));
         // The one store object serves as both the browser service and the version-server service.
         var store = ObjectBuilder.GetInstance<VersionServerBase>();
         Assert.Same(store, Vs.GetService(typeof(IVersionServerBrowser)));
         Assert.Same(store, ObjectBuilder.GetInstance<IVersionServerService>());
         Assert.IsType<ReadOnlyRightsService>(Vs.GetService(typeof(IVersionServerRightsService)));
         Assert.IsType<AppSettingsOverrideDecorator<WindowsIdentityVersionServerContextManager>>(Vs.GetService(typeof(IVersionServerContextManager)));
         Assert.IsType<VtsVersionServerBase.VersionServerNamingSvc>(ObjectBuilder.GetInstance<IVersionServerNamingSvc>());
      }

      [Fact]
      public void V1_StartUpWithoutConnectionStringOrWithUnknownProvider()
      {
         // Without the connection string, RegisterCommon returns a message instead of throwing.
         // The message names the missing key and lists the known providers.
         var message = InNewHost("<configuration/>", () => AppDomain.CurrentDomain.SetData("result", VtsVersionServerBase.RegisterCommon()));
         Assert.Equal("ConnectionString not found: 'CONNECT_STRING_VERSION_SERVER', available providers: System.Data.SqlClient, TFS, FileSystem, ''.", message);

         // An unknown provider name throws inside the new domain, and the exception comes back out
         // through DoCallBack.
         var error = Assert.Throws<InvalidOperationException>(() => InNewHost(
            "<configuration><connectionStrings><add name='CONNECT_STRING_VERSION_SERVER' providerName='Git' connectionString='x'/></connectionStrings></configuration>",
            () => VtsVersionServerBase.RegisterCommon()));
         Assert.Equal("Niepoprawny rodzaj serwera wersji: Git", error.Message);
      }

      [Fact]
      public void V2_WriteAndReadFilesThatOutliveTheProgram()
      {
         var uri = Write("/v2/a.txt", "hello");
         Assert.True(Files.FileExists(uri));
         Assert.Equal("hello", Files.ReadAllText(uri, Encoding.UTF8));
         // Five is the UTF-8 byte count of "hello".
         Assert.Equal(5, Vs.GetLength(uri));
         Assert.InRange(Files.GetLastWriteTime(uri), DateTime.Now.AddSeconds(-5), DateTime.Now);
         var id = Vs.ResolveFile(uri).Id;
         Assert.Equal("hello", Vs.GetValidContent(id));

         var withRefs = new Uri("vs:///v2/refs.txt");
         // Write references may be a version id, a vs: URI, or a URI to a file that does not
         // exist, and each is accepted.
         Files.WriteAllText(withRefs, Encoding.UTF8, "r", new object[] { id, uri, new Uri("vs:///v2/none.txt") });
         Assert.Equal("r", Files.ReadAllText(withRefs, Encoding.UTF8));

         var bin = new Uri("vs:///v2/b.dat");
         // A binary round trip. The same bytes come back through both the input stream and
         // GetValidContentBytes by id.
         using (var output = Files.GetOutputStream(bin, FileMode.Create))
            output.Write(new byte[] { 1, 2, 3 }, 0, 3);
         var read = new MemoryStream();
         using (var input = Files.GetInputStream(bin))
            input.CopyTo(read);
         Assert.Equal(new byte[] { 1, 2, 3 }, read.ToArray());
         Assert.Equal(new byte[] { 1, 2, 3 }, Vs.GetValidContentBytes(Vs.ResolveFile(bin).Id));

         // The new domain uses the same configuration file, so it opens the same store folder, and
         // it calls RegisterCommon without the fixture's folder deletion. "hello True" shows that
         // the content survives and that the file was left read-only, that is, checked in.
         var afterRestart = InNewHost(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, () =>
         {
            VtsVersionServerBase.RegisterCommon();
            var file = new Uri((string)AppDomain.CurrentDomain.GetData("arg"));
            AppDomain.CurrentDomain.SetData("result", App.I.FileResolver.ReadAllText(file, Encoding.UTF8) + " " + App.I.FileResolver.IsReadonly(file));
         }, uri.ToString());
         Assert.Equal("hello True", afterRestart);
      }

      [Fact]
      public void V2_MissingFileWriteWithoutCheckOutAndUnknownReference()
      {
         var none = new Uri("vs:///v2/missing.txt");
         // A missing file reads as null text, while the stream, time, length and delete calls
         // throw FileNotFoundException.
         Assert.Null(Files.ReadAllText(none, Encoding.UTF8));
         Assert.Throws<FileNotFoundException>(() => Files.GetInputStream(none));
         Assert.Throws<FileNotFoundException>(() => Files.GetLastWriteTime(none));
         Assert.Throws<FileNotFoundException>(() => Vs.GetLength(none));
         Assert.Throws<FileNotFoundException>(() => Files.Delete(none));

         var uri = Write("/v2/checkedin.txt", "1");
         // A second write without SetReadonly(false) is refused, and only the start of the message
         // is asserted.
         var error = Assert.Throws<ApplicationException>(() => Files.WriteAllText(uri, Encoding.UTF8, "2"));
         Assert.StartsWith("Nie można zapisać danych do pliku ponieważ nie jest on w trybie edycji", error.Message);
         // A reference given as an int is not supported and throws NotImplementedException.
         Assert.Throws<NotImplementedException>(() => Files.WriteAllText(new Uri("vs:///v2/ref42.txt"), Encoding.UTF8, "x", new object[] { 42 }));
      }

      [Fact]
      public void V3_ResolveVersionsByPathIdAndDateAndCacheThem()
      {
         var uri = Write("/v3/a.txt", "old");
         var vi = Vs.ResolveFile(uri);
         // FullPath holds the catalog and name without the extension.
         Assert.Equal("/v3/a", vi.FullPath);
         // The file name part of a URI may be the version id instead of the name.
         Assert.Equal(vi.Id, Vs.ResolveFile(new Uri("vs:///v3/" + vi.Id + ".txt")).Id);
         Assert.Equal(vi.Id, Vs.ResolveFile(vi.Id).Id);
         // A D-tag query resolves the version at that time. A tag earlier than the file's creation
         // resolves to null.
         Assert.Equal(vi.Id, Vs.ResolveFile(new Uri(uri + "?" + VersionTag.Create(vi.ModificationDate).GetString())).Id);
         Assert.Null(Vs.ResolveFile(new Uri(uri + "?D20000101000000000")));

         // Rewriting keeps the same id, and either flag value then reads the newest content.
         Write("/v3/a.txt", "new");
         Assert.Equal("/v3/a", Vs.GetVersionInfo(vi.Id).FullPath);
         Assert.Null(Vs.GetVersionInfo(Guid.NewGuid()));
         Assert.Equal("new", Vs.GetVersionContent(vi.Id, false));
         Assert.Equal("new", Vs.GetVersionContent(vi.Id, true));
         Assert.Throws<VersionNotExistsException>(() => Vs.GetVersionContent(Guid.NewGuid(), false));

         // ResolveFile caches its results: the same object comes back until ClearResolveFileCache.
         // CacheVersionInfo stores a given object, which no longer comes back after a 1.1 s pause.
         var cached = Vs.ResolveFile(uri);
         Assert.Same(cached, Vs.ResolveFile(uri));
         Vs.ClearResolveFileCache();
         var fresh = Vs.ResolveFile(uri);
         Assert.NotSame(cached, fresh);
         Vs.CacheVersionInfo(vi);
         Assert.Same(vi, Vs.ResolveFile(uri));
         Thread.Sleep(1100);
         Assert.NotSame(vi, Vs.ResolveFile(uri));
      }

      [Fact]
      public void V3_TwoFilesForOnePathAndABadTag()
      {
         var first = Write("/v3/twice.txt", "1");
         var second = Write("/v3/other.txt", "2");
         Files.SetReadonly(second, false);
         // Moving the second file onto the first one's path leaves two files for one path. After
         // the cache is cleared, resolving that path throws.
         Files.Move(second, first);
         Vs.ClearResolveFileCache();
         Assert.Throws<InvalidOperationException>(() => Vs.ResolveFile(first));
         // Two id segments in one URI throw InvalidOperationException.
         Assert.Throws<InvalidOperationException>(() => Vs.ResolveFile(new Uri("vs:///v3/" + Guid.NewGuid() + "/" + Guid.NewGuid() + ".txt")));
         // A tag that is not a D tag throws ArgumentException.
         Assert.Throws<ArgumentException>(() => Vs.ResolveFile(new Uri("vs:///v3/a.txt?X1")));
      }

      [Fact]
      public void V4_Catalogs()
      {
         Files.CreateDirectory(new Uri("vs:///v4/sub/"));
         Assert.True(Files.DirectoryExists(new Uri("vs:///v4/sub/")));
         Assert.False(Files.DirectoryExists(new Uri("vs:///v4/none/")));
         Write("/v4/a.txt", "a");
         Write("/v4/b.schema", "b");
         Write("/v4/d.batch", "d");
         // A deleted file is left out of the listing.
         Files.Delete(Write("/v4/c.txt", "c"));
         Assert.Equal(new[] { "vs:///v4/sub/" }, Files.GetDirectories(new Uri("vs:///v4/")).Select(u => u.ToString()));
         Assert.Contains(new Uri("vs:///v4/"), Files.GetDirectories(new Uri("vs:///")));
         Assert.Equal(new[] { "vs:///v4/a.txt", "vs:///v4/b.schema", "vs:///v4/d.batch" }, Files.GetFiles(new Uri("vs:///v4/")).Select(u => u.ToString()).OrderBy(s => s));
         // Extension filters are given without the dot and keep only files of those types.
         Assert.Equal(new[] { "vs:///v4/a.txt", "vs:///v4/b.schema" }, Files.GetFiles(new Uri("vs:///v4/"), "schema", "txt").Select(u => u.ToString()).OrderBy(s => s));
      }

      [Fact]
      public void V5_CheckOutMoveAndDelete()
      {
         var uri = Write("/v5/a.txt", "a");
         Assert.True(Files.IsReadonly(uri));
         Files.SetReadonly(uri, false);
         Assert.False(Files.IsReadonly(uri));
         // Only checking out is supported here, and a file goes back to read-only through a write.
         Assert.Throws<NotImplementedException>(() => Files.SetReadonly(uri, true));

         var moved = new Uri("vs:///v5/sub/b.txt");
         // Moving into a folder that does not exist creates that folder.
         Files.Move(uri, moved);
         Assert.False(Files.FileExists(uri));
         Assert.Equal("a", Files.ReadAllText(moved, Encoding.UTF8));
         Assert.True(Files.DirectoryExists(new Uri("vs:///v5/sub/")));

         Files.Delete(moved);
         Assert.False(Files.FileExists(moved));
      }

      [Fact]
      public void V5_MoveRefusals()
      {
         // Each refusal is an ApplicationException, and each assert matches only a fragment of its
         // message. The cases are a missing source, a deleted file addressed by id, a file not
         // checked out, and a change of extension.
         Assert.Contains("Plik źrodłowy nie istnieje", Assert.Throws<ApplicationException>(() => Files.Move(new Uri("vs:///v5/none.txt"), new Uri("vs:///v5/x.txt"))).Message);

         var gone = Write("/v5/gone.txt", "g");
         var id = Vs.ResolveFile(gone).Id;
         Files.Delete(gone);
         Assert.Contains("nie jest skasowany", Assert.Throws<ApplicationException>(() => Files.Move(new Uri("vs:///v5/" + id + ".txt"), new Uri("vs:///v5/x.txt"))).Message);

         var checkedIn = Write("/v5/in.txt", "i");
         Assert.Contains("Nie odczekowany plik", Assert.Throws<ApplicationException>(() => Files.Move(checkedIn, new Uri("vs:///v5/x.txt"))).Message);

         Files.SetReadonly(checkedIn, false);
         Assert.Contains("Nie można zmienic typu pliku", Assert.Throws<ApplicationException>(() => Files.Move(checkedIn, new Uri("vs:///v5/x.schema"))).Message);
      }

      [Fact]
      public void V6_WatcherRaisesChangedWhileEnabledUntilDisposed()
      {
         Write("/v6/w.txt", "1");
         var changed = new ManualResetEventSlim();
         // The watcher's own thread waits at this gate until its 30 s poll delay is set to 20 ms.
         var gate = new object();
         // The handler returns null, so once the gate is free the resolver chain goes on to the
         // real handlers.
         Func<Uri, IFileResolutionService> wait = u => { lock (gate) return null; };
         var handlers = App.I.CompositeFileResolver.Handlers;
         handlers.Handlers = wait + handlers.Handlers;
         IFileSystemWatcher watcher;
         lock (gate)
         {
            watcher = Files.GetWatcher(new Uri("vs:///v6/"), "w.txt");
            // _delay is private and is set by reflection. If the field is renamed, GetField
            // returns null and this line throws.
            typeof(VersionServerWatcher).GetField("_delay", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(watcher, 20);
         }
         handlers.Handlers -= wait;
         watcher.Changed += (s, e) => changed.Set();

         Write("/v6/w.txt", "2");
         // Changes made while EnableRaisingEvents is false raise nothing within 300 ms.
         Assert.False(changed.Wait(300));
         watcher.EnableRaisingEvents = true;
         Write("/v6/w.txt", "3");
         Assert.True(changed.Wait(5000));

         // The 100 ms pause lets the poll loop stop, so a later write raises no event.
         watcher.Dispose();
         Thread.Sleep(100);
         changed.Reset();
         Write("/v6/w.txt", "4");
         Assert.False(changed.Wait(300));
      }

      [Fact]
      public void V7_NamingServiceListsValidModelsByPath()
      {
         var model = Write("/v7/b.Model", "m");
         Write("/v7/a.Table", "t");
         Write("/v7/c.algorithm", "x");
         Write("/v7/d.txt", "d");
         Files.Delete(Write("/v7/e.Model", "e"));
         // The naming service is registered again after the files are written, and the asserts
         // below go through that registration.
         VtsVersionServerBase.RegisterIVersionServerNamingSvc();

         var naming = ObjectBuilder.GetInstance<IVersionServerNamingSvc>();
         // Only the three requested types are listed: d.txt and the deleted e.Model are left out.
         // Paths carry no extension and come out in path order.
         Assert.Equal(new[] { "/v7/a", "/v7/b", "/v7/c" },
            VsInfo.GetVsService().GetAvailableVersions("Model", "Table", "algorithm").Select(v => v.Path).Where(p => p.StartsWith("/v7/")));
         var id = Vs.ResolveFile(model).Id;
         Assert.Equal("/v7/b", naming.GetPath(id));
         Assert.Equal("/v7/b", VsInfo.GetWithName(id).Path);
      }

      [Fact]
      public void V8_HelpersAndAccessTraces()
      {
         // Extensions are matched regardless of case, with or without the leading dot, and null
         // maps to UNKNOWN.
         Assert.Equal(VtsVersionServerBase.FileTypes.transform, VtsVersionServerBase.GetOfficialFileType(".VTS2P"));
         Assert.Equal(VtsVersionServerBase.FileTypes.txt, VtsVersionServerBase.GetOfficialFileType("txt"));
         Assert.Equal(VtsVersionServerBase.FileTypes.UNKNOWN, VtsVersionServerBase.GetOfficialFileType(null));
         Assert.Equal(VtsVersionServerBase.FileTypes.vts2h, VtsVersionServerBase.GetTypeForExtension(".vts2h"));
         Assert.Equal(VtsVersionServerBase.FileTypes.UNKNOWN, VtsVersionServerBase.GetTypeForExtension("doc"));
         // Names are looked up regardless of case, and an unknown name gives null.
         Assert.Equal("schema", VtsVersionServerBase.GetExtensionForName("SCHEMA"));
         Assert.Null(VtsVersionServerBase.GetExtensionForName("doc"));
         Assert.Equal("batch", VtsVersionServerBase.GetNameForType(VtsVersionServerBase.FileTypes.batch));
         Assert.Null(VtsVersionServerBase.GetNameForType(VtsVersionServerBase.FileTypes.UNKNOWN));
         // A non-vs URI has no handler, and an unknown service type gives null.
         Assert.Null(Vs.VSAmITheHandler(new Uri("file:///tmp/a.txt")));
         Assert.Null(Vs.GetService(typeof(string)));

         // A tag is D followed by fixed-width year, month, day, hour, minute, second and
         // milliseconds. The URI form reads the same text back from the query, and a URI without a
         // query gives null.
         Assert.Equal("D20240102030405678", VersionTag.Create(new DateTime(2024, 1, 2, 3, 4, 5, 678)).GetString());
         Assert.Equal("D20240102030405678", VersionTag.Create(new Uri("vs:///a/b.txt?D20240102030405678")).GetString());
         Assert.Null(VersionTag.Create(new Uri("vs:///a/b.txt")));

         var uri = new Uri("vs:///a/b/name.txt");
         // The catalog is the path without the file, GetFileName drops the extension, and the root
         // folder maps to "/".
         Assert.Equal("/a/b", uri.GetCatalog());
         Assert.Equal("name", uri.GetFileName());
         Assert.Equal("txt", uri.GetFileType());
         Assert.Equal("/a/b", new Uri("vs:///a/b/").GetVersionServerPath());
         Assert.Equal("/", new Uri("vs:///").GetVersionServerPath());
         Assert.Equal(uri, new VersionInfo(Guid.NewGuid(), "txt", "/a/b", "name").GetVersionServerUri());
         Assert.Equal(new Uri("vs:///a/b/"), new CatalogInfo("/a/b").GetVersionServerUri());

         // The listener captures the VSACCESS line, with its elapsed milliseconds, operation and
         // URI. It is removed in finally so that later tests do not write to it.
         var trace = new StringWriter();
         var listener = new TextWriterTraceListener(trace);
         Trace.Listeners.Add(listener);
         try
         {
            Files.ReadAllText(Write("/v8/t.txt", "t"), Encoding.UTF8);
         }
         finally
         {
            Trace.Listeners.Remove(listener);
         }
         Assert.Matches(@"VSACCESS \d+ ms ReadAllText vs:///v8/t.txt", trace.ToString());
      }
   }
}
