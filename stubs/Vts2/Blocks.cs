// Stand-in for the host's blocks, packages and links (VTS2.Core.Blocks, VTS2.Core.Links): blocks
// with ports, the runners a package runs them with one a thread, and the links between them.
// Package.cs holds the package, its run and XML, and the host's own source and collector blocks.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using VTS2.Base.Data;
using VTS2.Base.Data.Map;
using VTS2.Base.Data.Query;
using VTS2.Base.Data.Types;
using VTS2.Core.Links;

namespace VTS2.Core.Blocks
{
   public interface IContainSchemaMapInPlace
   {
      SchemaMapInPlace MapInPlace { get; }
      bool? GreedyValidation { get; set; }
   }

   /// <summary>Marks a LinkPort field of a block as one of its ports.</summary>
   [AttributeUsage(AttributeTargets.Field)]
   public class PortInfoAttribute : Attribute
   {
      public enum IO
      {
         Input,
         Output
      }

      public PortInfoAttribute(IO a_direction)
      {
         Direction = a_direction;
      }

      public IO Direction { get; }
   }

   public class PackageContext
   {
   }

   /// <summary>A record or field that only one of two record trees has: Added when the runtime one has it.</summary>
   public class RuntimeSchemeChange
   {
      public RuntimeSchemeChange(SchemaPath a_path, bool a_added)
      {
         Path = a_path;
         Added = a_added;
      }

      public SchemaPath Path { get; }
      public bool Added { get; }

      public override string ToString() => (Added ? "+" : "-") + Path;
   }

   /// <summary>The errors that a block reported for one record, with the record.</summary>
   public class RecordError
   {
      public RecordError(DataRecord a_record, ErrorDescr[] a_errors)
      {
         Record = a_record;
         Errors = a_errors;
      }

      public DataRecord Record { get; }
      public ErrorDescr[] Errors { get; }
   }

   /// <summary>A block of a package: named, with ports (its [PortInfo] LinkPort fields), validation errors and record errors.</summary>
   [XmlInclude(typeof(RecordSource)), XmlInclude(typeof(RecordCollector))]
   public abstract class BaseBlock
   {
      [PortInfo(PortInfoAttribute.IO.Output)]
      [XmlIgnore]
      public LinkPort ErrorOutput;

      protected BaseBlock()
      {
         CreatePorts();
      }

      [XmlAttribute]
      public string Name { get; set; }

      [XmlIgnore]
      public Package Package { get; set; }

      [XmlIgnore]
      public int EffectiveExceptionLevel { get; set; }

      /// <summary>The dictionaries that the block's mappings look values up in.</summary>
      protected internal IDictionary<string, object> DictRepo { get; } = new Dictionary<string, object>();

      /// <summary>The messages of the last validation (Package.Validate) and of later AddError calls.</summary>
      [XmlIgnore]
      public List<ValidationMsg> ValidationErrors { get; private set; } = new List<ValidationMsg>();

      /// <summary>The records that the block reported errors for in the last run.</summary>
      [XmlIgnore]
      public List<RecordError> RecordErrors { get; private set; } = new List<RecordError>();

      /// <summary>The block's ports: the LinkPort fields marked [PortInfo], named after them.</summary>
      [XmlIgnore]
      public IEnumerable<LinkPort> Ports => PortFields.Select(f => (LinkPort)f.GetValue(this));

      private IEnumerable<FieldInfo> PortFields => GetType().GetFields().Where(f => f.IsDefined(typeof(PortInfoAttribute)));

      /// <summary>The record schemas that arrive on the block's linked input ports.</summary>
      [XmlIgnore]
      public IEnumerable<IRootedBso> PortSchemas
         => Ports.Where(p => p.Direction == PortInfoAttribute.IO.Input).Select(p => p.GetRecordSchema()).Where(s => s != null);

      /// <summary>The block's runners, one a thread; null when the host calls the block's own ProcessData.</summary>
      public virtual IThreadDataStore<BlockRunner> ThreadRunners => null;

      /// <summary>
      /// The schema of the records the block reports errors for: error fields (marked as error
      /// members) and the records of the given schemas, those of one name merged.
      /// </summary>
      public IRootedBso FabricateErrorSchema(IRootedBso[] a_schemas)
      {
         var root = new RecordSpec(null, "Error");
         foreach (var name in new[] { "ErrorCode", "ErrorMessage", "ErrorPath" })
            root.AddChild(new FieldSpec(name, Vts2String.InstanceUnknownSize).SetAnnotation(new ATechnical { IsError = true }));
         foreach (var schema in a_schemas.Where(s => s != null))
         {
            var mine = root.ChildRecords[schema.Root.Name];
            if (mine == null)
               root.AddChild(schema.Root.Copy());
            else
               mine.AddMissingChildren(schema.Root, true, true);
         }
         return new SchemaSpec { RootRecord = root }.EntryAsIrb1D();
      }

