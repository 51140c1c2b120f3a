// Stand-in for the host's blocks, packages and links (VTS2.Core.Blocks, VTS2.Core.Links): blocks
// with ports, the runners a package runs them with one a thread, and the links between them.
// Running a package comes with the issue for blocks and packages; until then those members throw
// NotImplementedException.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Xml.Serialization;
using VTS2.Base.Data;
using VTS2.Base.Data.Map;
using VTS2.Base.Data.Query;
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

   public class RuntimeSchemeChange
   {
   }

   /// <summary>The package that holds the blocks and runs them.</summary>
   public class Package
   {
      public bool? GreedyValidation { get; set; }
      public bool IsRunning { get; internal set; }

      public void SetModified(BaseBlock a_block, bool a_schemaChanged) => throw new NotImplementedException();
   }

   /// <summary>A block of a package: named, with ports (its [PortInfo] LinkPort fields), validation errors and record errors.</summary>
   public abstract class BaseBlock
   {
      public string Name { get; set; }

      [XmlIgnore]
      public Package Package { get; set; }

      [XmlIgnore]
      public int EffectiveExceptionLevel { get; set; }

      /// <summary>The dictionaries that the block's mappings look values up in.</summary>
      protected internal IDictionary<string, object> DictRepo { get; } = new Dictionary<string, object>();

      public IEnumerable<IRootedBso> PortSchemas => throw new NotImplementedException();

      public abstract IThreadDataStore<BlockRunner> ThreadRunners { get; }

      public IRootedBso FabricateErrorSchema(IRootedBso[] a_schemas) => throw new NotImplementedException();

      public virtual IRootedBso ErrorOutput_GetRecordSchema() => throw new NotImplementedException();

      protected internal abstract void InitProcessing();

      protected internal abstract void InitProcessingThread(RuntimeThreadContext a_context);

      protected internal abstract bool ProcessData(LinkPort a_caller, QueryRecord a_what, RuntimeThreadContext a_context);

      public virtual void AfterDeserialization(PackageContext a_context) => throw new NotImplementedException();

      protected internal virtual BaseBlock Clone() => (BaseBlock)MemberwiseClone();

      public abstract IEnumerable<RuntimeSchemeChange> GetRuntimeSchemeChanges(BaseBlock a_designerBlock);

      public abstract void RefreshSchemeFromRuntime(BaseBlock a_runtimeBlock);

      public abstract IEnumerable<object> GetReferences();

      protected void ModifyProperty<T>(ref T a_field, T a_value) => throw new NotImplementedException();

      public void Modified(bool a_schemaChanged) => throw new NotImplementedException();

      public void AddError(string a_message) => throw new NotImplementedException();

      public void AddError(ValidationMsg a_message) => throw new NotImplementedException();

      public void AddErrors(List<SchemaError> a_errors, string a_prefix) => throw new NotImplementedException();

      public void FixInBlock(SchemaMapInPlace a_map) => throw new NotImplementedException();

      /// <summary>The differences between two record trees, compared by name.</summary>
      protected IEnumerable<RuntimeSchemeChange> _GetRuntimeSchemeChanges(RecordSpec a_runtime, RecordSpec a_designer) => throw new NotImplementedException();

      protected internal void MapInPlace_ValidationErrorAdded(ValidationMsg a_message) => throw new NotImplementedException();

      protected internal void ReportInputMappingError(RuntimeThreadContext a_context, List<ErrorDescr> a_errors) => throw new NotImplementedException();

      protected internal void ReportError(RuntimeThreadContext a_context, DataRecord a_record, ErrorDescr[] a_errors) => throw new NotImplementedException();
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
      public Measurements Measurements { get; } = new Measurements();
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
   /// <summary>A port of a block, linked to a port of another block.</summary>
   public class LinkPort
   {
      public IRootedBso GetQuerySchema() => throw new NotImplementedException();

      public IRootedBso GetRecordSchema() => throw new NotImplementedException();
   }

   /// <summary>A thread's end of a link: reads records from upstream, or writes them downstream.</summary>
   public interface IBlockLinkRunner
   {
      DataRecord GetData(QueryRecord a_query);
      bool IsInputEof();
      void PutData(DataRecord a_record);
   }
}
