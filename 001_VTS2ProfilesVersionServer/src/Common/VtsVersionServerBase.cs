/*
 * Exposes "vs" URIs as a file system backed by a version server. Each file operation first
 * resolves a URI to a VersionInfo, either by a GUID found in the path or by catalog, exact name,
 * type, tag and not-deleted filters. It then reads, writes, deletes, moves or checks out through
 * the server object that GetService returns. Resolved entries are kept briefly in a MemoryCache
 * keyed by the upper-cased URI string, and writes, moves and deletes remove the affected key.
 * RegisterCommon must run at startup: it registers the container types, picks the backend from the
 * connection string's provider, sets Instance and hooks VSAmITheHandler into the composite
 * resolver.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.Caching;
using System.Configuration;
using BaseLib;
using System.Security.Principal;
using BaseLib.IO.VFS;
using RentaRel.Framework;
using RentaRel.Framework.Data;
using RentaRel.VersionServer;
using RentaRel.VersionServer.Integration;
using RentaRel.VersionServer.Exceptions;
using RentaRel.VersionServer.Impl;
using RentaRel.VersionServer.Impl.Config;
using RentaRel.VersionServer.Impl.Integration;
using RentaRel.VersionServer.Query.Filtering;
using RentaRel.VersionServer.Query.Sorting;
using VTS2.Base.Utilities;
using IFileResolutionService = BaseLib.IO.VFS.IFileResolutionService;

namespace VTS2.Profiles.VersionServer.Common
{
    /// <summary>
    /// Derived classes supply the server object through GetVersionServerInternal. The browser and
    /// control properties, and every direct GetVersionServer call, reach that one object.
    /// </summary>
    public abstract class VtsVersionServerBase : IServiceProvider, IFileResolutionService
    {
        #region Stpwtch

        /// <summary>
        /// Times a block placed in a using statement and writes the elapsed milliseconds to Trace
        /// when disposed, but only when the app setting switches it on.
        /// </summary>
        public class Stpwtch : IDisposable
        {
            #region Dispose

            public void Dispose()
            {
                // When timing is off, the constructor never sets _start, so it stays 0 and Dispose
                // writes nothing.
                if (_start == 0) return;
                // The tick difference is multiplied before dividing so integer division keeps
                // precision. For example, 25,000,000 ticks at a Frequency of 10,000,000 gives 2500
                // ms.
                long elapsed = (Stopwatch.GetTimestamp() - _start) * 1000 / Stopwatch.Frequency;
                Trace.WriteLine("VSACCESS " + elapsed + " ms " + _name);
            }

            #endregion

            #region Construction

            public Stpwtch(string a_name)
            {
                if (!Sm_IsActive) return;
                _name = a_name;
                _start = Stopwatch.GetTimestamp();
            }

            #endregion

            private readonly long _start;
            private readonly string _name;
            /// <summary>
            /// Read once, when the type is first used. Any integer above 0 turns timing on; a
            /// missing or non-numeric value falls back to 0, which leaves it off.
            /// </summary>
            public static bool Sm_IsActive = VtsVersionServerBase.ReadInt(ConfigurationManager.AppSettings["VtsVersionServerBase.Stpwtch"], 0) > 0;
        }

        #endregion

        #region Properties

        #region vsBrowser

        /// <summary>
        /// Looked up through GetService on every access, which returns GetVersionServer(). The
        /// browser and the control are therefore the same object.
        /// </summary>
        internal RentaRel.VersionServer.IVersionServerBrowser vsBrowser
        {
            get { return (RentaRel.VersionServer.IVersionServerBrowser)GetService(typeof(RentaRel.VersionServer.IVersionServerBrowser)); }
        }

        #endregion

        #region vsControl

        internal RentaRel.VersionServer.IVersionServerControl vsControl
        {
            get { return (RentaRel.VersionServer.IVersionServerControl)GetService(typeof(RentaRel.VersionServer.IVersionServerControl)); }
        }

        #endregion

        #region vsService

        /// <summary>
        /// IVersionServerService is not one of the three interfaces GetService maps to the server,
        /// so it comes from ObjectBuilder through the namespace check.
        /// </summary>
        internal RentaRel.VersionServer.IVersionServerService vsService
        {
            get
            {
                return (RentaRel.VersionServer.IVersionServerService)GetService(typeof(RentaRel.VersionServer.IVersionServerService));
            }
        }

        #endregion

        #endregion

        /// <summary>
        /// Used both when the cache is first created and when ClearResolveFileCache replaces it.
        /// </summary>
        private const string _cacheName = "ResolveFile";

        /// <summary>
        /// A static field, so one instance is shared process-wide. RegisterCommon sets it through
        /// Instance.
        /// </summary>
        protected static VtsVersionServerBase m_oVersionServer;
        public enum FileTypes
        {
            UNKNOWN,
            vts2p,
            vts2h,
            vts2t,
            schema,
            txt,
            transform,
            batch,
            batchtask
        }
        public static readonly string Scheme = "vs";

        /// <summary>
        /// Extensions listed here report the type they map to; every other type maps to itself.
        /// </summary>
        private static readonly Dictionary<FileTypes, FileTypes> m_dicFileType2OfficialFileType = new Dictionary<FileTypes, FileTypes>
        {
            {FileTypes.vts2p, FileTypes.transform},
            {FileTypes.vts2h, FileTypes.batch},
        };
        private MemoryCache _cache;
        private IVersioningDesignerService m_designerService;
        private static int? _VSBCacheDuration;
        /// <summary>
        /// Zwraca UI pliku, jeżeli rozszerzenie wskazuje na oficjalny typ pliku, to zwraca UI tego typu, żeby były schematy
        /// </summary>
        public static FileTypes GetOfficialFileType(string a_t)
        {
            FileTypes ft;
            // A blank argument or an unparsable name gives UNKNOWN. For example, ".VTS2P" is
            // trimmed and lowered to "vts2p", parses to vts2p, and the dictionary returns
            // transform. Enum.TryParse also accepts numeric text, so "3" gives vts2t.
            if (string.IsNullOrWhiteSpace(a_t) || !Enum.TryParse(a_t.TrimStart('.').ToLower(), out ft))
            {
                return FileTypes.UNKNOWN;
            }
            FileTypes oficialFileType;
            if (!m_dicFileType2OfficialFileType.TryGetValue(ft, out oficialFileType)) return ft;
            return oficialFileType;
        }
        #region Instance

        public static VtsVersionServerBase Instance
        {
            get { return m_oVersionServer; }
            set { m_oVersionServer = value; }
        }

        #endregion

        protected abstract VersionServerBase GetVersionServerInternal();

        internal VersionServerBase GetVersionServer()
        {
            return GetVersionServerInternal();
        }

        #region ClearResolveFileCache

        public void ClearResolveFileCache()
        {
            // Disposing drops every cached entry at once; a fresh cache with the same name takes
            // its place.
            _cache.Dispose();
            _cache = new MemoryCache(_cacheName);
        }

        #endregion

        public void CacheVersionInfo(VersionInfo vi)
        {
            // The key is built from the version's own URI, upper-cased the same way ResolveFile
            // builds its keys.
            var key = VSUriExtensions.GetVersionServerUri(vi).ToString().ToUpperInvariant();
            // MemoryCache.Add does not replace an existing key, so the old entry is removed first
            // to let the new VersionInfo in.
            _cache.Remove(key);
            TryAdd2Cache(key, vi);
        }

        #region ResolveFile

        public virtual VersionInfo ResolveFile(Uri a_path)
        {
            if (a_path == null) throw new ArgumentNullException("a_path");
            // Upper-casing makes cache keys and GUID matching case-insensitive.
            var path = a_path.ToString().ToUpperInvariant();
            // A trailing slash names a directory, so no file is resolved.
            if (path.Last() == '/') return null;
            var cachedValue = _cache.Get(path) as VersionInfo;
            if (cachedValue != null) return cachedValue;
            // A GUID anywhere in the path wins over the name filters. A GUID hit is returned
            // without being cached here.
            var guid = GetGuidFromPath(path);
            if (guid != Guid.Empty)
            {
                return ResolveFile(guid);
            }

            // The type filter is added only when the URI yields a type, so a path without one may
            // match files of any type that share the name.
            var pathFilters = PreparePathFilters(a_path);
            var fileType = VSUriExtensions.GetFileType(a_path);
            if (!string.IsNullOrEmpty(fileType))
            {
                pathFilters.Add(new TypeFilter(fileType));
            }

            VersionInfo[] candidates;
            using (new Stpwtch("ResolveFile " + a_path.String()))
            {
                candidates = vsBrowser.GetVersions(
                new AndFilter(pathFilters.ToArray()),
                LoadOptions.Static).ToArray();
                // The exception is thrown inside the using block, so the timing line is still
                // written on disposal.
                if (candidates.Length > 1)
                {
                    throw new InvalidOperationException("znaleziono kilka plików w czasie szukania po ścieżce: " + a_path);
                }
            }
            var candidate = candidates.FirstOrDefault();
            // Only hits are cached. A miss is looked up again next time, so a file created later
            // is found.
            if (candidate != null)
            {
                TryAdd2Cache(path, candidate);
            }

            return candidate;
        }

        private static Regex GuidFilter
        {
            get
            {
                const RegexOptions options =
                    RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant;
                // Matches the 8-4-4-4-12 hex form, with optional braces, anywhere in the string.
                return new Regex(@"\{?[0-9a-fA-F]{8}\-[0-9a-fA-F]{4}\-[0-9a-fA-F]{4}\-[0-9a-fA-F]{4}\-[0-9a-fA-F]{12}\}?", options);
            }
        }

        /// <summary>
        /// Zwraca GUID jeżeli ścieżka zawiera tylko jedno GUIDowe określenie, w.p.p. zwraca Guid.Empty
        /// </summary>
        private Guid GetGuidFromPath(string a_path)
        {
            var matches = GuidFilter.Matches(a_path);
            // Two or more GUIDs in one path are treated as ambiguous and throw the same message as
            // an ambiguous name lookup.
            if (matches.Count > 1)
            {
                throw new InvalidOperationException("znaleziono kilka plików w czasie szukania po ścieżce: " + a_path);
            }
            if (matches.Count == 1)
            {
                // The Guid constructor accepts both the braced and the plain matched text.
                return new Guid(matches[0].Value);
            }
            return Guid.Empty;
        }

        private void TryAdd2Cache(string a_path, VersionInfo a_vi)
        {
            // The duration in seconds is read from VSBCacheDuration on first use and then reused,
            // defaulting to 2. A value of 0 or below turns caching off.
            var duration = _VSBCacheDuration ?? (_VSBCacheDuration= ReadInt(ConfigurationManager.AppSettings["VSBCacheDuration"], 2) ) ?? 2;
            if (duration > 0)
                _cache.Add(a_path.ToUpperInvariant(), a_vi, DateTimeOffset.Now.AddSeconds(duration));
        }

        #endregion

        protected VtsVersionServerBase()
        {
            // Reading vsBrowser here calls GetVersionServerInternal from the base constructor,
            // before a derived class's constructor body has run.
            var isCachingVSB = vsBrowser.GetType().Name.ToUpper().Contains("CACH");
            _cache = new MemoryCache(_cacheName);
        }
        private static int ReadInt(string a_str, int a_default)
        {
            int ret;
            // Null, blank or non-numeric text gives the default; "5" gives 5 and "abc" gives
            // a_default.
            if (string.IsNullOrWhiteSpace(a_str) || !int.TryParse(a_str, out ret))
            {
                return a_default;
            }
            return ret;
        }
        #region ResolveFile

        public virtual VersionInfo ResolveFile(Guid a_versionGuid)
        {
            using (new Stpwtch("ResolveFile(guid) " + a_versionGuid))
                return vsBrowser.GetVersions(
                new VersionIdFilter(a_versionGuid),
                LoadOptions.Static).FirstOrDefault();
        }

        #endregion

        #region PreparePathFilter

        private static List<Filter> PreparePathFilters(Uri a_path)
        {
            // The name filter is exact, and deleted versions are excluded from path lookups.
            var filters = new List<Filter>
            {
                new ParentFilter(a_path.GetCatalog()),
                new NameFilter(a_path.GetFileName()) {Exact = true},
                DeletedFilter.No
            };
            var tag = VersionTag.Create(a_path);
            // The tag filter is added only when VersionTag.Create finds a tag in the URI.
            if (tag != null)
            {
                filters.Add(tag.GetFilter());
            }

            return filters;
        }

        #endregion
        #region Static methods

        #region GetNameForExtension

        [DebuggerStepThrough]
        public static string GetNameForExtension(string a_extension)
        {
            // Returns the argument unchanged.
            return a_extension;
        }

        #endregion

        #region GetExtensionForType

        [DebuggerStepThrough]
        public static string GetExtensionForType(FileTypes a_fileType)
        {
            // Returns the enum name, e.g. vts2t gives "vts2t" and UNKNOWN gives "UNKNOWN".
            return a_fileType.ToString();
        }

        #endregion

        #region GetNameForType

        [DebuggerStepThrough]
        public static string GetNameForType(FileTypes a_fileType)
        {
            // UNKNOWN has no name and gives null; every other type gives its enum name.
            if (a_fileType == FileTypes.UNKNOWN) return null;
            return a_fileType.ToString();
        }

        #endregion
        #region GetTypeForExtension

        [DebuggerStepThrough]
        public static FileTypes GetTypeForExtension(string a_ext)
        {
            FileTypes ft;
            // There is no blank check here, unlike GetOfficialFileType, so a null argument throws
            // on TrimStart. No official-type mapping is applied either: ".vts2p" stays vts2p.
            if (!Enum.TryParse(a_ext.TrimStart('.').ToLower(), out ft))
                return FileTypes.UNKNOWN;
            return ft;
        }

        #endregion


        #region GetExtensionForName

        [DebuggerStepThrough]
        public static string GetExtensionForName(string a_name)
        {
            FileTypes ft;
            // ".TXT" gives "txt"; text that is not a type name gives null.
            if (!Enum.TryParse(a_name.TrimStart('.').ToLower(), out ft))
                return null;
            return ft.ToString();
        }

        #endregion
        #region VSAmITheHandler
        [DebuggerStepThrough]
        public IFileResolutionService VSAmITheHandler(Uri arg)
        {
            if (arg.IsAbsoluteUri && (arg.Scheme == Scheme))
                return this;
            return null;
        }
        #endregion

        #endregion

        #region IServiceProvider Members

        public object GetService(Type serviceType)
        {
            // The control and browser interfaces are both served by the same version server
            // object; other types from the RentaRel.VersionServer namespaces come from the
            // container, and anything else gives null.
            if (serviceType == typeof(IVersionServerControl)
                || serviceType == typeof(IVersionServerControlExt)
                || serviceType == typeof(IVersionServerBrowser)
                )
            {
                return GetVersionServer();
            }
            if (serviceType.Namespace.StartsWith("RentaRel.VersionServer"))
            {
                return ObjectBuilder.GetInstance(serviceType);
            }
            return null;
        }

        #endregion

        #region IFileResolutionService Members

        public IFileSystemWatcher GetWatcher(Uri a_strDirectoryName, string a_filter)
        {
            // A new watcher is created on every call.
            return new VersionServerWatcher(a_strDirectoryName, a_filter);
        }

        public virtual Stream GetInputStream(Uri a_path)
        {
            var versionInfo = ResolveFile(a_path);
            if (versionInfo == null)
            {
                // Unlike ReadAllText, a missing file throws instead of returning null.
                throw new FileNotFoundException("Nie znaleziono pliku", a_path.ToString());
            }
            return new InputStream(versionInfo);
        }

        public virtual Stream GetOutputStream(Uri a_path, FileMode a_mode)
        {
            var versionInfo = ResolveFile(a_path);
            if (versionInfo == null)
            {
                // A missing file is created with a fresh id, and its type, catalog and name are
                // taken from the URI. The new version is not cached here.
                versionInfo = new VersionInfo(Guid.NewGuid(), a_path.GetFileType(), a_path.GetCatalog(), a_path.GetFileName());
                vsControl.Create(versionInfo);
            }
            return new OutputStream(versionInfo);
        }

        public virtual DateTime GetLastWriteTime(Uri a_path)
        {

            var versionInfo = ResolveFile(a_path);
            if (versionInfo == null)
            {
                throw new FileNotFoundException("Nie znaleziono pliku", a_path.ToString());
            }

            // The date can come from a cached VersionInfo up to the cache duration old.
            return versionInfo.ModificationDate;

        }

        public virtual bool FileExists(Uri a_path)
        {
            var versionInfo = ResolveFile(a_path);
            // ResolveFile can still return a deleted version, through a GUID in the path or a
            // cached entry, so the deletion state is checked here as well.
            return versionInfo != null && !IsVersionDeleted(versionInfo);
        }

        private bool IsVersionDeleted(VersionInfo vi)
        {
            return GetVersionServer().IsVersionDeleted(vi.Id);
        }

        public virtual void Delete(Uri a_path)
        {
            var vs = GetVersionServer();
            var versionInfo = ResolveFile(a_path);
            if (versionInfo == null)
            {
                throw new FileNotFoundException("Nie znaleziono pliku", a_path.ToString());
            }
            // An already deleted version is not deleted again, but its cache entry is still
            // cleared.
            if (!vs.IsVersionDeleted(versionInfo.Id))
            {
                GetVersionServer().Delete(versionInfo);
            }
            // The key removed is the version's own URI. An entry stored under a different spelling
            // of the path, such as a GUID path, stays until it expires.
            ClearCache(versionInfo.GetVersionServerUri());
        }

        public void ClearCache(Uri a_path)
        {
            // Upper-cased to match the keys that ResolveFile and TryAdd2Cache store.
            _cache.Remove(a_path.ToString().ToUpperInvariant());
        }

        public virtual long GetLength(Uri a_path)
        {
            var versionInfo = ResolveFile(a_path);
            if (versionInfo == null)
            {
                throw new FileNotFoundException("Nie znaleziono pliku", a_path.ToString());
            }
            var content = (string)GetVersionServer().GetValidContent(versionInfo.Id);
            // The length is counted in characters of the valid content, not bytes. Null or empty
            // content gives 0.
            return string.IsNullOrEmpty(content) ? 0 : content.Length;
        }

        public void Move(Uri a_oldPath, Uri a_newPath)
        {
            // The source must exist, must not be deleted, must be checked out and must keep its
            // type. Each failed check throws ApplicationException.
            var versionInfo = ResolveFile(a_oldPath);
            if (versionInfo == null)
            {
                throw new ApplicationException("Nie mogę przesunąć pliku. Plik źrodłowy nie istnieje: " + a_oldPath);
            }
            if (vsControl.IsVersionDeleted(versionInfo.Id))
            {
                throw new ApplicationException("Nie mogę przesunąć pliku. Plik źrodłowy nie jest skasowany: " + a_oldPath);
            }
            if (!vsControl.IsCheckedOut(versionInfo.Id))
            {
                throw new ApplicationException("Nie mogę przesunąć pliku. Nie odczekowany plik: " + a_oldPath);
            }
            if (versionInfo.Type != a_newPath.GetFileType())
            {
                throw new ApplicationException("Nie mogę przesunąć pliku. Nie można zmienic typu pliku: "
                    + a_oldPath.GetFileType() + " <--> " + a_newPath.GetFileType());
            }
            // The key is taken before Path and Name change, so the entry for the old location is
            // the one removed.
            var key = versionInfo.GetVersionServerUri().ToString().ToUpperInvariant();
            versionInfo.Path = a_newPath.GetCatalog();
            versionInfo.Name = a_newPath.GetFileName();
            vsControl.Save(versionInfo);
            _cache.Remove(key);
        }

        public virtual bool DirectoryExists(Uri a_uri)
        {
            return GetVersionServer().CatalogExists(a_uri.GetVersionServerPath());
        }

        public virtual void CreateDirectory(Uri a_uri)
        {
            // Creates the catalog only when it is missing, so calling this twice is harmless.
            if (!GetVersionServer().CatalogExists(a_uri.GetVersionServerPath()))
            {
                GetVersionServer().Create(new CatalogInfo(a_uri.GetVersionServerPath()));
            }
        }

        public virtual IEnumerable<Uri> GetDirectories(Uri a_uri)
        {
            // The path is unescaped (%20 becomes a space) and its trailing slash removed to form
            // the parent filter. ToList runs the query now, not when the caller enumerates.
            return GetVersionServer()
                .GetCatalogs(new ParentFilter(Uri.UnescapeDataString(a_uri.AbsolutePath).TrimEnd('/')))
                .Select(catalog => catalog.GetVersionServerUri()).ToList();
        }

        public virtual IEnumerable<Uri> GetFiles(Uri a_uri)
        {
            // Passes null as the type list, so the listing is not limited by type.
            return GetFiles(a_uri, null);
        }
        public virtual IEnumerable<Uri> GetFiles(Uri a_uri, params string[] a_typesNoDot)
        {
            var parentFilter = new ParentFilter(Uri.UnescapeDataString(a_uri.AbsolutePath.TrimEnd('/')));
            Filter filter;
            if (a_typesNoDot.IsEmpty())
                filter = parentFilter;
            else
            {
                // With types ("vts2p", "txt") the filter becomes parent AND (type vts2p OR type
                // txt).
                var typeFilter = a_typesNoDot.Select(t => new TypeFilter(t)).ToArray();
                var af = new AndFilter(parentFilter);
                filter = af.And(new OrFilter(typeFilter));
            }
            var ret = GetVersionServer()
                .GetVersions(filter)
                .Where(version => !version.Deleted)
                .Select(version => version.GetVersionServerUri())
                .ToList();

            return ret;
        }

        public IDictionary<string, string> GetFileVersions(Uri a_uri)
        {
            throw new NotImplementedException();
        }

        public IVersioningDesignerService GetDesignerServices(Uri a_baseUri)
        {
            // Ignores the base URI and returns whatever RegisterDesignerServices stored, or null
            // before that call.
            return m_designerService;
        }

        public virtual bool IsReadonly(Uri a_uri)
        {
            var versionInfo = ResolveFile(a_uri);
            // A file counts as writable only when it resolves and is checked out; a missing file
            // counts as read-only.
            return versionInfo == null || !GetVersionServer().IsCheckedOut(versionInfo.Id);
        }

        public virtual void SetReadonly(Uri a_uri, bool a_readonly)
        {
            var vs = GetVersionServer();
            var versionInfo = ResolveFile(a_uri);
            // A missing file is silently ignored.
            if (versionInfo == null) return;
            if (a_readonly)
            {
                // Switching back to read-only would need a check-in, which this method does not
                // do, so it throws while the file is checked out.
                if (vs.IsCheckedOut(versionInfo.Id))
                {
                    throw new NotImplementedException("Wykonaj z checkin z panela serwera wersji");
                }

            }
            else
            {
                // Making a file writable checks it out, unless it is checked out already.
                if (!vs.IsCheckedOut(versionInfo.Id))
                {
                    vs.CheckOut(versionInfo.Id);
                }
            }
        }

        public virtual string ReadAllText(Uri a_uri, Encoding a_encoding)
        {
            var versionInfo = ResolveFile(a_uri);
            if (versionInfo == null)
            {
                // A missing file gives null rather than an exception.
                return null;
            }
            using (new Stpwtch("ReadAllText " + a_uri.String()))
            {
                return (string)GetVersionServer().GetValidContent(versionInfo.Id);
            }
        }

        public virtual void WriteAllText(Uri a_uri, Encoding a_encoding, string a_text)
        {
            WriteAllText(a_uri, a_encoding, a_text, null);
        }

        public void WriteAllText(Uri a_uri, Encoding a_encoding, string a_text, IEnumerable<object> a_references)
        {
            var versionInfo = ResolveFile(a_uri);
            // A missing or deleted version is replaced by a new one with a fresh id at the same
            // catalog and name.
            if (versionInfo == null || vsControl.IsVersionDeleted(versionInfo.Id))
            {
                versionInfo = new VersionInfo(Guid.NewGuid(), a_uri.GetFileType(), a_uri.GetCatalog(), a_uri.GetFileName());
                vsControl.Create(versionInfo);
            }
            // Saving requires a checked-out version; otherwise nothing is written and an exception
            // is thrown.
            if (!vsControl.IsCheckedOut(versionInfo.Id))
            {
                throw new ApplicationException("Nie można zapisać danych do pliku ponieważ nie jest on w trybie edycji: " + a_uri);
            }
            List<Guid> references = null;
            if (a_references != null)
            {
                // The HashSet removes duplicate ids. For example, a Guid and a Uri that resolves
                // to that same version count once.
                var guidRefs = new HashSet<Guid>();
                foreach (var reference in a_references)
                {
                    if (reference is Guid)
                    {
                        guidRefs.Add((Guid)reference);
                    }
                    else if (reference is Uri)
                    {
                        // A Uri that does not resolve is skipped without an error.
                        var vi = ResolveFile((Uri)reference);
                        if (vi != null)
                        {
                            guidRefs.Add((Guid)vi.Id);
                        }
                    }
                    else
                    {
                        // Only Guid and Uri references are accepted; any other type throws before
                        // anything is saved.
                        throw new NotImplementedException("Nieobsługiwany typ referencji: " + reference.GetType() + " wartość: " + reference);
                    }
                }
                references = guidRefs.ToList();
            }
            // When a_references is null, null is passed to Save instead of an empty list.
            vsControl.Save(versionInfo.Id, a_text, references, null, true);
            // Cleared after saving so the next ResolveFile reads the updated VersionInfo.
            _cache.Remove(versionInfo.GetVersionServerUri().ToString().ToUpperInvariant());
        }

        /// <summary>
        /// Pobiera treść pliku VS (tylko obowiązującą)
        /// </summary>
        public virtual string GetValidContent(Guid a_id)
        {
            return (string)GetVersionServer().GetValidContent(a_id);
        }

        public virtual byte[] GetValidContentBytes(Guid a_id)
        {
            // Casts the valid content to bytes, so the stored content must be binary for this to
            // succeed.
            return (byte[])GetVersionServer().GetValidContent(a_id);
        }

        public virtual VersionInfo GetVersionInfo(Guid a_versionGuid)
        {
            var vi = GetVersionServer().GetVersion(a_versionGuid, LoadOptions.ObjectInfo);
            // Every fetch by id refreshes the cache entry for that version's path; an unknown id
            // gives null.
            if (vi != null)
                CacheVersionInfo(vi);
            return vi;
        }

        /// <param name="a_isHistorical">jeżeli jest false to obowiązujaca</param>
        public string GetVersionContent(Guid a_id, bool a_isHistorical)
        {
            // Both branches run inside the scope the using statement opens and then disposes.
            using (SimpleDataContextManager.ContinueScoped())
            {
                if (a_isHistorical)
                {
                    // Historical content is read for exactly this id, without checking that it
                    // exists first.
                    return (string)vsService.GetContent(a_id);
                }
                else
                {
                    // The version is fetched first so that an unknown id throws
                    // VersionNotExistsException instead of yielding missing content.
                    var vi = vsService.GetVersion(a_id, LoadOptions.Static | LoadOptions.ObjectInfo);
                    if (vi == null)
                    {
                        throw new VersionNotExistsException(a_id);
                    }
                    return (string)vsService.GetValidContent(a_id);
                }
            }
        }
        #endregion

        public void RegisterDesignerServices(IVersioningDesignerService a_versioningDesignerService)
        {
            m_designerService = a_versioningDesignerService;
        }

        /// <summary>
        /// Usługa VTS nie wykorzystująca stasowych funkcji tej klasy. Można się do niej dostać poprzez ObjectBuilder.GetInstance<IVersionServerNamingSvc>() np. w apkach
        /// </summary>
        public class VersionServerNamingSvc : IVersionServerNamingSvc
        {
            public string GetPath(Guid a_version)
            {
                // Resolves the browser from the container on each call, not through Instance.
                return ObjectBuilder.GetInstance<IVersionServerBrowser>().GetVersionFullPath(a_version);
            }
            public IEnumerable<VsInfo> GetAvailableVersions(params string[] a_vsType)
            {
               var vsb= ObjectBuilder.GetInstance<IVersionServerBrowser>();
                // The filter is (type in a_vsType) AND accessible AND valid, and results are
                // sorted by path ascending.
                var f = new OrFilter(a_vsType.Select(s=> new TypeFilter(s))) & IsAccessibleFilter.Yes & IsValidFilter.Yes;
                // The projection to id and full path is deferred and runs when the caller
                // enumerates.
                return vsb.GetVersions(f, PathOrder.Ascending).Select(vi => new VsInfo((Guid)vi.Id, vi.FullPath));
            }
        }

        private static readonly object _vsnsRegisteredLock = new object();
        private static bool _vsnsRegistered = false;
        public static void RegisterIVersionServerNamingSvc()
        {
            // The lock and flag make the registration happen only once per process, even with
            // concurrent callers.
            lock(_vsnsRegisteredLock)
            {
                if(_vsnsRegistered) return;
                _vsnsRegistered = true;
                ObjectBuilder.RegisterType<IVersionServerNamingSvc, VersionServerNamingSvc>(Scope.Singleton);
            }
        }
        /// <summary>
        /// Odpalana w czasie odpalania apki
        /// </summary>
        /// <returns>komunikat o błędzie</returns>
        public static string RegisterCommon()
        {
            var connectStr = "CONNECT_STRING_VERSION_SERVER";
            // Configuration errors are returned as a message instead of thrown; null means
            // registration succeeded.
            if (ConfigurationManager.ConnectionStrings[connectStr] == null)
            {
                return "ConnectionString not found: '" + connectStr
                       + "', available providers: System.Data.SqlClient, TFS, FileSystem, ''.";
            }

            try
            {
                // The decorated registration is in its own method, so a failure to load the
                // decorator type surfaces as a TypeLoadException at this call, where it can be
                // caught.
                RegisterDecoratedVersionServerContextManager();
            }
            catch (TypeLoadException)
            {
                // nonloadable AppSettingsOverrideDecorator
                ObjectBuilder.RegisterType<IVersionServerContextManager, WindowsIdentityVersionServerContextManager>();
            }
            // Each registration is made both under the name "Default" and without a name, so
            // lookups of either kind succeed.
            ObjectBuilder.RegisterType<IVersionServerRightsService, ReadOnlyRightsService>("Default", Scope.Singleton);
            ObjectBuilder.RegisterType<IVersionServerRightsService, ReadOnlyRightsService>(Scope.Singleton);

            ObjectBuilder.RegisterType<DataContextContainer,DataContextContainer>("Default", Scope.Hierarchical);
            ObjectBuilder.RegisterType<DataContextContainer,DataContextContainer>(Scope.Hierarchical);
            ObjectBuilder.RegisterType<IDataContextManager, SimpleDataContextManager>("versionServer", Scope.Hierarchical);
            ObjectBuilder.RegisterType<IDataContextManager, SimpleDataContextManager>(connectStr, Scope.Hierarchical);
            ObjectBuilder.RegisterType<IDataContextManager, SimpleDataContextManager>(Scope.Hierarchical);
            // The backend is registered under the name VS. The next two calls refer to the names
            // VS and Cached, so these calls must stay in this order.
            RegisterVersionServer(connectStr, "VS");
            ObjectBuilder.CurrentContainer.RegisterCachedVersionServer("VS", "Cached");
            ObjectBuilder.CurrentContainer.RegisterSimpleContextVersionServer("Cached");
            RegisterIVersionServerNamingSvc();

            // Instance is replaced and its handler added to the resolver. A second call to
            // RegisterCommon adds a second handler.
            Instance = new VtsVersionServer();
            App.I.CompositeFileResolver.Handlers.Handlers += Instance.VSAmITheHandler;
            return null;
        }
        private static void RegisterDecoratedVersionServerContextManager()
        {
            ObjectBuilder.RegisterType<IVersionServerContextManager,
                AppSettingsOverrideDecorator<WindowsIdentityVersionServerContextManager>>();
        }
        private static void RegisterVersionServer(string a_connectionStringName, string a_name)
        {
            var setting = ConfigurationManager.ConnectionStrings[a_connectionStringName];
            if (setting == null)
            {
                // No connection string means a service client registered under the same names.
                ObjectBuilder.CurrentContainer.RegisterVersionServerServiceClient(a_connectionStringName, a_name);
                return;
            }
            if (setting.ProviderName == "FileSystem")
            {
                ObjectBuilder.CurrentContainer.RegisterFileSystemVersionServer(a_connectionStringName, a_name);
                return;
            }
            if (setting.ProviderName == "TFS")
            {
                ObjectBuilder.CurrentContainer.RegisterTfsVersionServer(a_connectionStringName, a_name);
                return;
            }
            if (setting.ProviderName == "System.Data.SqlClient")
            {
                // Only the SQL provider is registered with a second-level cache and a broker.
                ObjectBuilder.CurrentContainer.RegisterDatabaseVersionServer(a_connectionStringName, a_name)
                    .Use2ndLevelCache()
                    .UseBroker();
                return;
            }
            // Any other provider name, including an empty one, stops registration with an
            // exception.
            throw new InvalidOperationException("Niepoprawny rodzaj serwera wersji: " + setting.ProviderName);
        }
    }
}
