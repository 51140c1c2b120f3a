// Stand-in for the host's mappings (VTS2.Base.Data.Map, .Map.Operations, .RequiredSchema): the
// in-place mapping with its operations and extensions, comparing schemas by name, and the checks
// of a required schema.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;

namespace VTS2.Base.Data.Map
{
   using VTS2.Base.Data.Map.Operations;

   /// <summary>A mapping that changes a schema in place by its operations, and its records the same way.</summary>
   public class SchemaMapInPlace
   {
      /// <summary>The code of a record's mapping error that carries no description of its own.</summary>
      public static readonly ErrorCode MappingError = new ErrorCode("SchemaMapInPlace_EvalData");

      private List<ISmipExtension> m_extensions;
      private List<MapOperation> m_operations = new List<MapOperation>();

      public SchemaMapInPlace()
         : this(new SchemaSpec())
      {
      }

      public SchemaMapInPlace(SchemaSpec a_schema)
      {
         m_extensions = GlobalExtensions.Select(f => f.Create(this)).ToList();
      }

      /// <summary>The factories of the extensions that every mapping gets.</summary>
      public static List<ISmipExtensionFactory> GlobalExtensions { get; } = new List<ISmipExtensionFactory>();

      /// <summary>
      /// The operation types that a serializer of mappings must be given as extra types: those of
      /// the assemblies of GlobalExtensions' factories.
      /// </summary>
      public static Type[] OperationTypes => GlobalExtensions.Select(f => f.GetType().Assembly).Distinct().SelectMany(a => a.GetTypes())
         .Where(t => typeof(SimpleSchemaOperation).IsAssignableFrom(t) && !t.IsAbstract).ToArray();

      public bool GreedyValidation { get; set; }
      public string Name { get; set; }
      public string ConversionPolicyName { get; set; }
      [XmlIgnore]
      public bool DeeplyPreparingToRun { get; private set; }

      /// <summary>The operations in the order they run, each with the path of its record.</summary>
      [XmlElement("Operation")]
      public List<MapOperation> Operations => m_operations;

      /// <summary>The output schema of the last EvalSchema.</summary>
      [XmlIgnore]
      public IRootedBso OutputSchemaRt { get; private set; }

      /// <summary>
      /// Adds a_operation on the record at a_path; the extensions may then reorder the operations on
      /// that path (they get no record schema: the mapping keeps none of its own).
      /// </summary>
      public void AddOperation(SchemaPath a_path, SimpleSchemaOperation a_operation)
      {
         m_operations.Add(new MapOperation { Path = a_path, Operation = a_operation });
         var onPath = m_operations.Where(o => o.Path == a_path.ToString()).ToList();
         var ops = onPath.Select(o => o.Operation).ToList();
         foreach (var extension in m_extensions)
            extension.FixOperations(true, null, ops);
         var slots = onPath.Select(o => m_operations.IndexOf(o)).ToList();
         for (int i = 0; i < slots.Count; i++)
            m_operations[slots[i]] = onPath.First(o => o.Operation == ops[i]);
      }

      /// <summary>
      /// A copy of a_input evaluated by the operations in turn: each gets its resolver on the copy
      /// and evaluates (or, with a_markChanges, marks) the object at its path.
      /// </summary>
      public SchemaSpec EvalSchema(bool a_markChanges, SchemaSpec a_input, List<SchemaError> a_errors, bool a_isRunning, CancellationToken a_cancel)
      {
         var schema = a_input.EntryRecord.WrapInNewSchema();
         DeeplyPreparingToRun = a_isRunning;
         foreach (var entry in m_operations)
         {
            a_cancel.ThrowIfCancellationRequested();
            var op = entry.Operation;
            op.MapInPlace = this;
            op.SchemaPath = entry.Path;
            op.m_schemaPathResolver = schema.EntryRecord.TryResolvePath(entry.Path);
            var target = op.m_schemaPathResolver?.Target;
            if (target == null)
               a_errors.Add(new SchemaError(entry.Path, "The mapping's path leads nowhere", ErrorStatus.Error));
            if (a_markChanges)
               op.MarkChangesCore(schema, target);
            else
               op.EvalSchemaCore(schema, target, a_errors);
         }
         foreach (var extension in m_extensions)
            extension.AfterSchemaMap(schema.EntryRecord);
         OutputSchemaRt = schema.EntryRecord;
         return schema;
      }

      /// <summary>Nothing to forget: the stand-in's schemas have no second dimension.</summary>
      public void Forget2DOutputInRt()
      {
      }

      /// <summary>
      /// The thread's input record mapped: given the output schema, then changed by the operations
      /// in turn; null after a mapping error, which is then the thread's one error.
      /// </summary>
      public DataRecord EvalData(IMappingThreadData a_threadData)
      {
         a_threadData.Errors.Clear();
         a_threadData.InputRecord.ForceSetSchema(OutputSchemaRt);
         try
         {
            foreach (var entry in m_operations)
               entry.Operation.EvalRecord(a_threadData.SmipRunner);
         }
         catch (Exception e)
         {
            a_threadData.Errors.Add((e as DescribedException)?.Error
               ?? new ErrorDescr(MappingError) { Message = e.Message, Category = ErrorCategory.Technical, Exception = e.ToString() });
            return null;
         }
         return a_threadData.InputRecord;
      }

