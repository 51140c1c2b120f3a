// Stand-in for the host's record schemas (VTS2.Base.Data): paths, schemas, record and field
// schemas with their runtime views, and resolving paths between them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using VTS2.Base.Data.Types;

namespace VTS2.Base.Data
{
   /// <summary>
   /// A path of names, written '\a\b'. A rooted path (leading '\') starts at the object it is
   /// resolved on: PathFromRoot starts at the schema's root record, PathFrom(r) at r. A path is
   /// always resolved from the record it is given to; '..' steps up to the parent record.
   /// </summary>
   public class SchemaPath : IEquatable<SchemaPath>
   {
      public const string Up = "..";
      private readonly PathElement[] m_elements;

      /// <summary>a_rooted makes the path rooted even without its leading '\'.</summary>
      public SchemaPath(string a_path, bool a_rooted)
         : this(a_rooted || a_path.StartsWith("\\"), a_path.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
      {
      }

      internal SchemaPath(bool a_rooted, IEnumerable<string> a_names)
      {
         IsRooted = a_rooted;
         m_elements = a_names.Select(n => new PathElement(n)).ToArray();
      }

      public static SchemaPath Root { get; } = new SchemaPath(true, new string[0]);

      public bool IsRooted { get; }
      public int Length => m_elements.Length;
      public PathElement this[int a_idx] => m_elements[a_idx];
      internal IEnumerable<string> Names => m_elements.Select(e => e.Name);

      public SchemaPath MakeRelative() => new SchemaPath(false, Names);

      /// <summary>The path's text; a_withRootMark false leaves out a rooted path's leading '\'.</summary>
      public string ToString(bool a_withRootMark) => (IsRooted && a_withRootMark ? "\\" : "") + string.Join("\\", Names);

      public override string ToString() => ToString(true);

      public static implicit operator SchemaPath(string a_path) => a_path == null ? null : new SchemaPath(a_path, false);

      public static implicit operator string(SchemaPath a_path) => a_path?.ToString();

      public bool Equals(SchemaPath a_other) => a_other != null && IsRooted == a_other.IsRooted && Names.SequenceEqual(a_other.Names);

      public override bool Equals(object a_other) => Equals(a_other as SchemaPath);

      public override int GetHashCode() => Names.Aggregate(IsRooted ? 1 : 0, (h, n) => h * 31 + n.GetHashCode());
   }

   /// <summary>One name of a SchemaPath.</summary>
   public class PathElement
   {
      public PathElement(string a_name)
      {
         Name = a_name;
      }

      public string Name { get; }

      public override string ToString() => Name;
   }

   /// <summary>A path resolved from a record: where it starts, and the field or record it reaches.</summary>
   public class PathResolver
   {
      public PathResolver(RecordSpec a_start, SchemaPath a_path, BaseSchemaObject a_target)
      {
         Start = a_start;
         Path = a_path;
         Target = a_target;
      }

      public RecordSpec Start { get; }
      public SchemaPath Path { get; }
      public BaseSchemaObject Target { get; }
      public FieldSpecF TargetField => Target as FieldSpecF;
      public RecordSpecF TargetRec => Target as RecordSpecF;

      /// <summary>The resolver of the path less its last a_count names.</summary>
      public PathResolver TrimEnd(int a_count) => Start.TryResolvePath(new SchemaPath(Path.IsRooted, Path.Names.Take(Path.Length - a_count)));
   }

   /// <summary>A record schema that paths are resolved from, as ports and mappings hand it on.</summary>
   public interface IRootedBso
   {
      RecordSpec Root { get; }
      IRootedBso SetRuntime();
      PathResolver ResolvePath(SchemaPath a_path);
      PathResolver ResolvePath1d(SchemaPath a_path);
      SchemaSpec WrapInNewSchema();
   }

   /// <summary>
   /// A schema: a tree of records under RootRecord. The stand-in's schemas are one-dimensional:
   /// the entry record is the root record.
   /// </summary>
   public class SchemaSpec
   {
      private RecordSpec m_rootRecord;