      public virtual IRootedBso ErrorOutput_GetRecordSchema() => FabricateErrorSchema(PortSchemas.ToArray());

      protected internal abstract void InitProcessing();

      protected internal virtual void InitProcessingThread(RuntimeThreadContext a_context)
      {
      }

      protected internal abstract bool ProcessData(LinkPort a_caller, QueryRecord a_what, RuntimeThreadContext a_context);

      /// <summary>Has the block's runner of the thread, or else the block, process a call at its port a_port.</summary>
      internal bool Process(LinkPort a_port, QueryRecord a_what, RuntimeThreadContext a_context)
      {
         var runner = ThreadRunners?[a_context];
         return runner != null
            ? runner.ProcessData(a_port == null ? null : a_context[a_port], a_port, a_what)
            : ProcessData(a_port, a_what, a_context);
      }

      /// <summary>Called when the package has been read from XML, before its links are restored: nothing to do for a plain block.</summary>
      public virtual void AfterDeserialization(PackageContext a_context)
      {
      }

      /// <summary>A copy with its own ports, unlinked, and no errors.</summary>
      protected internal virtual BaseBlock Clone()
      {
         var clone = (BaseBlock)MemberwiseClone();
         clone.CreatePorts();
         clone.ValidationErrors = new List<ValidationMsg>();
         clone.RecordErrors = new List<RecordError>();
         return clone;
      }

      private void CreatePorts()
      {
         foreach (var field in PortFields)
            field.SetValue(this, new LinkPort(this, field.Name, field.GetCustomAttribute<PortInfoAttribute>().Direction));
      }

      public virtual IEnumerable<RuntimeSchemeChange> GetRuntimeSchemeChanges(BaseBlock a_designerBlock) => null;

      public virtual void RefreshSchemeFromRuntime(BaseBlock a_runtimeBlock)
      {
      }

      public virtual IEnumerable<object> GetReferences() => Enumerable.Empty<object>();

      /// <summary>Sets a property's field; a change marks the package modified, with a changed schema.</summary>
      protected void ModifyProperty<T>(ref T a_field, T a_value)
      {
         if (EqualityComparer<T>.Default.Equals(a_field, a_value))
            return;
         a_field = a_value;
         Modified(true);
      }

      public void Modified(bool a_schemaChanged) => Package?.SetModified(this, a_schemaChanged);

      public void AddError(string a_message) => AddError(new ValidationMsg(ErrorStatus.Error, a_message));

      public void AddError(ValidationMsg a_message) => ValidationErrors.Add(a_message);

      public void AddErrors(List<SchemaError> a_errors, string a_prefix)
      {
         foreach (var error in a_errors)
            AddError(new ValidationMsg(error.Status, a_prefix + error.Path + ": " + error.Message));
      }

      /// <summary>Gives the block's mapping the block's name and the package's validation setting.</summary>
      public void FixInBlock(SchemaMapInPlace a_map)
      {
         a_map.Name = Name;
         a_map.GreedyValidation = Package?.GreedyValidation ?? false;
      }

      /// <summary>The differences between two record trees, compared by name.</summary>
      protected IEnumerable<RuntimeSchemeChange> _GetRuntimeSchemeChanges(RecordSpec a_runtime, RecordSpec a_designer)
      {
         var changes = new List<RuntimeSchemeChange>();
         SchemaMerger.DiffByNameRecursively(a_designer, a_runtime, (d, r) => { }, (d, r) => changes.Add(new RuntimeSchemeChange(r.PathFromRoot(), true)));
         SchemaMerger.DiffByNameRecursively(a_runtime, a_designer, (r, d) => { }, (r, d) => changes.Add(new RuntimeSchemeChange(d.PathFromRoot(), false)));
         return changes;
      }

      protected internal void MapInPlace_ValidationErrorAdded(ValidationMsg a_message) => AddError(a_message);

      /// <summary>Keeps the mapping errors of the input record of the thread's runner.</summary>
      protected internal void ReportInputMappingError(RuntimeThreadContext a_context, List<ErrorDescr> a_errors)
         => RecordErrors.Add(new RecordError(ThreadRunners?[a_context].InputRecord, a_errors.ToArray()));

      protected internal void ReportError(RuntimeThreadContext a_context, DataRecord a_record, ErrorDescr[] a_errors)
         => RecordErrors.Add(new RecordError(a_record, a_errors));
   }

