// Stand-in for the model engine's data structures: the dane level of a model's XSDs and its
// groups, holding typed field values (string, decimal, DateTime, bool, Guid).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using RentaRel.archITekt.Core.Api.Algorithms;

namespace VSoft.Algorithms.Engine
{
   /// <summary>A group (dane too): field values and the instances of its groups; single groups are made with it.</summary>
   internal class DataGroup : IMdDataGroup
   {
      private static readonly CultureInfo Sm_inv = CultureInfo.InvariantCulture;
      private readonly GroupDef _def;
      private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
      private readonly Dictionary<string, List<IMdDataGroup>> _groups = new Dictionary<string, List<IMdDataGroup>>();

      public DataGroup(GroupDef a_def)
      {
         _def = a_def;
         foreach (var g in a_def.Groups)
            _groups[g.Name] = g.List ? new List<IMdDataGroup>() : new List<IMdDataGroup> { new DataGroup(g) };
      }

      public IMdDataGroup GetDataGroup(string a_name) => _groups.TryGetValue(a_name, out var list) ? list.FirstOrDefault() : null;

      public IList<IMdDataGroup> GetDataGroups(string a_name) => _groups.TryGetValue(a_name, out var list) ? list : null;

      /// <summary>A new instance of group a_name, not yet in its list; null for a name the model lacks.</summary>
      public IMdDataGroup CreateNewInstance(string a_name)
      {
         var def = _def.Group(a_name);
         return def == null ? null : new DataGroup(def);
      }

      public void AddDataGroupToList(string a_name, IMdDataGroup a_group) => _groups[a_name].Add(a_group);

      public string GetStringValue(string a_field) => Text(Get(a_field), Kind(a_field));
      public decimal? GetDecimalValue(string a_field) => Get(a_field) as decimal?;
      public DateTime? GetDateValue(string a_field) => Get(a_field) as DateTime?;
      public Guid? GetGuidValue(string a_field) => Get(a_field) as Guid?;
      public bool? GetBooleanValue(string a_field) => Get(a_field) as bool?;

      public void SetValue(string a_field, string a_value) => Set(a_field, a_value);
      public void SetValue(string a_field, decimal a_value) => Set(a_field, a_value);
      public void SetValue(string a_field, DateTime a_value) => Set(a_field, a_value);
      public void SetValue(string a_field, Guid a_value) => Set(a_field, a_value);
      public void SetValue(string a_field, bool a_value) => Set(a_field, a_value);

      public string ToXml() => ToElement().ToString();

      /// <summary>Sets a field converted to its type (else FormatException); fields the model lacks are ignored.</summary>
      internal void Set(string a_field, object a_value)
      {
         if (!_def.Fields.TryGetValue(a_field, out var kind))
            return;
         if (a_value == null)
            _values.Remove(a_field);
         else
            _values[a_field] = ToKind(a_value, kind);
      }

      /// <summary>Whether the field holds the value that a_text gives in the field's type; a null a_text means unset.</summary>
      internal bool Holds(string a_field, string a_text) => Equals(Get(a_field), a_text == null ? null : ToKind(a_text, Kind(a_field)));

      /// <summary>The first instance down a group path; a missing one is made when a_create, else null.</summary>
      internal DataGroup Find(string[] a_path, bool a_create)
      {
         var group = this;
         foreach (var name in a_path)
         {
            var list = group._groups[name];
            if (list.Count == 0)
            {
               if (!a_create)
                  return null;
               list.Add(group.CreateNewInstance(name));
            }
            group = (DataGroup)list[0];
         }
         return group;
      }

      /// <summary>The group "table", made on demand, whose field "output" answers attribute queries.</summary>
      internal DataGroup Table(string a_kind)
      {
         if (!_groups.ContainsKey("table"))
            _groups["table"] = new List<IMdDataGroup> { new DataGroup(new GroupDef { Name = "table" }) };
         var table = (DataGroup)_groups["table"][0];
         table._def.Fields["output"] = a_kind;
         return table;
      }

      private object Get(string a_field) => _values.TryGetValue(a_field, out var value) ? value : null;

      private string Kind(string a_field) => _def.Fields.TryGetValue(a_field, out var kind) ? kind : null;

      private XElement ToElement() => new XElement(_def.Name,
         _def.Fields.Keys.Where(_values.ContainsKey).Select(f => new XElement(f, GetStringValue(f))),
         _groups.Values.SelectMany(l => l).Cast<DataGroup>().Select(g => g.ToElement()));

      private static object ToKind(object a_value, string a_kind)
      {
         switch (a_kind)
         {
            case "decimal": return a_value is decimal ? a_value : decimal.Parse(Text(a_value, null), NumberStyles.Number, Sm_inv);
            case "date":
            case "dateTime": return a_value is DateTime ? a_value : DateTime.Parse(Text(a_value, null), Sm_inv, DateTimeStyles.RoundtripKind);
            case "boolean": return a_value is bool ? a_value : XmlConvert.ToBoolean(Text(a_value, null).ToLowerInvariant());
            case "guid": return a_value is Guid ? a_value : Guid.Parse(Text(a_value, null));
            default: return Text(a_value, a_kind);
         }
      }

      /// <summary>The invariant text of a value: the XSD's lexical forms.</summary>
      internal static string Text(object a_value, string a_kind)
      {
         switch (a_value)
         {
            case null: return null;
            case decimal d: return d.ToString(Sm_inv);
            case bool b: return b ? "true" : "false";
            case DateTime t: return t.ToString(a_kind == "date" ? "yyyy-MM-dd" : "yyyy-MM-ddTHH:mm:ss.FFFFFFF", Sm_inv);
            default: return Convert.ToString(a_value, Sm_inv);
         }
      }
   }
}
