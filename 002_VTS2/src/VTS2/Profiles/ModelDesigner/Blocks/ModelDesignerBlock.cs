/*
 * Turns a Model Designer algorithm version into a pipeline block: records arriving on Input are
 * reshaped by an in-place schema map, the records under RootPath are fed to the algorithm, and the
 * result goes out on Output. At design time, GetOutputSchema evaluates the map on the input schema
 * and resolves RootPath. It then lets the VmdFacade derive the output schema and stores the path
 * resolver that the runtime uses. Most settings are stored in the shared VmdFacade, which Clone
 * copies. At run time, InitProcessing creates one ThreadData per thread, InitThread must run
 * before ProcessData, and each ThreadData wraps the facade in its own VmdFacadeRt.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using BaseLib;
using JetBrains.Annotations;
using VSoft.archITekt.Core.VersionServer.ComponentModel;
using VSoft.VersionServer;
using VTS2.Base;
using VTS2.Base.Data;
using VTS2.Base.Data.Map;
using VTS2.Base.Data.Query;
using VTS2.Base.Data.SchemaRT;
using VTS2.Base.Utilities;
using VTS2.Core.Blocks;
using VTS2.Core.Links;
using VTS2.Profiles.Blocks;
using VTS2.Profiles.ModelDesigner.Utils;
using Resources = VTS2.Profiles.ModelDesigner.Properties.Resources;

namespace VTS2.Profiles.ModelDesigner.Blocks
{
/// <summary>	Model designer block. </summary>
// #port-Wejscie
// #port-Wyjscie
// #shape-model
	[ResDescription(nameof(Resources.ModelDesigner_Desc))]
	[ResDisplayName(nameof(Resources.ModelDesigner_DispName))]
	[System.ComponentModel.Design.HelpKeyword("uruchom_algorytm")]
	public class ModelDesignerBlock : BaseBlock, Core.Blocks.IContainSchemaMapInPlace
	{
		[PortInfo(PortInfoAttribute.IO.Input)]
		[XmlIgnore]
		public LinkPort Input;
		
		[PortInfo(PortInfoAttribute.IO.Output)]
		[XmlIgnore]
		public LinkPort Output;

		public SchemaMapInPlace MapInPlace = new SchemaMapInPlace(new SchemaSpec());

		SchemaMapInPlace IContainSchemaMapInPlace.MapInPlace => MapInPlace;

		bool? IContainSchemaMapInPlace.GreedyValidation { get; set; }

		[XmlIgnore]
		[Browsable(false)]
		public VmdFacade _vmdFacade = new VmdFacade();
		
		private PathResolver m_mdInputResolver;

		/// <summary>
		/// Runs once per type, before any instance is created, so Model Designer dependencies are
		/// registered before any schema or version is touched.
		/// </summary>
		static ModelDesignerBlock()
		{
			Module.RegisterMdDependencies();
		}

		/// <summary>
		/// Queries coming in on Input are given the query schema that Output reports.
		/// </summary>
		public IRootedBso  Input_GetQuerySchema() => Output.GetQuerySchema();
		public IRootedBso Output_GetRecordSchema() => GetOutputSchema();

		public override IRootedBso ErrorOutput_GetRecordSchema()
		{
			base.ErrorOutput_GetRecordSchema();
			// The error schema covers every port schema plus the schema the facade holds after the
			// in-place map.
			return FabricateErrorSchema(PortSchemas.Concat(new[] { _vmdFacade.m_schemaAfterMIP }).ToArray());
		}
		#region miary, settings

		[XmlElement]
		[Browsable(false)]
		public string CachedFullSchema
		{
			get => _vmdFacade.CachedFullSchema;
			set => _vmdFacade.CachedFullSchema = value;
		}
		
		/// <summary>Schema of the actual algorithm`s output data - before MIP.</summary>
		[XmlElement]
		[Browsable(false)]
		public SchemaSpec ModelInputSchemaCache
		{
			get => _vmdFacade.VmdInputSchema;
			set => _vmdFacade.VmdInputSchema = value;
		}

		[ResDescription(nameof(Resources.ModelDesigner_ModelVerisionForDisplay_Desc))]
		[ResDisplayName(nameof(Resources.ModelDesigner_ModelVerisionForDisplay_DispName))]
		[Category("Model Designer")]
		[Editor("VSoft.archITekt.VersionServer.Design.VersionUITypeEditor,VSoft.archITekt.VersionServer", typeof(UITypeEditor))]
		[VersionFilter(typeof(TypeFilterProvider), "Model", "Table", "algorithm")]
		[XmlIgnore]
		public VersionId ModelVerisionForDisplay
		{
			// The editor shows the facade's current version id; the setter looks the version up by
			// id, using Guid.Empty when null is assigned, and resets the facade to it.
			get => new VersionId(_vmdFacade.Version.Id);
			set => _vmdFacade.ResetVersion(VsInfo.GetWithName(value?.Id ?? Guid.Empty));
		}

		[XmlAttribute]
		[Browsable(false)]
		public Guid CurrentVersionID
		{
			get => _vmdFacade.Version.Id;
			set => _vmdFacade.Version = _vmdFacade.Version.DeserializedId(value);
		}

		[XmlAttribute]
		[Browsable(false)]
		public string CurrentVersionName
		{
			get => _vmdFacade.Version.Path;
			set => _vmdFacade.Version = _vmdFacade.Version.DeserializedPath(value);
		}

		[XmlElement("ModelVersion")]
		[Browsable(false)]
		public BackwardsCompatibleVersionInfo XmlVersionInfo
		{
			get => new BackwardsCompatibleVersionInfo(_vmdFacade.Version.Id);
			// A null element gives Guid.Empty and a null path; otherwise both the id and the name
			// from the stored version info are applied to the facade version.
			set => _vmdFacade.Version = _vmdFacade.Version.DeserializedId(value?.VersionId ?? Guid.Empty).DeserializedPath(value?.ModelVersionInfo?.Name);
		}

		/// <summary>	Include input and output xml information in records. </summary>
		[XmlAttribute]
		[DefaultValue(false)]
		public bool AddInOutXml
		{
			get => _vmdFacade.AddInOutXml;
			set => ModifyProperty( ref _vmdFacade.AddInOutXml, value);
		}

		private string m_strRootPath = "\\";
		[ResDescription(nameof(Resources.ModelDesigner_RootPath_Desc))]
		[ResDisplayName(nameof(Resources.ModelDesigner_RootPath_DispName))]
		[XmlAttribute("RootPath")]

		public string RootPathXml
		{
			// A blank or whitespace value is replaced by "\\" and stored back, so serialization
			// never writes an empty root.
			get => !string.IsNullOrWhiteSpace(m_strRootPath) ? m_strRootPath : m_strRootPath="\\";
			set
			{
				ModifyProperty( ref m_strRootPath, value);
				// Drops the cached SchemaPath so the next read of RootPath parses the new string.
				_rootPathSp = null;
			}
		}

		private SchemaPath _rootPathSp = null;
		/// <summary>
		/// Parsed lazily and cached until RootPathXml is set again; a blank string maps to
		/// SchemaPath.Root.
		/// </summary>
		[Browsable(false)]
		public SchemaPath RootPath => _rootPathSp ?? (_rootPathSp = string.IsNullOrWhiteSpace(m_strRootPath) ? SchemaPath.Root : new SchemaPath(m_strRootPath, true));

		[ResDescription(nameof(Resources.ModelDesigner_ConversionPolicyName_Desc))]
		[ResDisplayName(nameof(Resources.ModelDesigner_ConversionPolicyName_DispName))]
		[XmlIgnore]
		[Category("MAP")]
		[DefaultValue("")]
		[TypeConverter("VTS2.Core.Designer.Utils.ConversionPolicyNameTypeConverter, VTS2.Core.Designer")]
		public string ConversionPolicyName
		{
			get => MapInPlace.ConversionPolicyName;
			set
			{
				// The package is flagged modified only when the policy name actually changes; the
				// value is assigned either way.
				if (MapInPlace.ConversionPolicyName != value)
					Package.SetModified(this, false);
				MapInPlace.ConversionPolicyName = value;
			}
		}

		/// <summary>
		/// Konstruktor bezparametrowy.
		/// </summary>
		public ModelDesignerBlock()
		{
		}
		#endregion miary, settings
		
		#region IThreadDataStore Members

		private ThreadDataStore<ThreadData, ModelDesignerBlock> m_threadDatas;

		protected override void InitProcessing()
		{
			// One store per processing run; ThreadRunners exposes it and InitProcessingThread
			// indexes it by thread context.
			m_threadDatas = new ThreadDataStore<ThreadData, ModelDesignerBlock>( this);
		}

		public override IThreadDataStore<BlockRunner> ThreadRunners => m_threadDatas;

		#endregion

		#region private methods

		protected override void InitProcessingThread( RuntimeThreadContext a_context)
		{
			m_threadDatas[a_context].InitThread();
		}
		
		#endregion private methods

		#region IProcessData Members
		protected override bool ProcessData(LinkPort a_caller, QueryRecord a_what, RuntimeThreadContext a_context)
		{
			// Record processing happens in ThreadData.ProcessData; this block-level override
			// throws if it is called.
			throw new NotImplementedException("Moved to ThreadData");
		}
		#endregion IProcessData Members

		public override void AfterDeserialization(PackageContext a_context)
		{
			base.AfterDeserialization(a_context);

			if (a_context == null)
				return;

			// Only runs when a package context is given; a null context returns right after the
			// base call.
			FixInBlock(MapInPlace);
		}

		protected override BaseBlock Clone() 
		{
			var jRes = (ModelDesignerBlock)base.Clone();
			// The clone must rebuild its resolver from its own schema, so the copied one is
			// cleared; the map and the facade are deep-cloned so the copies share no state.
			jRes.m_mdInputResolver = null;
			jRes.MapInPlace        = MapInPlace.Clone();
			jRes._vmdFacade        = _vmdFacade.Clone();
			return jRes;
		}

		#region private methods
		[PublicAPI]
		public void ReloadSchema()
		{
			// Forces a reload of the full version schema, sending failures to the block's error
			// list.
			_vmdFacade.LoadFullVersionSchema(true, AddError);
		}
		
		private IRootedBso GetOutputSchema()
		{
			// With no input schema there is nothing to map, so the output schema is null as well.
			var jInput = Input.GetRecordSchema();
			if (jInput == null)
				return null;
			MapInPlace.GreedyValidation = Package.GreedyValidation ?? false;
			MapInPlace.Name = Name;
			var jErrors = new List<SchemaError>();
			// The input schema is wrapped in a new schema before mapping, and mapping errors are
			// collected and then added under one message prefix.
			var jSchemaAfterMapInPlace = MapInPlace.EvalSchema(false, jInput.WrapInNewSchema(), jErrors, Package.IsRunning, CancellationToken.None);
			MapInPlace.Forget2DOutputInRt();
			AddErrors(jErrors, Resources.ModelDesignerBlock_GetOutputSchema_Mapowanie__);

			RecordSpec jRecord;

			try
			{
				// RootPath picks the record inside the mapped schema that becomes the algorithm
				// input; for example, the default "\\" selects the entry record itself.
				jRecord = jSchemaAfterMapInPlace.EntryRecord.ResolveRecord(RootPath);
			}
			catch (PathResolveException e)
			{
				AddError(Resources.ModelDesignerBlock_GetOutputSchema_Błędnie_podany_korzeń_danych_przekazywanych_do_Model_Designera__ + RootPath + " - " + e);
				// On a bad root path the error is reported and the unmapped input schema is passed
				// downstream unchanged.
				return jInput;
			}

			var jMdOutputSchema = _vmdFacade.ProcessSchema(jRecord, AddError);

			// If the facade cannot build an output schema, the mapped schema goes out instead and
			// no input resolver is stored.
			if (jMdOutputSchema == null)
				return jSchemaAfterMapInPlace.SetRuntime().EntryRecord;

			// ThreadData.ProcessData uses this resolver to pull the algorithm input records out of
			// each mapped data record; it is set only on this success path.
			m_mdInputResolver = MapInPlace.OutputSchemaRt.ResolvePath1d(RootPath);

			return _vmdFacade.m_outputSchema.SetRuntime();
		}

		public override IEnumerable<RuntimeSchemeChange> GetRuntimeSchemeChanges(BaseBlock a_designerBlock)
		{
			var jRt = (ModelDesignerBlock) a_designerBlock;
			// Returns null when either block lacks an output schema, and also when comparing the
			// two roots gives no changes.
			if (jRt._vmdFacade.m_outputSchema == null || _vmdFacade.m_outputSchema == null)
				return null;
			var jRes = _GetRuntimeSchemeChanges(jRt._vmdFacade.m_outputSchema.Root, _vmdFacade.m_outputSchema.Root);
			if (!jRes.Any())
				return null;
			return jRes;
		}

		public override void RefreshSchemeFromRuntime(BaseBlock aRuntimeBlock)
		{
			var jRt = (ModelDesignerBlock)aRuntimeBlock;
			CachedFullSchema = jRt.CachedFullSchema;
			ModelInputSchemaCache = jRt.ModelInputSchemaCache;
			// After copying both schema caches from the runtime block, the output schema is
			// rebuilt so the resolver and the output schema match them.
			GetOutputSchema();
			Modified( true);
		}

		public override IEnumerable<object> GetReferences()
		{
			// A version is reported as a reference only when its id is not Guid.Empty.
			return _vmdFacade.Version.Id != Guid.Empty ? new object[]{_vmdFacade.Version.Id } : Enumerable.Empty<object>();
		}

		#endregion private methods
		public class BackwardsCompatibleVersionInfo
		{
			public BackwardsCompatibleVersionInfo()
			{
				ModelVersionInfo = new VSoft.archITekt.Core.Api.Algorithms.VersionInfo();
			}

			public BackwardsCompatibleVersionInfo(Guid a_modelVersion)
			{
				ModelVersionInfo = new VSoft.archITekt.Core.Api.Algorithms.VersionInfo { VersionId = a_modelVersion};
			}

			public VSoft.archITekt.Core.Api.Algorithms.VersionInfo ModelVersionInfo { get; set; }
			public Guid VersionId
			{
				get => ModelVersionInfo.VersionId;
				set => ModelVersionInfo.VersionId = value;
			}

			public DateTime LastCheckedIn
			{
				get => ModelVersionInfo.LastCheckedIn; 
				set => ModelVersionInfo.LastCheckedIn = value;
			}

		}

		#region ThreadData

		/// <summary>
		/// 	Thread data is bound to a single data processing thread. Each runtime thread has it's own instance of ThreadData.
		/// </summary>
		public class ThreadData : BlockRunner<ModelDesignerBlock>, SchemaMapInPlace.IMappingThreadData
		{
			private VmdFacadeRt           _vmdFacadeRt;
			private TimeStat2 PerfCounter;
			private IBlockLinkRunner Input;
			private IBlockLinkRunner Output;
			
			#region IThreadData Members
			
			/// <summary>	Initialize and process run-time data for the data processing thread. </summary>
			public void InitThread()
			{
				// The map runner receives this ThreadData as its mapping thread data, which is how
				// MapInPlace.EvalData reads InputRecord later.
				SmipRunner = new SchemaMapInPlace.Runner(Parent.MapInPlace, this, Parent.MapInPlace_ValidationErrorAdded, Parent.DictRepo);
				// The timer is named after the block and the algorithm version path and is handed
				// to the runtime facade.
				PerfCounter = ThreadContext.Measurements.GetStoppedTs($"{Parent.Name} - Algorithm: {Parent._vmdFacade.Version.Path}");
				_vmdFacadeRt = new VmdFacadeRt(Parent._vmdFacade, PerfCounter, Error);
			}

			#endregion IThreadData Members

			protected override bool ProcessData(IBlockLinkRunner a_callerRunner, LinkPort a_caller, QueryRecord a_what)
			{
				var jInputData = Input.GetData(a_what);
				// No record: processing continues unless the input has reached end of file.
				if (jInputData == null)
					return !Input.IsInputEof();
				InputRecord = jInputData;

				// Reads the InputRecord that was just set through this thread data; a null result
				// means mapping failed, which is reported while processing goes on.
				var jData = Parent.MapInPlace.EvalData(this);
				if (jData == null)
				{
					Parent.ReportInputMappingError(ThreadContext, Errors);
					return true;
				}

				// Without a resolver, which happens when the output schema fell back, the
				// algorithm gets an empty input list together with the mapped record.
				var jInputRecords = Parent.m_mdInputResolver != null? jData.ResolveRecords(Parent.m_mdInputResolver) : new List<DataRecord>();

				var jOutput = _vmdFacadeRt.Run(jInputRecords, jData);
				
				Output.PutData( jOutput);
				return true;
			}

			private void Error(DataRecord a_record, ErrorDescr a_descr) 
				=> Parent.ReportError(ThreadContext, a_record, a_descr.SetLevel(Block.EffectiveExceptionLevel).Yield().ToArray());
		}
		#endregion ThreadData
	}
}