   /// <summary>
   /// A block's work on one runtime thread. The package sets Block and ThreadContext, and fills the
   /// runner's IBlockLinkRunner fields named after the block's ports.
   /// </summary>
   public abstract class BlockRunner
   {
      public BaseBlock Block { get; internal set; }
      public RuntimeThreadContext ThreadContext { get; internal set; }

      /// <summary>The mapping errors of the current record.</summary>
      public List<ErrorDescr> Errors { get; } = new List<ErrorDescr>();

      public DataRecord InputRecord { get; set; }
      public SchemaMapInPlace.Runner SmipRunner { get; set; }

      protected internal abstract bool ProcessData(IBlockLinkRunner a_callerRunner, LinkPort a_caller, QueryRecord a_what);
   }

   public abstract class BlockRunner<TBlock> : BlockRunner where TBlock : BaseBlock
   {
      public TBlock Parent => (TBlock)Block;
   }

   public interface IThreadDataStore<out T>
   {
      T this[RuntimeThreadContext a_context] { get; }
   }

   /// <summary>A block's runners, one a thread, each made when its thread first asks.</summary>
   public class ThreadDataStore<TRunner, TBlock> : IThreadDataStore<TRunner>
      where TRunner : BlockRunner<TBlock>, new()
      where TBlock : BaseBlock
   {
      private readonly TBlock m_block;
      private readonly ConcurrentDictionary<RuntimeThreadContext, TRunner> m_runners = new ConcurrentDictionary<RuntimeThreadContext, TRunner>();

      public ThreadDataStore(TBlock a_block)
      {
         m_block = a_block;
      }

      public TRunner this[RuntimeThreadContext a_context] => m_runners.GetOrAdd(a_context, c => new TRunner { Block = m_block, ThreadContext = c });
   }

   /// <summary>One runtime thread of a package run.</summary>
   public class RuntimeThreadContext
   {
      private readonly Dictionary<LinkPort, LinkRunner> m_links = new Dictionary<LinkPort, LinkRunner>();

      public Measurements Measurements { get; } = new Measurements();

      /// <summary>The thread's end of the link at a_port (one for both ends); null at an unlinked input.</summary>
      public IBlockLinkRunner this[LinkPort a_port]
      {
         get
         {
            var from = a_port.Direction == PortInfoAttribute.IO.Output ? a_port : a_port.Other;
            if (from == null)
               return null;
            if (!m_links.TryGetValue(from, out var runner))
               m_links[from] = runner = new LinkRunner(from, this);
            return runner;
         }
      }
   }

   /// <summary>The named time measurements of a thread.</summary>
   public class Measurements
   {
      private readonly ConcurrentDictionary<string, Base.TimeStat2> m_stats = new ConcurrentDictionary<string, Base.TimeStat2>();

      /// <summary>The measurement of that name, made (stopped) when first asked for.</summary>
      public Base.TimeStat2 GetStoppedTs(string a_name) => m_stats.GetOrAdd(a_name, n => new Base.TimeStat2(n));
   }
}

namespace VTS2.Core.Links
{
   using VTS2.Core.Blocks;

   /// <summary>A port of a block, linked to a port of another block.</summary>
   public class LinkPort
   {
      internal LinkPort(BaseBlock a_block, string a_name, PortInfoAttribute.IO a_direction)
      {
         Block = a_block;
         Name = a_name;
         Direction = a_direction;
      }

      public BaseBlock Block { get; }
      public string Name { get; }
      public PortInfoAttribute.IO Direction { get; }

      /// <summary>The port at the link's other end; null while unlinked.</summary>
      public LinkPort Other { get; internal set; }

      /// <summary>The schema of the records the link carries: the other end's block's &lt;Port&gt;_GetRecordSchema().</summary>
      public IRootedBso GetRecordSchema() => Other?.Call("_GetRecordSchema");

      /// <summary>The schema of what the other end asks: its block's &lt;Port&gt;_GetQuerySchema().</summary>
      public IRootedBso GetQuerySchema() => Other?.Call("_GetQuerySchema");

      /// <summary>The block's method named after this port and a_suffix, the host's naming convention; null when there is none.</summary>
      internal IRootedBso Call(string a_suffix)
      {
         var method = Block.GetType().GetMethod(Name + a_suffix, Type.EmptyTypes);
         return method == null ? null : ((Func<IRootedBso>)Delegate.CreateDelegate(typeof(Func<IRootedBso>), Block, method))();
      }

      public override string ToString() => Block.Name + "." + Name;
   }

   /// <summary>A thread's end of a link: reads records from upstream, or writes them downstream.</summary>
   public interface IBlockLinkRunner
   {
      DataRecord GetData(QueryRecord a_query);
      bool IsInputEof();
      void PutData(DataRecord a_record);
   }
}
