// Stand-in for the VSoft names that the model-designer profile still uses: the version id of the
// property grid's version editor, the model version record of old package files, and attributes.
using System;

namespace VSoft.VersionServer
{
   /// <summary>A version chosen in the property grid.</summary>
   public class VersionId
   {
      public VersionId(Guid a_id)
      {
         Id = a_id;
      }

      public Guid Id { get; }
   }
}

namespace VSoft.archITekt.Core.Api.Algorithms
{
   /// <summary>A model version, as old package files keep it.</summary>
   public class VersionInfo
   {
      public Guid VersionId { get; set; }
      public DateTime LastCheckedIn { get; set; }
      public string Name { get; set; }
   }
}

namespace VSoft.archITekt.Core.VersionServer.ComponentModel
{
   /// <summary>Limits the versions that the version editor offers to those of the given types.</summary>
   [AttributeUsage(AttributeTargets.Property)]
   public class VersionFilterAttribute : Attribute
   {
      public VersionFilterAttribute(Type a_provider, params string[] a_types)
      {
         Provider = a_provider;
         Types = a_types;
      }

      public Type Provider { get; }
      public string[] Types { get; }
   }

   public class TypeFilterProvider
   {
   }
}

namespace VSoft.archITekt.Core.Annotations
{
   public enum AnnotationUsage
   {
      VirtualMemberComment
   }

   [AttributeUsage(AttributeTargets.Class)]
   public class AnnotationUsageAttribute : Attribute
   {
      public AnnotationUsageAttribute(AnnotationUsage a_usage)
      {
         Usage = a_usage;
      }

      public AnnotationUsage Usage { get; }
      public bool IsIoOperation { get; set; }
      public bool ComputesValue { get; set; }
   }
}

namespace VSoft.framework.Guids
{
   internal static class NamespacePlaceholder
   {
   }
}