      public RecordSpec RootRecord
      {
         get => m_rootRecord;
         set
         {
            m_rootRecord = value;
            if (value != null)
               value.m_schema = this;
         }
      }

      public RecordSpec EntryRecord => RootRecord;

      /// <summary>The schema itself: the stand-in keeps indexes live, so a schema is always in its runtime form.</summary>
      public SchemaSpec SetRuntime() => this;

      public IRootedBso EntryAsIrb1D() => EntryRecord;
   }

   /// <summary>A record or field of a schema: its name, parent record, annotations and paths.</summary>
   public abstract class BaseSchemaObject
   {
      private readonly List<AnnotationBase> m_annotations = new List<AnnotationBase>();

      [XmlAttribute]
      public string Name { get; set; }

      [XmlAttribute, DefaultValue(false)]
      public bool Mandatory { get; set; }

      [XmlIgnore]
      public RecordSpec ParentRecord { get; internal set; }

      /// <summary>The position among the parent record's fields (a field) or child records (a record); -1 without a parent.</summary>
      public abstract int Idx { get; }

      public bool IsTechnical => GetAnnotation<ATechnical>() != null;
      public bool IsError => GetAnnotation<ATechnical>()?.IsError == true;

      public T GetAnnotation<T>() where T : AnnotationBase => m_annotations.OfType<T>().FirstOrDefault();

      /// <summary>Sets the annotation in place of one of the same type; clone sets a copy of it.</summary>
      public void SetAnnotation(AnnotationBase a_annotation, bool clone = false)
      {
         var annotation = clone ? a_annotation.Clone() : a_annotation;
         m_annotations.RemoveAll(a => a.GetType() == annotation.GetType());
         m_annotations.Add(annotation);
      }

      internal void CopyAnnotationsFrom(BaseSchemaObject a_source)
      {
         foreach (var annotation in a_source.m_annotations)
            SetAnnotation(annotation, true);
      }

      public SchemaPath PathFromRoot() => new SchemaPath(true, NamesBelow(null));

      /// <summary>The path from a_from to this: rooted when this lies under a_from, else up ('..') to the nearest common record and down.</summary>
      public SchemaPath PathFrom(RecordSpec a_from)
      {
         var mine = new List<RecordSpec>();
         for (var r = this as RecordSpec ?? ParentRecord; r != null; r = r.ParentRecord)
            mine.Add(r);
         int ups = 0;
         for (var r = a_from; r != null; r = r.ParentRecord, ups++)
         {
            if (mine.Contains(r))
               return new SchemaPath(ups == 0, Enumerable.Repeat(SchemaPath.Up, ups).Concat(NamesBelow(r)));
         }
         return PathFromRoot();
      }

      /// <summary>The names from below a_ancestor (null: the top record, whose name is no step) down to this.</summary>
      private List<string> NamesBelow(RecordSpec a_ancestor)
      {
         var names = new List<string>();
         for (var o = this; o != null && o != a_ancestor; o = o.ParentRecord)
         {
            if (o.ParentRecord != null || o is FieldSpecF)
               names.Insert(0, o.Name);
         }
         return names;
      }
   }

   /// <summary>The fields or child records of a record, in order; adding one makes the record its parent.</summary>
   public class SchemaList<T> : IEnumerable<T> where T : BaseSchemaObject
   {
      private readonly List<T> m_items = new List<T>();
      private readonly RecordSpec m_owner;

      internal SchemaList(RecordSpec a_owner)
      {
         m_owner = a_owner;
      }

      /// <summary>The member of that name, or null.</summary>
      public T this[string a_name] => m_items.FirstOrDefault(i => i.Name == a_name);

      public int Count => m_items.Count;

      /// <summary>The members less the technical ones (error members are technical too).</summary>
      public IEnumerable<T> NonTechnical => m_items.Where(i => !i.IsTechnical);

