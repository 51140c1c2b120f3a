// Stand-in for the host's object container and data contexts (RentaRel.Framework) and its
// application components (VSoft.Framework.Composition).
using System;
using System.Collections.Generic;

namespace RentaRel.Framework
{
   public enum Scope
   {
      Singleton,
      Hierarchical
   }

   /// <summary>
   /// A small container: named and default registrations of a type to its implementation or to an
   /// instance; scoped registrations keep the one object they make. Resolving what is not
   /// registered throws.
   /// </summary>
   public class Container
   {
      private class Registration
      {
         public Type To;
         public bool Shared;
         public object Instance;
         public Func<object> Factory;
      }

      private readonly Dictionary<(Type, string), Registration> _registrations = new Dictionary<(Type, string), Registration>();

      public void RegisterType(Type a_from, Type a_to, string a_name = null, Scope? a_scope = null)
      {
         lock (_registrations)
            _registrations[(a_from, a_name)] = new Registration { To = a_to, Shared = a_scope != null };
      }

      public void RegisterInstance(Type a_type, object a_instance, string a_name = null)
      {
         lock (_registrations)
            _registrations[(a_type, a_name)] = new Registration { To = a_instance.GetType(), Shared = true, Instance = a_instance };
      }

      /// <summary>Registers a shared object that is made by a_factory when it is first resolved.</summary>
      public void RegisterFactory(Type a_type, Func<object> a_factory, string a_name = null)
      {
         lock (_registrations)
            _registrations[(a_type, a_name)] = new Registration { Shared = true, Factory = a_factory };
      }

      public bool IsRegistered(Type a_type, string a_name = null)
      {
         lock (_registrations)
            return _registrations.ContainsKey((a_type, a_name));
      }

      public object Resolve(Type a_type, string a_name = null)
      {
         Registration registration;
         lock (_registrations)
         {
            if (!_registrations.TryGetValue((a_type, a_name), out registration))
               throw new InvalidOperationException("Type not registered: " + a_type.FullName + (a_name == null ? "" : " '" + a_name + "'"));
            if (registration.Instance != null)
               return registration.Instance;
         }
         var instance = registration.Factory != null ? registration.Factory() : Activator.CreateInstance(registration.To);
         if (registration.Shared)
         {
            lock (_registrations)
               return registration.Instance ?? (registration.Instance = instance);
         }
         return instance;
      }
   }

   public static class ObjectBuilder
   {
      public static Container CurrentContainer { get; } = new Container();

      public static T GetInstance<T>() => (T)CurrentContainer.Resolve(typeof(T));

      public static object GetInstance(Type a_type) => CurrentContainer.Resolve(a_type);

      public static void RegisterType(Type a_from, Type a_to) => CurrentContainer.RegisterType(a_from, a_to);

      public static void RegisterType<TFrom, TTo>() where TTo : TFrom => CurrentContainer.RegisterType(typeof(TFrom), typeof(TTo));

      public static void RegisterType<TFrom, TTo>(Scope a_scope) where TTo : TFrom => CurrentContainer.RegisterType(typeof(TFrom), typeof(TTo), null, a_scope);

      public static void RegisterType<TFrom, TTo>(string a_name, Scope a_scope) where TTo : TFrom => CurrentContainer.RegisterType(typeof(TFrom), typeof(TTo), a_name, a_scope);
   }
}

namespace RentaRel.Framework.Data
{
   public interface IDataContextManager
   {
   }

   public class DataContextContainer
   {
   }

   /// <summary>The data contexts of the version server; a scope continues the open one, if any.</summary>
   public class SimpleDataContextManager : IDataContextManager
   {
      public static IDisposable ContinueScoped() => new Scope();

      /// <summary>A scope of the one data context that this stand-in has: nothing to open or close.</summary>
      private class Scope : IDisposable
      {
         public void Dispose()
         {
         }
      }
   }
}

namespace VSoft.Framework.Composition
{
   public interface IApplicationComponent
   {
      void Initialize();
      void TearDown();
   }

   public enum ApplicationComponentSource
   {
      FromAssembly
   }

   [AttributeUsage(AttributeTargets.Class)]
   public class ApplicationComponentMetadataAttribute : Attribute
   {
      public ApplicationComponentMetadataAttribute(string a_name, string a_runtimeName, ApplicationComponentSource a_source)
      {
         Name = a_name;
         RuntimeName = a_runtimeName;
         Source = a_source;
      }

      public string Name { get; }
      public string RuntimeName { get; }
      public ApplicationComponentSource Source { get; }
   }
}