      public SchemaMapInPlace Clone()
      {
         var clone = (SchemaMapInPlace)MemberwiseClone();
         clone.m_operations = m_operations.Select(o => new MapOperation { Path = o.Path, Operation = o.Operation.Clone() }).ToList();
         clone.m_extensions = m_extensions.Select(x => x.Clone(clone)).ToList();
         return clone;
      }

      /// <summary>An operation of the mapping and the path of its record, as the mapping's XML keeps them.</summary>
      public class MapOperation
      {
         [XmlAttribute]
         public string Path { get; set; }

         public SimpleSchemaOperation Operation { get; set; }
      }

      /// <summary>The data of the thread that a mapping runs records on (a block's runner).</summary>
      public interface IMappingThreadData
      {
         DataRecord InputRecord { get; set; }
         Runner SmipRunner { get; }
         List<ErrorDescr> Errors { get; }
      }

      /// <summary>What an operation keeps for one mapping thread: made by its CreateRunner.</summary>
      public class IRollbackData
      {
         protected IRollbackData(Runner a_smipRunner, SimpleSchemaOperation a_operation)
         {
            Operation = a_operation;
         }

         public SimpleSchemaOperation Operation { get; }
      }

      /// <summary>Runs the mapping on one thread's records.</summary>
      public class Runner
      {
         private readonly IMappingThreadData m_threadData;
         private readonly Dictionary<SimpleSchemaOperation, IRollbackData> m_rollbackData = new Dictionary<SimpleSchemaOperation, IRollbackData>();

         public Runner(SchemaMapInPlace a_map, IMappingThreadData a_threadData, Action<ValidationMsg> a_onValidationError, IDictionary<string, object> a_dictRepo)
         {
            m_threadData = a_threadData;
         }

         public DataRecord InputRecord
         {
            get => m_threadData.InputRecord;
            set => m_threadData.InputRecord = value;
         }

         /// <summary>What a_operation's CreateRunner made for this thread, made when first asked for.</summary>
         public T GetRollbackData<T>(SimpleSchemaOperation a_operation) where T : IRollbackData
         {
            if (!m_rollbackData.TryGetValue(a_operation, out var data))
               m_rollbackData[a_operation] = data = a_operation.CreateRunner(this);
            return (T)data;
         }
      }
   }

   public interface ISmipExtensionFactory
   {
      ISmipExtension Create(SchemaMapInPlace a_map);
   }

   /// <summary>An extension of one mapping, made by a factory of SchemaMapInPlace.GlobalExtensions.</summary>
   public interface ISmipExtension
   {
      void AfterSchemaMap(RecordSpec a_record);
      ISmipExtension Clone(SchemaMapInPlace a_newMap);

      /// <summary>Reorders a_affectedOps when operations are added (a_isAdding) or changed; says whether it changed them.</summary>
      bool FixOperations(bool a_isAdding, RecordSpec a_opSchema, List<SimpleSchemaOperation> a_affectedOps);
   }

   public interface ISmipRunnerExtension
   {
   }

   public interface IAnnotationSettingOperation
   {
      /// <summary>Takes a_annotation as the operation's setting when it is of the operation's kind.</summary>
      bool TryEditAnnotation(BaseSchemaObject a_object, AnnotationBase a_annotation);
   }

   public enum MapInPlaceNodeState
   {
      Mappend
   }

   /// <summary>The mark of what a mapping did to a record or field.</summary>
   public class AMapInPlaceInfo : AnnotationBase
   {
      public AMapInPlaceInfo(MapInPlaceNodeState a_state)
      {
         State = a_state;
      }

      public MapInPlaceNodeState State { get; }
   }

   public static class SchemaMerger
   {
      /// <summary>
      /// Compares a_right's fields and child records with a_left's by name: a_onBoth(left, right)
      /// for each field in both, a_onLeftMissing(left record, right member) for each member that
      /// a_left lacks; child records in both are compared in turn.
      /// </summary>
      public static void DiffByNameRecursively(RecordSpecF a_left, RecordSpecF a_right, Action<FieldSpecF, FieldSpecF> a_onBoth, Action<RecordSpecF, BaseSchemaObject> a_onLeftMissing)
      {
         foreach (var field in a_right.Fields)
         {
            var left = a_left.Fields[field.Name];
            if (left == null)
               a_onLeftMissing(a_left, field);
            else
               a_onBoth(left, field);
         }
         foreach (var record in a_right.ChildRecords)
         {
            var left = a_left.ChildRecords[record.Name];
            if (left == null)
               a_onLeftMissing(a_left, record);
            else
               DiffByNameRecursively(left, record, a_onBoth, a_onLeftMissing);
         }
      }
   }
}

