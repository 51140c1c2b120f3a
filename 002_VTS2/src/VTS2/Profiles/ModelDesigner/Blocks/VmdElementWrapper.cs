/*
 * Loads a model design's extended input and output XML schemas by id and turns each into a
 * RecordSpec tree rooted at "dane". Every node of both trees gets a description prefix, and
 * decision-table attributes can optionally be added as extra output fields. Load must succeed
 * before AttachDynamic, which maps the fields of the input schema's conditional records onto a
 * caller's data record by name. DeserializeXmlSchema clears the shared _dicUnnamedFields on every
 * call, so after Load it holds only the output schema's entries.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using BaseLib;
using RentaRel.archITekt.Core.Api.Algorithms;
using RentaRel.Framework;
using RentaRel.Framework.Data;
using VTS2.Base.Data;
using VTS2.Base.Data.SchemaRT;
using VTS2.Base.Data.Types;
using VTS2.Profiles.ModelDesigner.Properties;

namespace VTS2.Profiles.ModelDesigner.Blocks {
  public class VmdElementWrapper {
    public readonly Guid Id;
    /// <summary>
    /// Stays null unless Load is asked for attributes and the design manager supplies them. Load
    /// resets it to null each time.
    /// </summary>
    public List<FieldSpecF> Attributes;

    /// Full text of XML schema IN describing input data of model design for a given id
    public string inputSchemaText { get; private set; }
    /// Full text of XML schema OUT describing output data of model design for a given id
    public string outputSchemaText { get; private set; }

    public SchemaSpec inputSchema { get; private set; }
    public SchemaSpec outSchema { get; private set; }

    /// <summary>
    /// Keyed by the path of the containing record; each entry maps an EmptyName documentation value
    /// to the element name it replaced.
    /// </summary>
    internal Dictionary<SchemaPath, Dictionary<string, string>> _dicUnnamedFields = new Dictionary<SchemaPath, Dictionary<string, string>>();
    /// <summary>
    /// Stays null until AttachDynamic runs, and its non-null value blocks a second call. Unmapped
    /// fields add no resolver, so a list can be shorter than its record's Fields.
    /// </summary>
    internal Dictionary<SchemaPath, List<PathResolver>> _dynamicSrcResolvers;
    private List<SchemaPath> _errors;

    public VmdElementWrapper(Guid a_id) {
      Id = a_id;
    }

    /// <summary>
    /// Returns false when either schema text is null or empty; both texts are still stored in that
    /// case. Schema read errors reach a_msg as ERROR messages. A missing "dane" root throws from
    /// deserialization.
    /// </summary>
    public bool Load(bool a_withAttributes, Action<ValidationMsg> a_msg) {
      using (SimpleDataContextManager.ContinueScoped()) {
        IMdDesignManager tableManager = ObjectBuilder.GetInstance<IMdFacade>().CreateDesignManager();
        inputSchemaText = tableManager.GetExtendedInputSchema(Id);
        outputSchemaText = tableManager.GetExtendedOutputSchema(Id);

        if (string.IsNullOrEmpty(inputSchemaText) || string.IsNullOrEmpty(outputSchemaText)) {
          return false;
        }

        inputSchema = new SchemaSpec();
        inputSchema.RootRecord = DeserializeXmlSchema(inputSchemaText, (_, args) => a_msg(new ValidationMsg(ErrorStatus.ERROR, args.Message)));
        AddDescriptions(inputSchema.RootRecord, Resources.ModelDesignerBlock_ForceGetModelInputSchema_Wejście_MD__);

        outSchema = new SchemaSpec();
        outSchema.RootRecord = DeserializeXmlSchema(outputSchemaText, (_, args) => a_msg(new ValidationMsg(ErrorStatus.ERROR, args.Message)));
        AddDescriptions(outSchema.RootRecord, Resources.ModelDesignerBlock_CommentOutputFields__Wyjście_MD__);
        // Clearing this here keeps a reload without attributes from keeping a previous list.
        Attributes = null;

        if (a_withAttributes) {
          // Any exception here is discarded, so Attributes may stay null or hold only the
          // attributes added before the failure.
          try {
            TryAddAttributes(tableManager, outSchema.RootRecord);
          }
          catch { }
        }
        return true;
      }
    }

    /// <summary>
    /// Does nothing unless the manager also implements IMdTableDesignManager. Each attribute
    /// becomes an optional field carrying a fixed description and an AMdTableAttribute with its id
    /// and name.
    /// </summary>
    private void TryAddAttributes(IMdDesignManager a_mdDesignManager, RecordSpec a_outSchemaRootRecord) {
      IMdTableDesignManager tableDesignMgr = a_mdDesignManager as IMdTableDesignManager;
      if (tableDesignMgr == null) return;
      AttributeInfo[] attrInfos = tableDesignMgr.GetAttributes(Id);
      if (attrInfos == null) return;
      Attributes = new List<FieldSpecF>();
      foreach (AttributeInfo attrInfo in attrInfos) {
        FieldSpec fs = new FieldSpec(attrInfo.Name, GetMdAttributeType(attrInfo.Type));
        fs.Mandatory = false;
        Attributes.Add(fs.SetAnnotation(new ADescription("Output attribute from a decision table"))
          .SetAnnotation(new AMdTableAttribute(attrInfo.Id, attrInfo.Name)).FData);
      }
    }

    /// <summary>
    /// Runs case-insensitive substring checks in order and the first match wins. For example,
    /// "NumberPercent" matches "number" and becomes decimal. A name that matches nothing maps to
    /// string.
    /// </summary>
    private static Vts2Type GetMdAttributeType(string a_mdTypeName) {
      if(a_mdTypeName.IndexOf("bool", StringComparison.OrdinalIgnoreCase) >= 0)
        return Vts2Boolean.Sm_onlyInstance;
      else if(a_mdTypeName.IndexOf("dictionary", StringComparison.OrdinalIgnoreCase) >= 0)
        return Vts2Guid.Sm_onlyInstance;
      else if(a_mdTypeName.IndexOf("version", StringComparison.OrdinalIgnoreCase) >= 0)
        return Vts2Guid.Sm_onlyInstance;
      else if(a_mdTypeName.IndexOf("number", StringComparison.OrdinalIgnoreCase) >= 0)
        return Vts2Decimal.Sm_unknownSizeType;
      else if(a_mdTypeName.IndexOf("percent", StringComparison.OrdinalIgnoreCase) >= 0)
        return Vts2Decimal.Sm_unknownSizeType;
      return Vts2String.InstanceUnknownSize;
    }

    /// <summary>
    /// Expects a top-level element named "dane". The particles of its complex content become
    /// children of a new mandatory "dane" record. Content that is not a group yields an empty
    /// record.
    /// </summary>
    internal RecordSpec DeserializeXmlSchema(string a_xmlSchemaTxt, ValidationEventHandler a_onError) {
      XmlSchema xsdSchema = XmlSchema.Read(new StringReader(a_xmlSchemaTxt), a_onError);

      // Compiling fills in ElementSchemaType and its TypeCode, which the type mapping below reads.
      if (!xsdSchema.IsCompiled) {
        XmlSchemaSet schemas = new XmlSchemaSet();
        schemas.Add(xsdSchema);
        schemas.Compile();
      }
      _dicUnnamedFields.Clear();
      RecordSpec vtsInputSchema = new RecordSpec(null, "dane") { Mandatory = true };

      XmlSchemaElement schemaElement = xsdSchema.Items.OfType<XmlSchemaElement>().FirstOrDefault(e => e.Name=="dane");

      if (schemaElement==null)
        throw new InvalidOperationException(Resources.ModelDesignerBlock_GetSchema_NoRootElementNamed_Dane);

      XmlSchemaGroupBase seq = (schemaElement.ElementSchemaType as XmlSchemaComplexType)?.ContentTypeParticle as XmlSchemaGroupBase;
      if (seq!=null) {
        foreach (XmlSchemaObject so in seq.Items) {
          // Each item of the group must be an XmlSchemaElement, because the cast fails for any
          // other particle.
          CreateSchema((XmlSchemaElement)so, vtsInputSchema, _dicUnnamedFields);
        }
      }
      return vtsInputSchema;
    }

    /// <summary>
    /// Requires a successful Load and allows one call per instance. Technical records get no
    /// resolver list. All failures are collected before the throw, so the message lists every
    /// unmapped path.
    /// </summary>
    public void AttachDynamic(RecordSpec a_dataRs) {
      if (inputSchema == null)
        throw new InvalidOperationException("VmdElementWrapper not Loaded");
      if (_dynamicSrcResolvers != null)
        throw new InvalidOperationException("VmdElementWrapper.AttachDynamic alread called");

      _dynamicSrcResolvers = new Dictionary<SchemaPath, List<PathResolver>>();
      _errors = new List<SchemaPath>();
      inputSchema.RootRecord.DFS_conditionalRecsOnly(a_mdInputRs => {
        if (a_mdInputRs.IsTechnical)
          return false;
        List<PathResolver> resList = _dynamicSrcResolvers[a_mdInputRs.PathFromRoot()] = new List<PathResolver>();
        foreach (FieldSpec f in a_mdInputRs.Fields) {
          FieldSpec fs = FindInRecordOrParents(a_dataRs, f);
          if (fs != null)
            resList.Add(a_dataRs.TryResolvePath(fs.PathFrom(a_dataRs)));
          else
            _errors.Add(f.PathFromRoot());
        }
        return true;
      });
      if (_errors.Count > 0) {
        throw new InvalidOperationException(
          $"Cannot map input fields for table '{Id}': {string.Join(", ", _errors.Select(p => p.ToString(false)))}"
        );
      }
    }

    /// <summary>
    /// Searches by name up the parent chain. For example, a field "x" that is missing in r but
    /// present in r.ParentRecord returns the parent's field. Reaching past the root returns null.
    /// </summary>
    internal static FieldSpec FindInRecordOrParents(RecordSpec r, FieldSpec f) {
      if (r == null)
        return null;
      return r.Fields[f.Name] ?? FindInRecordOrParents(r.ParentRecord, f);
    }

    /// <summary>
    /// Simple XSD types become fields of recSpec. Every other type code, including complex types,
    /// becomes a child record that is Multiple when maxOccurs is "unbounded". Nested content is
    /// built recursively.
    /// </summary>
    private static void CreateSchema(XmlSchemaElement schemaElement, RecordSpec recSpec, Dictionary<SchemaPath, Dictionary<string, string>> dicUnnamedFields) {
      RecordSpec newRec = null;
      Vts2Type vType = null;
      XmlSchemaType eType = schemaElement.ElementSchemaType;

      if (eType.TypeCode == XmlTypeCode.DateTime)
        vType = Vts2DateTime.Sm_onlyInstance;
      else if (eType.TypeCode == XmlTypeCode.Date)
        vType = Vts2DateTime.Sm_dateOnly;
      else if (eType.TypeCode == XmlTypeCode.Decimal || eType.TypeCode == XmlTypeCode.Float || eType.TypeCode == XmlTypeCode.Double
               || (eType.TypeCode >= XmlTypeCode.Integer && eType.TypeCode <= XmlTypeCode.PositiveInteger))
        vType = Vts2Decimal.Sm_unknownSizeType;
      else if (eType.TypeCode == XmlTypeCode.Boolean)
        vType = Vts2Boolean.Sm_onlyInstance;
      else if (eType.TypeCode == XmlTypeCode.String) {
        // Only the type's own name and its direct base name are checked for "guid".
        if (eType.Name == "guid" || eType.BaseXmlSchemaType?.Name == "guid")
          vType = Vts2Guid.Sm_onlyInstance;
        else
          vType = Vts2String.InstanceUnknownSize;
      }
      else {
        newRec = new RecordSpec(null, schemaElement.Name) {
          Mandatory = false,
          Multiple = schemaElement.MaxOccursString == "unbounded"
        };
      }

      if (vType != null) {
        FieldSpec newField = new FieldSpec(null, schemaElement.Name) {
          Mandatory = false,
          Type = vType
        };

        // With an EmptyName annotation, FieldName takes the annotation value and the pair is
        // recorded under the parent record's path. A repeated value in the same record makes
        // Dictionary.Add throw.
        string fromToUnnamed = UnnamedField(schemaElement);
        if (!string.IsNullOrEmpty(fromToUnnamed)) {
          AddToUnnamed(recSpec, dicUnnamedFields, fromToUnnamed, newField.Name);
          newField.FieldName = fromToUnnamed;
        }

        recSpec.AddChild(newField);
      }
      else {
        recSpec?.AddChild(newRec);
        if (schemaElement.ElementSchemaType is XmlSchemaComplexType complexType && complexType.ContentTypeParticle is XmlSchemaGroupBase group) {
          // A complex type's sequence, choice or all is walked as its child elements; empty content
          // adds none.
          foreach (XmlSchemaObject so in group.Items) {
            CreateSchema((XmlSchemaElement)so, newRec, dicUnnamedFields);
          }
        }
      }
    }

    private static void AddToUnnamed(RecordSpec recSpec, Dictionary<SchemaPath, Dictionary<string, string>> dicUnnamedFields, string aFrom, string aTo) {
      dicUnnamedFields.GetOrAdd(recSpec.PathFromRoot(), k => new Dictionary<string, string>()).Add(aFrom, aTo);
    }

    /// <summary>
    /// Returns the first markup node's value from the first documentation whose Source is
    /// "EmptyName". Returns null when there is no annotation.
    /// </summary>
    private static string UnnamedField(XmlSchemaElement schemaElement) {
      if (schemaElement == null)
        return null;
      XmlSchemaAnnotation a = schemaElement.Annotation;
      if (a == null)
        return null;
      return a.Items.OfType<XmlSchemaDocumentation>().Where(d => d.Source == "EmptyName").Select(d => d.Markup[0].Value).FirstOrDefault();
    }

    /// <summary>
    /// Sets each visited node's description to the prefix plus its old description. For example,
    /// prefix "P " and old description "Amount" give "P Amount", and a node without one gets "P ".
    /// Trees are newly built on each Load, so prefixes don't pile up.
    /// </summary>
    private static void AddDescriptions(RecordSpec root, string a_descrPrefix) {
      root.DFS(a_o => {
        ADescription descr = a_o.GetAnnotation<ADescription>();
        string innerDescr = descr == null ? "" : descr.Value;
        innerDescr = a_descrPrefix + innerDescr;
        a_o.SetAnnotation(new ADescription(innerDescr));
      });
    }
  }

  /// <summary>
  /// Links an attribute field to its decision-table attribute. Id and AttributeName serialize as
  /// XML attributes, and the parameterless constructor lets XmlSerializer create instances.
  /// </summary>
  [DisplayName("Table attribute")]
  public class AMdTableAttribute : AnnotationBase {
    [System.Xml.Serialization.XmlAttribute]
    public Guid Id;
    [System.Xml.Serialization.XmlAttribute]
    public string AttributeName;
    public AMdTableAttribute() { }
    public AMdTableAttribute(Guid a_id, string a_name) {
      Id = a_id;
      AttributeName = a_name;
    }
  }
}
