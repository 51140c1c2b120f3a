/*
 * At startup, makes sure the ObjectBuilder container can supply IVersionServerService and
 * IMdFacade. Each service is probed by trying to resolve it. A missing one is supplied from an
 * engine assembly loaded at runtime. The version server is registered by invoking a public static
 * method found by name. The facade type is registered, then resolved so it can register its own
 * dependencies. The assembly is looked up by name, then in the application base directory, then in
 * the extra probing directories from the app settings.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using RentaRel.archITekt.Core.Api.Algorithms;
using RentaRel.Framework;
using VSoft.Framework.Composition;
using RentaRel.VersionServer;
using VTS2.Base.Data;
using VTS2.Base.Data.Map;
using VTS2.Profiles.ModelDesigner.Data.Map;

namespace VTS2.Profiles.ModelDesigner
{
	public class Module
	{
		public static void Init()
		{
			#region Logging init
			Trace.WriteLine("VTS2.Profiles.ModelDesigner - Module.Init");
			#endregion
			RegisterMdDependencies();
		}

		public static void RegisterMdDependencies()
		{
			Trace.WriteLine("VTS2.Profiles.ModelDesigner - RegisterMdDependencies");
			bool hasVersionServerService = InterfaceIsRegistered<IVersionServerService>();
			if (!hasVersionServerService)
			{
				Trace.WriteLine("VTS2.Profiles.ModelDesigner - Registering VersionServerService");
				var algorithmEngineAssembly = LoadAssembly("VSoft.Algorithms.Engine.dll");

				var versionServerRegType = GetType("VersionServerRegistrations", algorithmEngineAssembly);

				var versionServerRegistrationsMethod = GetStaticMethod("RegisterWinVersionServer", versionServerRegType);
				// The method is static and takes no arguments, so both the target and the argument
				// list are null.
				versionServerRegistrationsMethod.Invoke(null, null);
			}

			bool hasMdFacade = InterfaceIsRegistered<IMdFacade>();
			if (!hasMdFacade)
			{
				Trace.WriteLine("VTS2.Profiles.ModelDesigner - Registering MdFacade");
				var algorithmEngineAssembly = LoadAssembly("VSoft.Algorithms.Engine.dll");
				var mdFacadeType = GetType("MdFacade", algorithmEngineAssembly);
				// Registration must come first, because resolving IMdFacade in the next statement
				// depends on it.
				ObjectBuilder.RegisterType(typeof(IMdFacade), mdFacadeType);
				ObjectBuilder
					.GetInstance<IMdFacade>()
					.RegisterDependencies();
			}
		}

		private static Assembly LoadAssembly(string fileName)
		{
			try
			{
				// Tries a load by assembly name with the extension stripped; any failure is
				// swallowed so the file search below runs.
				return Assembly.Load(Path.GetFileNameWithoutExtension(fileName));
			}
			catch { }
			// A semicolon list of directories relative to the base directory, for example
			// "plugins;lib" probes base\plugins and base\lib. An absent setting yields one empty
			// entry, which probes the base directory again.
			string[] probingPaths = (ConfigurationManager.AppSettings["EXTRA_PROBING_DIRS"] ?? string.Empty).Split(';');
			string defaultPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
			if (File.Exists(defaultPath))
			{
				return Assembly.LoadFrom(defaultPath);
			}
			List<string> paths = new List<string> { defaultPath };
			foreach (string probingPath in probingPaths)
			{
				string probedPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, probingPath, fileName);
				if (File.Exists(probedPath))
				{
					return Assembly.LoadFrom(probedPath);
				}
				paths.Add(probedPath);
			}
			// The message lists every path tried, with the base directory path first.
			throw new InvalidOperationException("Cannot find MD plugin assembly, searched paths: " + string.Join(", ", paths));
		}

		private static MethodInfo GetStaticMethod(string methodName, Type type)
		{
			// Only public static methods match; instance or non-public methods with this name are
			// not found.
			MethodInfo method = type.GetMethod(methodName, BindingFlags.Static | BindingFlags.Public);
			if (method != null)
			{
				return method;
			}
			throw new InvalidOperationException($"Method '{methodName}' not found in type '{type.FullName}'.");
		}

		private static Type GetType(string typeName, Assembly assembly)
		{
			// Matches on the simple type name regardless of namespace and takes the first hit.
			Type type = assembly.GetTypes().FirstOrDefault(a_type => a_type.Name == typeName);
			if (type != null)
			{
				return type;
			}
			throw new InvalidOperationException($"Type '{typeName}' not found in assembly '{assembly.FullName}'.");
		}

		private static bool InterfaceIsRegistered<T>()
		{
			try
			{
				// Any exception while resolving counts as not registered, and the resolved
				// instance is discarded.
				ObjectBuilder.GetInstance<T>();
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}
	}
}
