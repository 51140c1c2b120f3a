// Stand-in for the host's data records (VTS2.Base.Data, VTS2.Base.Data.Query): the values of a
// record of a record schema, its child records and their siblings, and paths resolved on them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace VTS2.Base.Data
{
   /// <summary>
   /// One record: a value for each field of its schema (at the field's Idx) and, for each child
   /// record schema (at its Idx), a list of child records, which are each other's siblings.
   /// </summary>
   public class DataRecord
   {
      private object[] m_values = new object[0];
      private List<DataRecord>[] m_children = new List<DataRecord>[0];
      private List<DataRecord> m_siblings;

      public DataRecord(RecordSpecF a_spec)
      {
         RecordSpec = a_spec;
         m_siblings = new List<DataRecord> { this };
      }

      public RecordSpecF RecordSpec { get; private set; }
      public DataRecord Parent { get; private set; }

      public object this[int a_idx]
      {
         get => a_idx < m_values.Length ? m_values[a_idx] : null;
         set
         {
            if (a_idx >= m_values.Length)
               Array.Resize(ref m_values, a_idx + 1);
            m_values[a_idx] = value;
         }
      }

      public object this[FieldSpecF a_field]
      {
         get => this[a_field.Idx];
         set => this[a_field.Idx] = value;
      }

      /// <summary>Sets the value converted to the field's type.</summary>
      public void SetParsing(FieldSpecF a_field, object a_value) => this[a_field] = a_field.Type.GetVtsTypedObject(a_value);

      /// <summary>The records in this one's list of siblings, this one included.</summary>
      public IReadOnlyList<DataRecord> Siblings => m_siblings;

      public int CountSiblings => m_siblings.Count;

      /// <summary>The first child record of the child record schema at a_idx, or null.</summary>
      public DataRecord FirstChildAt(int a_idx) => a_idx < m_children.Length ? m_children[a_idx]?.FirstOrDefault() : null;

      /// <summary>Adds a_child after the children of its schema, as their sibling.</summary>
      public DataRecord AppendChild(DataRecord a_child)
      {
         int idx = a_child.RecordSpec.Idx;
         if (idx >= m_children.Length)
            Array.Resize(ref m_children, idx + 1);
         var list = m_children[idx] ?? (m_children[idx] = new List<DataRecord>());
         list.Add(a_child);
         a_child.m_siblings = list;
         a_child.Parent = this;
         return a_child;
      }

      /// <summary>The value of the field that the resolver's path leads to from this record (through the first child records), or a_default.</summary>
      public object ResolveField(PathResolver a_resolver, object a_default)
      {
         var names = a_resolver.Path.Names.ToList();
         if (names.Count == 0)
            return a_default;
         var record = Walk(names.Take(names.Count - 1)).FirstOrDefault();
         var field = record?.RecordSpec.Fields[names.Last()];
         return (field == null ? null : record[field]) ?? a_default;
      }

      /// <summary>All records that the resolver's path leads to from this record, every sibling on the way included.</summary>
      public List<DataRecord> ResolveRecords(PathResolver a_resolver) => Walk(a_resolver.Path.Names).ToList();

      private IEnumerable<DataRecord> Walk(IEnumerable<string> a_names)
      {
         IEnumerable<DataRecord> records = new[] { this };
         foreach (var name in a_names)
         {
            records = name == SchemaPath.Up
               ? records.Select(r => r.Parent).Where(p => p != null).Distinct()
               : records.SelectMany(r => r.Children(name));
         }
         return records;
      }

      private IEnumerable<DataRecord> Children(string a_name)
      {
         int idx = RecordSpec.ChildRecords[a_name]?.Idx ?? int.MaxValue;
         return (idx < m_children.Length ? m_children[idx] : null) ?? Enumerable.Empty<DataRecord>();
      }

      /// <summary>
      /// Gives the record the schema a_schema (its Root), keeping values and child records by
      /// name; a_recursive gives the child records their new schemas too.
      /// </summary>
      public void ForceSetSchema(IRootedBso a_schema, bool a_recursive = true) => SetSchema(a_schema.Root, a_recursive);

      private void SetSchema(RecordSpecF a_spec, bool a_recursive)
      {
         var old = new { Spec = RecordSpec, Values = m_values, Children = m_children };
         RecordSpec = a_spec;
         m_values = new object[a_spec.Fields.Count];
         m_children = new List<DataRecord>[a_spec.ChildRecords.Count];
         foreach (var field in a_spec.Fields)
         {
            int oldIdx = old.Spec.Fields[field.Name]?.Idx ?? int.MaxValue;
            m_values[field.Idx] = oldIdx < old.Values.Length ? old.Values[oldIdx] : null;
         }
         foreach (var record in a_spec.ChildRecords)
         {
            int oldIdx = old.Spec.ChildRecords[record.Name]?.Idx ?? int.MaxValue;
            var list = m_children[record.Idx] = oldIdx < old.Children.Length ? old.Children[oldIdx] : null;
            if (list != null && a_recursive)
            {
               foreach (var child in list)
                  child.SetSchema(record, true);
            }
         }
      }
   }
}

namespace VTS2.Base.Data.Query
{
   /// <summary>What a block asks of the block upstream when it reads a record.</summary>
   public class QueryRecord
   {
   }
}