      public IEnumerable<T> NonErrorBso => m_items.Where(i => !i.IsError);

      public int CountNonError => NonErrorBso.Count();

      public void Add(T a_item)
      {
         a_item.ParentRecord = m_owner;
         m_items.Add(a_item);
      }

      public int IndexOf(T a_item) => m_items.IndexOf(a_item);

      public IEnumerator<T> GetEnumerator() => m_items.GetEnumerator();

      IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
   }

   /// <summary>
   /// The runtime view of a record schema. Every record schema is a RecordSpec, which is its own
   /// runtime view (FData); indexes are kept live, so the view is always up to date.
   /// </summary>
   public abstract class RecordSpecF : BaseSchemaObject
   {
      internal RecordSpecF()
      {
         Fields = new SchemaList<FieldSpec>((RecordSpec)this);
         ChildRecords = new SchemaList<RecordSpec>((RecordSpec)this);
      }

      [XmlAttribute, DefaultValue(false)]
      public bool Multiple { get; set; }

      public SchemaList<FieldSpec> Fields { get; }
      public SchemaList<RecordSpec> ChildRecords { get; }

      public override int Idx => ParentRecord?.ChildRecords.IndexOf((RecordSpec)this) ?? -1;

      /// <summary>The record itself: the view is always in runtime form.</summary>
      public RecordSpecF SetRuntime() => this;

      /// <summary>Nothing to do: the records below are always in runtime form.</summary>
      public void SetRuntimeRecursive()
      {
      }
   }

   /// <summary>A record schema: fields and child records, each found by name.</summary>
   public class RecordSpec : RecordSpecF, IRootedBso
   {
      internal SchemaSpec m_schema;

      public RecordSpec()
      {
      }

      public RecordSpec(RecordSpec a_parent, string a_name)
      {
         Name = a_name;
         a_parent?.AddChild(this);
      }

      public SchemaSpec Schema => ParentRecord?.Schema ?? m_schema;

      public RecordSpecF FData => this;

      public FieldSpec AddChild(FieldSpec a_field)
      {
         Fields.Add(a_field);
         return a_field;
      }

      public RecordSpec AddChild(RecordSpec a_record)
      {
         ChildRecords.Add(a_record);
         return a_record;
      }

      /// <summary>
      /// Adds a copy of each child record of a_source that this lacks by name, and with a_fields of
      /// each field; with a_recursive, does the same in the child records that both have.
      /// </summary>
      public void AddMissingChildren(RecordSpec a_source, bool a_fields, bool a_recursive)
      {
         foreach (var field in a_source.Fields.Where(f => a_fields && Fields[f.Name] == null).ToList())
            AddChild(FieldSpec.CreateMutable(field));
         foreach (var record in a_source.ChildRecords.ToList())
         {
            var mine = ChildRecords[record.Name];
            if (mine == null)
               AddChild(record.Copy());
            else if (a_recursive)
               mine.AddMissingChildren(record, a_fields, true);
         }
      }

      public RecordSpec ResolveRecord(SchemaPath a_path)
         => TryResolvePath(a_path)?.Target as RecordSpec ?? throw new PathResolveException($"'{a_path}' leads to no record from '{Name}'");

      /// <summary>Resolves a_path from this record; null when a name is missing or steps through a field.</summary>
      public PathResolver TryResolvePath(SchemaPath a_path)
      {
         BaseSchemaObject target = this;
         foreach (var name in a_path.Names)
         {
            var record = target as RecordSpec;
            target = record == null ? null
               : name == SchemaPath.Up ? record.ParentRecord
               : (BaseSchemaObject)record.ChildRecords[name] ?? record.Fields[name];
            if (target == null)
               return null;
         }
         return new PathResolver(this, a_path, target);
      }

      /// <summary>Visits this record, its fields, then its child records the same way.</summary>
      public void DFS(Action<BaseSchemaObject> a_visit)
      {
         a_visit(this);
         foreach (var field in Fields.ToList())
            a_visit(field);
         foreach (var record in ChildRecords.ToList())
            record.DFS(a_visit);
      }

