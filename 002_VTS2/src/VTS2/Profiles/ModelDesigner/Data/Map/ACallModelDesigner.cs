/*
 * Annotation that records which model version a mapping call targets, plus an AddInOutXml flag.
 * Its only state besides that flag is ModelVersion. ModelVerisionForDisplay and SelectedValue
 * expose it to editors, while CurrentVersionID and CurrentVersionName are the XML attributes that
 * carry it through serialization. GetAllowedValues offers the versions filtered by "Model",
 * "Table" and "algorithm", the same filter the display editor uses. Equality looks only at the
 * version id. The required-schema query is passed on to the underlying operation.
 */
using Resources = VTS2.Profiles.ModelDesigner.Properties.Resources;
using System;
using System.Drawing.Design;
using System.Linq;
using System.Xml.Serialization;
using System.ComponentModel;
using VSoft.archITekt.Core.Annotations;
using VSoft.archITekt.Core.VersionServer.ComponentModel;
using VSoft.VersionServer;
using VTS2.Base.Data;
using VTS2.Base.Data.Map;
using VTS2.Base.Ui;
using VTS2.Base.Utilities;
using VTS2.Profiles.ModelDesigner.Utils;
using VTS2.Base.Data.RequiredSchema;
using VTS2.Base.Data.SchemaRT;

namespace VTS2.Profiles.ModelDesigner.Data.Map
{
	[ResDisplayName( "ACallModelDesigner_Descr" )]
	[Category( "archITekt" )]
	[AnnotationUsage( AnnotationUsage.VirtualMemberComment,
		IsIoOperation = false,
		ComputesValue = true )]
	public class ACallModelDesigner : ModificationNotifyAnnotation, IEquatable<ACallModelDesigner>, IListableAnnotation, IRequiredSchemaProvider
	{
		private bool _addInOutXml;
		[XmlIgnore]
		[Browsable( false )]
		public VsInfo ModelVersion = VsInfo.Empty; // model definition version
		public override bool Propagate => false;

		[XmlAttribute]
		[DefaultValue( false )]
		public bool AddInOutXml
		{
			get => _addInOutXml;
			set => ModifyProperty( ref _addInOutXml, value, ModificationType.Other );
		}

		[Editor( "VSoft.archITekt.VersionServer.Design.VersionUITypeEditor,VSoft.archITekt.VersionServer", typeof( UITypeEditor ) )]
		[VersionFilter( typeof( TypeFilterProvider ), "Model", "Table", "algorithm" )]
		[Category( "Model Designer" )]
		[ResDescription("ModelDesigner_ModelVerisionForDisplay_Desc")]
		[ResDisplayName("ModelDesigner_ModelVerisionForDisplay_DispName")]
		[XmlIgnore]
		public VersionId ModelVerisionForDisplay
		{
			get => new VersionId( ModelVersion.Id );
			// A null selection becomes a version with Guid.Empty as its id.
			set => ModelVersion = VsInfo.GetWithName( value?.Id ?? Guid.Empty );
		}

		[XmlAttribute]
		[Browsable( false )]
		public Guid CurrentVersionID
		{
			get => ModelVersion.Id;
			// Builds the new value from the current ModelVersion, so the id and path attributes
			// read from XML both land on the same version value.
			set => ModelVersion = ModelVersion.DeserializedId( value );
		}

		[XmlAttribute]
		[Browsable( false )]
		[DefaultValue( null )]
		public string CurrentVersionName
		{
			get => ModelVersion.Path;
			// Like the id setter, this derives from the current ModelVersion rather than replacing
			// it outright.
			set => ModelVersion = ModelVersion.DeserializedPath( value );
		}

		object[] IListableAnnotation.GetAllowedValues( BaseSchemaObject a_schemaObject, IServiceProvider a_serviceProvider )
		{
			var vsNamingSvc = VsInfo.GetVsService();
			// With no version service available this returns null rather than an empty list.
			return vsNamingSvc == null ?
					null :
					vsNamingSvc.GetAvailableVersions( "Model", "Table", "algorithm" ).Cast<object>().ToArray();
		}

		[XmlIgnore]
		[Browsable( false )]
		public object SelectedValue
		{
			get => ModelVersion;
			set
			{
				var vsInfo = value as VsInfo;
				// Values that are not a VsInfo, including null, are ignored and keep the current
				// version.
				if (vsInfo == null) return;

				// The value is replaced only when the id differs, so a selection with the same id
				// but another path keeps the existing instance.
				if(ModelVersion?.Id != vsInfo.Id)
				{
					ModelVersion = vsInfo;
				}
			}
		}

		/// <summary>
		/// Only version ids are compared, so AddInOutXml is ignored; a null argument gives false.
		/// </summary>
		public bool Equals( ACallModelDesigner other )
		{
			Guid? otherID = other?.CurrentVersionID;
			Guid thisID = CurrentVersionID;
			if( otherID == null ) return false;

			return otherID.Value == thisID;
		}

		public IRequiredSchemaCheck GetReqSchema(IServiceProvider a_services, RecordSpecF a_rec)
		{
			// Returns null when the operation is missing or is not a CallModelDesignerOp.
			var op = _operation as CallModelDesignerOp;
			return op?.GetReqSchema(a_services, a_rec);
		}
	}
}
