// Stand-in for the host's schema annotations (VTS2.Base.Data, VTS2.Base.Ui): notes attached to
// schema objects, and those that notify their changes or list the values they allow.
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using VTS2.Base.Data.Map.Operations;

namespace VTS2.Base.Data
{
   /// <summary>A note attached to a record or field; an object holds one of each type.</summary>
   public class AnnotationBase
   {
      /// <summary>The mapping operation that the annotation belongs to, if any.</summary>
      [XmlIgnore]
      public SimpleSchemaOperation _operation;

      /// <summary>Whether a mapping carries the annotation on into its output schema.</summary>
      public virtual bool Propagate => true;

      internal AnnotationBase Clone() => (AnnotationBase)MemberwiseClone();
   }

   public class ModificationArgs : EventArgs
   {
      public ModificationArgs(ModificationType a_type)
      {
         Type = a_type;
      }

      public ModificationType Type { get; }
   }

   /// <summary>An annotation that raises Modified when one of its properties changes.</summary>
   public class ModificationNotifyAnnotation : AnnotationBase
   {
      public event EventHandler<ModificationArgs> Modified;

      protected void ModifyProperty<T>(ref T a_field, T a_value, ModificationType a_type)
      {
         if (EqualityComparer<T>.Default.Equals(a_field, a_value))
            return;
         a_field = a_value;
         Modified?.Invoke(this, new ModificationArgs(a_type));
      }
   }

   public class ADescription : AnnotationBase
   {
      public ADescription(string a_value)
      {
         Value = a_value;
      }

      public string Value { get; }
   }

   /// <summary>Marks a technical member, or (IsError) an error member, which NonTechnical, NonErrorBso and CountNonError leave out.</summary>
   public class ATechnical : AnnotationBase
   {
      public bool IsError { get; set; }

      /// <summary>The mark of a technical member that the user's settings add (shared: set it with clone).</summary>
      public static ATechnical UserTechnicalAnnotation { get; } = new ATechnical();
   }
}

namespace VTS2.Base.Ui
{
   using VTS2.Base.Data;

   /// <summary>An annotation whose value is chosen from a list.</summary>
   public interface IListableAnnotation
   {
      object[] GetAllowedValues(BaseSchemaObject a_schemaObject, IServiceProvider a_services);
      object SelectedValue { get; set; }
   }
}
