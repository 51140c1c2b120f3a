/*
 * Provides a schema-map operation that calls a Model Designer algorithm on a record inside a
 * SchemaMapInPlace. During schema evaluation it trims a field path to its record, attaches the
 * ACallModelDesigner annotation, copies the chosen version into its VmdFacade, and lets the facade
 * reshape the schema. At run time each map runner gets a Runner, created through CreateRunner,
 * that holds a VmdFacadeRt. EvalRecord uses it to run the algorithm and replace the current
 * record. The Dynamic, ReadAttributes and AddInOutXml settings live in the facade, and changing
 * them requests a schema update.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using BaseLib;
using JetBrains.Annotations;
using VSoft.framework.Guids;
using VTS2.Base.Data;
using VTS2.Base.Data.Map;
using VTS2.Base.Data.Map.Operations;
using VTS2.Base.Data.RequiredSchema;
using VTS2.Base.Data.SchemaRT;
using VTS2.Base.Utilities;
using VTS2.Profiles.Blocks;
using VTS2.Profiles.ModelDesigner.Blocks;

namespace VTS2.Profiles.ModelDesigner.Data.Map
{
	/**
	*	@brief	Operacja algorytmu.
	**/
	public class CallModelDesignerOp : SimpleSchemaOperation, IAnnotationSettingOperation, IRequiredSchemaProvider
	{
		private VmdFacade           _vmdFacade = new VmdFacade();
		private ACallModelDesigner _vmdAnn;

		internal static string OpName => "Algorithm";

		public          override string OperationInfo => Info;
		/// <summary>
		/// For example, with an annotation whose ModelVersion is V, this is "Algorithm V"; with no
		/// annotation it is "Algorithm ".
		/// </summary>
		public override string Info                  => OpName + " " + VmdInfo?.ModelVersion;
		[XmlElement]
		[Browsable(true)]
		[TypeConverter(typeof(ExpandableObjectConverter))]
		public ACallModelDesigner VmdInfo
		{
			get => _vmdAnn;
			set
			{
				// The annotation set before stops notifying this operation, so that setting one
				// again keeps a single handler.
				if (_vmdAnn != null)
					_vmdAnn.Modified -= VmdInfo_Modified;
				_vmdAnn = value;
				if (_vmdAnn != null)
					_vmdAnn.Modified += VmdInfo_Modified;
			}
		}

		/// <summary>
		/// Edits to the annotation are forwarded as modifications of this operation.
		/// </summary>
		private void VmdInfo_Modified(object a_sender, ModificationArgs a_args) => OnModified( a_args);

		[Description("Algorithm/table can be selected dynamically at run-time by a GUID field, "
			+ "input parameters are found by name going up in the data tree. "
			+ "Design-time selected algorithm is only for preview. It must have single output and no list inputs.")]
		[XmlAttribute]
		[DefaultValue(false)]
		public bool Dynamic
		{
			get => _vmdFacade.Dynamic;
			set => ModifyProperty( ref _vmdFacade.Dynamic, value, ModificationType.SchemaUpdateNeeded);
		}
		
		[EnabledFromVersion("20.0")]
		[Description("Read attributes attached to table keys - new output fields will be added next to the algorithm`s data structure.")]
		[XmlAttribute]
		[DefaultValue(false)]
		public bool ReadAttributes
		{
			get => _vmdFacade.ReadAttributes;
			set => ModifyProperty( ref _vmdFacade.ReadAttributes, value, ModificationType.SchemaUpdateNeeded);
		}

		private IRootedBso m_outputSchema => _vmdFacade.m_outputSchema;
		
		/// <summary>	Include input and output xml information in records. </summary>
		[XmlAttribute]
		[DefaultValue(false)]
		public bool AddInOutXml
		{
			get => _vmdFacade.AddInOutXml;
			set => ModifyProperty( ref _vmdFacade.AddInOutXml, value, ModificationType.SchemaUpdateNeeded);
		}

		protected override SimpleSchemaOperation Clone()
		{
			var jRes = (CallModelDesignerOp)base.Clone();
			// The facade is deep-cloned so the clone and the original keep separate schema and
			// version state.
			jRes._vmdFacade = _vmdFacade.Clone();
			return jRes;
		}
		
		#region fields, properties

		/// <summary>
		/// Both path lists are empty; the records this operation works on come from the schema path
		/// resolver in _EvalSchemaCore.
		/// </summary>
		protected override IEnumerable<SchemaPath> InputPathsV => Enumerable.Empty<SchemaPath>();

		protected override IEnumerable<SchemaPath> OutputPathsV => Enumerable.Empty<SchemaPath>();

		#endregion
		
		#region Evaluation

		protected override void EvalSchemaCore(SchemaSpec a_schema, BaseSchemaObject a_schemaObject, List<SchemaError> a_errors)
		{
			_EvalSchemaCore(a_schemaObject,  a_errors, false);
		}
		
		protected override void MarkChangesCore(SchemaSpec a_schema, BaseSchemaObject a_object)
		{
			base.MarkChangesCore(a_schema, a_object);
			AddMapInPlaceInfo( a_object, MapInPlaceNodeState.Mappend);
			// The annotation is marked as mapped first, and then the schema pass is repeated in
			// mark-only mode with no error list.
			_EvalSchemaCore(a_object, null, true);
		}

		private void _EvalSchemaCore(BaseSchemaObject a_schemaObject, List<SchemaError> a_errors, bool a_markOnly)
		{
			if (a_schemaObject == null)
				return;

			// When the resolver points at a field, its last segment is dropped so the operation
			// works on the record that holds the field.
			m_resolver = m_schemaPathResolver?.Target is FieldSpecF ? m_schemaPathResolver.TrimEnd(1) : m_schemaPathResolver;
			if (m_resolver == null)
				return;

			// A missing annotation is created with default values, so the version copy below
			// always has an annotation to read from.
			VmdInfo = VmdInfo ?? new ACallModelDesigner();

			// The annotation is written onto the schema object when only marking, or when the map
			// is not deeply preparing to run.
			if (a_markOnly || !MapInPlace.DeeplyPreparingToRun)
				a_schemaObject.SetAnnotation(VmdInfo, true);
			
			_vmdFacade.Version = VmdInfo.ModelVersion;
			// Links the annotation back to this operation.
			VmdInfo._operation = this;

			// Facade errors become SchemaErrors at this operation's path; in mark-only mode the
			// list is null, so they are dropped.
			_vmdFacade.ProcessSchema(a_schemaObject, e =>
				a_errors?.Add(new SchemaError(SchemaPath, e.Message, e.Status)));
			
		}
		
		public override void EvalRecord([NotNull] SchemaMapInPlace.Runner a_mappingThreadData)
		{
			// Fetches the per-runner state that CreateRunner built for this operation.
			var jRunner = a_mappingThreadData.GetRollbackData<Runner>(this);
			IReadOnlyList<DataRecord> jInputs = GetRecords(a_mappingThreadData, false);

			// The current record is re-tagged with the schema the facade expects after the map
			// before the algorithm runs on it.
			a_mappingThreadData.InputRecord.ForceSetSchema(_vmdFacade.m_schemaAfterMIP, false);
			var jRecord = jRunner._vmdFacadeRt.Run(jInputs, a_mappingThreadData.InputRecord);
			// The algorithm's output replaces the current record for the operations that follow.
			a_mappingThreadData.InputRecord = jRecord;
			
		}
		
		public bool TryEditAnnotation(BaseSchemaObject a_obj, AnnotationBase a_ann)
		{
			if (a_ann is ACallModelDesigner jVmdInfo)
			{
				VmdInfo = jVmdInfo;
				return true;
			}

			return false;
		}

		#endregion
		
		public class Runner : SchemaMapInPlace.IRollbackData, IDisposable
		{
			public new        CallModelDesignerOp Operation => (CallModelDesignerOp)base.Operation;
			internal VmdFacadeRt _vmdFacadeRt;

			public Runner(SchemaMapInPlace.Runner a_smipRunner, SimpleSchemaOperation a_operation) 
				: base(a_smipRunner, a_operation)
			{
				// The runtime facade here has no performance counter and discards every error
				// callback.
				_vmdFacadeRt = new VmdFacadeRt(Operation._vmdFacade, null, (data, descr) => { });
			}

			public void Dispose()
			{
				// Dropping the runtime facade makes later use of this Runner fail instead of
				// running with stale state.
				_vmdFacadeRt = null;
			}
		}

		public override SchemaMapInPlace.IRollbackData CreateRunner(SchemaMapInPlace.Runner a_runner)
		{
			return new Runner(a_runner, this);
		}

		public IRequiredSchemaCheck GetReqSchema(IServiceProvider a_services,  RecordSpecF a_rec)
		{
			return _vmdFacade.GetRequiredSchema();
		}
		
	}
	
}
