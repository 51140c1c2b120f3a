// Stand-in for the host's field types (VTS2.Base.Data.Types): each names the .NET type of its
// values and converts values to it.
using System;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace VTS2.Base.Data.Types
{
   /// <summary>A field type: the .NET type of its values, and the conversion of other values to it.</summary>
   public abstract class Vts2Type
   {
      private readonly string m_name;

      protected Vts2Type(string a_name, Type a_dotNetType)
      {
         m_name = a_name;
         DotNetType = a_dotNetType;
      }

      public Type DotNetType { get; }

      /// <summary>Why a value of a_source's type cannot go into a field of this type; string.Empty when it can.</summary>
      public string IsAssignableFrom(Vts2Type a_source) => a_source?.DotNetType == DotNetType ? string.Empty : $"{a_source} is not {this}";

      /// <summary>
      /// a_value as a value of this type: text is parsed in the invariant culture (blank text is
      /// no value), other values are converted.
      /// </summary>
      public virtual object GetVtsTypedObject(object a_value)
      {
         if (a_value == null || DotNetType.IsInstanceOfType(a_value))
            return a_value;
         if (a_value is string text)
            return string.IsNullOrWhiteSpace(text) ? null : Parse(text.Trim());
         return Convert.ChangeType(a_value, DotNetType, CultureInfo.InvariantCulture);
      }

      protected abstract object Parse(string a_text);

      public override string ToString() => m_name;

      /// <summary>The type that ToString names, or null.</summary>
      public static Vts2Type FromName(string a_name)
         => new Vts2Type[] { Vts2String.InstanceUnknownSize, Vts2Decimal.Sm_unknownSizeType, Vts2DateTime.Sm_onlyInstance, Vts2DateTime.Sm_dateOnly, Vts2Boolean.Sm_onlyInstance, Vts2Guid.Sm_onlyInstance }
            .FirstOrDefault(t => t.m_name == a_name);
   }

   public class Vts2String : Vts2Type
   {
      public static readonly Vts2String InstanceUnknownSize = new Vts2String();

      private Vts2String() : base("string", typeof(string))
      {
      }

      protected override object Parse(string a_text) => a_text;
   }

   public class Vts2Decimal : Vts2Type
   {
      public static readonly Vts2Decimal Sm_unknownSizeType = new Vts2Decimal();

      private Vts2Decimal() : base("decimal", typeof(decimal))
      {
      }

      protected override object Parse(string a_text) => decimal.Parse(a_text, NumberStyles.Number, CultureInfo.InvariantCulture);
   }

   /// <summary>Date and time, or (Sm_dateOnly) a date, whose values keep no time of day.</summary>
   public class Vts2DateTime : Vts2Type
   {
      public static readonly Vts2DateTime Sm_onlyInstance = new Vts2DateTime("dateTime", false);
      public static readonly Vts2DateTime Sm_dateOnly = new Vts2DateTime("date", true);

      private readonly bool m_dateOnly;

      private Vts2DateTime(string a_name, bool a_dateOnly) : base(a_name, typeof(DateTime))
      {
         m_dateOnly = a_dateOnly;
      }

      public override object GetVtsTypedObject(object a_value)
      {
         var value = base.GetVtsTypedObject(a_value);
         return m_dateOnly && value is DateTime date ? date.Date : value;
      }

      protected override object Parse(string a_text) => DateTime.Parse(a_text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
   }

   public class Vts2Boolean : Vts2Type
   {
      public static readonly Vts2Boolean Sm_onlyInstance = new Vts2Boolean();

      private Vts2Boolean() : base("boolean", typeof(bool))
      {
      }

      protected override object Parse(string a_text) => XmlConvert.ToBoolean(a_text.ToLowerInvariant());
   }

   public class Vts2Guid : Vts2Type
   {
      public static readonly Vts2Guid Sm_onlyInstance = new Vts2Guid();

      private Vts2Guid() : base("guid", typeof(Guid))
      {
      }

      protected override object Parse(string a_text) => Guid.Parse(a_text);
   }
}