namespace VTS2.Base.Data.Map.Operations
{
   /// <summary>
   /// An operation of a mapping, on a record or field of its schema. The mapping gives it its
   /// MapInPlace, SchemaPath and resolver, evaluates it on the schema and runs it on each record.
   /// </summary>
   public abstract class SimpleSchemaOperation
   {
      /// <summary>The resolver that the operation evaluates and runs against.</summary>
      protected PathResolver m_resolver;

      /// <summary>The resolver of SchemaPath, given by the mapping.</summary>
      protected internal PathResolver m_schemaPathResolver;

      [XmlIgnore]
      public SchemaMapInPlace MapInPlace { get; internal set; }

      [XmlIgnore]
      public SchemaPath SchemaPath { get; internal set; }

      public event EventHandler<ModificationArgs> Modified;

      public abstract string OperationInfo { get; }
      public abstract string Info { get; }
      protected internal abstract IEnumerable<SchemaPath> InputPathsV { get; }
      protected internal abstract IEnumerable<SchemaPath> OutputPathsV { get; }

      protected internal virtual SimpleSchemaOperation Clone() => (SimpleSchemaOperation)MemberwiseClone();

      protected internal abstract void EvalSchemaCore(SchemaSpec a_schema, BaseSchemaObject a_schemaObject, List<SchemaError> a_errors);

      /// <summary>The mark pass: an operation marks what it changes; the base marks nothing.</summary>
      protected internal virtual void MarkChangesCore(SchemaSpec a_schema, BaseSchemaObject a_object)
      {
      }

      public abstract void EvalRecord(SchemaMapInPlace.Runner a_runner);

      public abstract SchemaMapInPlace.IRollbackData CreateRunner(SchemaMapInPlace.Runner a_runner);

      /// <summary>Marks a_object with what the mapping did to it.</summary>
      protected void AddMapInPlaceInfo(BaseSchemaObject a_object, MapInPlaceNodeState a_state) => a_object.SetAnnotation(new AMapInPlaceInfo(a_state));

      /// <summary>The records of the runner's input record at m_resolver (a_create, making missing ones, is not needed by the callers).</summary>
      protected IReadOnlyList<DataRecord> GetRecords(SchemaMapInPlace.Runner a_runner, bool a_create) => a_runner.InputRecord.ResolveRecords(m_resolver);

      protected void OnModified(ModificationArgs a_args) => Modified?.Invoke(this, a_args);

      protected void ModifyProperty<T>(ref T a_field, T a_value, ModificationType a_type)
      {
         if (EqualityComparer<T>.Default.Equals(a_field, a_value))
            return;
         a_field = a_value;
         OnModified(new ModificationArgs(a_type));
      }
   }

   /// <summary>The base of the operations that query records.</summary>
   public abstract class QueryOperationBase : SimpleSchemaOperation
   {
      /// <summary>Moves the operations of type T before the others; says whether it moved any.</summary>
      public static bool MoveAddResolveOpsUp<T>(bool a_isAdding, SchemaMapInPlace a_map, RecordSpec a_opSchema, List<SimpleSchemaOperation> a_affectedOps)
         where T : SimpleSchemaOperation
      {
         var moved = a_affectedOps.OfType<T>().Concat(a_affectedOps.Where(o => !(o is T))).ToList<SimpleSchemaOperation>();
         bool changed = !moved.SequenceEqual(a_affectedOps);
         a_affectedOps.Clear();
         a_affectedOps.AddRange(moved);
         return changed;
      }
   }

   /// <summary>The host version from which a setting is offered.</summary>
   [AttributeUsage(AttributeTargets.Property)]
   public class EnabledFromVersionAttribute : Attribute
   {
      public EnabledFromVersionAttribute(string a_version)
      {
      }
   }
}

namespace VTS2.Base.Data.RequiredSchema
{
   /// <summary>A check that a schema holds what a block or an operation requires.</summary>
   public interface IRequiredSchemaCheck
   {
   }

   public interface IRequiredSchemaProvider
   {
      IRequiredSchemaCheck GetReqSchema(IServiceProvider a_services, RecordSpecF a_record);
   }

   public abstract class RequiredSchemaCheckBase : IRequiredSchemaCheck
   {
      public RequiredSchemaCheckConfig Config { get; set; }

      /// <summary>How a schema is matched against the required one.</summary>
      public class RequiredSchemaCheckConfig
      {
         public enum MismatchResult
         {
            Ignore
         }

         public bool CaseSensitive { get; set; }
         public bool NonRecursive { get; set; }
         public bool RootMustMatch { get; set; }
         public MismatchResult ExtraFields { get; set; }
         public MismatchResult ExtraRecords { get; set; }
      }
   }

   /// <summary>Requires the records and fields of Root.</summary>
   public class RSCSimple : RequiredSchemaCheckBase
   {
      public RecordSpec Root { get; set; }
   }
}