      /// <summary>Visits the records, going below a record only when a_visit returns true for it.</summary>
      public void DFS_conditionalRecsOnly(Func<RecordSpec, bool> a_visit)
      {
         if (!a_visit(this))
            return;
         foreach (var record in ChildRecords.ToList())
            record.DFS_conditionalRecsOnly(a_visit);
      }

      /// <summary>A deep copy, with copies of the annotations.</summary>
      internal RecordSpec Copy()
      {
         var copy = new RecordSpec(null, Name) { Mandatory = Mandatory, Multiple = Multiple };
         copy.CopyAnnotationsFrom(this);
         foreach (var field in Fields)
            copy.AddChild(FieldSpec.CreateMutable(field));
         foreach (var record in ChildRecords)
            copy.AddChild(record.Copy());
         return copy;
      }

      /// <summary>The record itself, which its paths start at.</summary>
      public RecordSpec Root => this;

      IRootedBso IRootedBso.SetRuntime() => this;

      /// <summary>As TryResolvePath: the stand-in has one kind of resolution.</summary>
      public PathResolver ResolvePath(SchemaPath a_path) => TryResolvePath(a_path);

      /// <summary>As TryResolvePath: the stand-in has one kind of resolution.</summary>
      public PathResolver ResolvePath1d(SchemaPath a_path) => TryResolvePath(a_path);

      /// <summary>A new schema whose root record is a copy of this one.</summary>
      public SchemaSpec WrapInNewSchema() => new SchemaSpec { RootRecord = Copy() };
   }

   /// <summary>
   /// The runtime view of a field. A FieldSpec is its own runtime view (FData); a FieldSpecF made
   /// alone is a template, put into schemas as copies (FieldSpec.CreateMutable).
   /// </summary>
   public class FieldSpecF : BaseSchemaObject
   {
      public FieldSpecF(string a_name)
      {
         Name = a_name;
      }

      protected FieldSpecF()
      {
      }

      [XmlIgnore]
      public Vts2Type Type { get; set; }

      /// <summary>The type's name, as a schema's XML keeps it.</summary>
      [XmlAttribute("Type")]
      public string TypeName
      {
         get => Type?.ToString();
         set => Type = Vts2Type.FromName(value);
      }

      /// <summary>The name that the field has in the outside structure, where it differs.</summary>
      [XmlAttribute]
      public string FieldName { get; set; }

      public override int Idx => ParentRecord?.Fields.IndexOf(this as FieldSpec) ?? -1;

      public new FieldSpecF SetAnnotation(AnnotationBase a_annotation, bool clone = false)
      {
         base.SetAnnotation(a_annotation, clone);
         return this;
      }

      /// <summary>The field itself: the stand-in does not lock fields; a shared template is only copied into schemas.</summary>
      public FieldSpecF GetFrozen() => this;
   }

   public class FieldSpec : FieldSpecF
   {
      public FieldSpec()
      {
      }

      public FieldSpec(string name, Vts2Type type = null)
         : base(name)
      {
         Type = type;
      }

      public FieldSpec(RecordSpec a_parent, string a_name)
         : base(a_name)
      {
         a_parent?.AddChild(this);
      }

      public FieldSpecF FData => this;

      public new FieldSpec SetAnnotation(AnnotationBase a_annotation, bool clone = false)
      {
         base.SetAnnotation(a_annotation, clone);
         return this;
      }

      /// <summary>A copy of the field, with copies of its annotations, that belongs to no record yet.</summary>
      public static FieldSpec CreateMutable(FieldSpecF a_field)
      {
         var copy = new FieldSpec(a_field.Name, a_field.Type) { Mandatory = a_field.Mandatory, FieldName = a_field.FieldName };
         copy.CopyAnnotationsFrom(a_field);
         return copy;
      }
   }
}
