using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Schema;
using BaseLib.Collections;
using RentaRel.VersionServer.VersionSelectors;
using VTS2.Base.Data;
using VTS2.Base.Data.Map;
using VTS2.Base.Data.RequiredSchema;
using VTS2.Base.Data.SchemaRT;
using VTS2.Base.Data.Types;
using VTS2.Base.Utilities;
using VTS2.Profiles.ModelDesigner.Utils;
using CoreApi = RentaRel.archITekt.Core.Api;
using BaseUtils = VTS2.Base.Utils;

namespace VTS2.Profiles.ModelDesigner.Blocks
{
    public class VmdFacade
    {
        internal const string _XML_FLD_IN = "Xml_Input";
        internal const string _XML_FLD_OUT = "Xml_Output";
        public string CachedFullSchema;
        public SchemaSpec VmdInputSchema;
        public SchemaSpec VmdOutputSchema;

        public VsInfo Version = new VsInfo(Guid.Empty);

        internal CoreApi.Algorithms.Selectors.IVersionSelector _versionSelector = new CoreApi.Algorithms.Selectors.DateVersionSelector(BaseUtils.DateTimeAppNow);

        /// <summary>
        /// Root of Designer's schema after PrepareBlock (we then copy it and pass to output schema arch-tree?)
        /// </summary>
        internal RecordSpec _vmdRoot = null;

        /// <summary>
        /// Preliminary get/call wrapper for the design- and test-time. Null if input cached and wrapper not needed
        /// </summary>
        internal VmdElementWrapper _designtimeWrapper = null;

        internal Dictionary<Guid, VmdElementWrapper> _dynamicWrappers = null;

        public bool AddInOutXml;
        public bool Dynamic;

        public bool ReadAttributes;

        public FieldSpecF DynamicAlgoIdField;

        /// <summary>
        /// This shared instance is frozen. It is added to schemas only through
        /// FieldSpec.CreateMutable copies.
        /// </summary>
        private static readonly FieldSpecF Sm_dynamicTableId = new FieldSpecF("DecisionTableId") { Type = Vts2Guid.Sm_onlyInstance, Mandatory = false }.SetAnnotation(new ADescription("ID of a decision table, to be resolved at run-time."), clone: true).GetFrozen();

        internal FieldSpecF _xmlMappedIn,
                            _xmlOutIn,
                            _xmlOut;

        internal IRootedBso m_schemaAfterMIP = null;

        /// <summary>
        /// MIP "merged" output schema. We keep a reference to this one as we accessed and fixed its form already
        /// </summary>
        internal IRootedBso m_outputSchema;

        internal RecordSpecF m_vmdOutputRec = null;

        public SchemaPath SingleOutputMd = null;
        public FieldSpecF SingleOutputMdField = null;
        public FieldSpecF SingleOutputVts = null;

        /// <summary>
        /// Clears the cached wrapper and schemas so that the next load reads the new version.
        /// </summary>
        public void ResetVersion(VsInfo a_version)
        {
            Version = a_version;
            _designtimeWrapper = null;
            CachedFullSchema = null;
            VmdInputSchema = null;
        }

        /// <summary>
        /// Builds the output schema for the model block: mounts the chosen model version at
        /// a_vmdBso, checks the input tree, merges the model output into the record and adds the
        /// optional XML and dynamic-id fields. Returns null when no version schema could be loaded.
        /// Problems are reported through a_error, not thrown.
        /// </summary>
        public SchemaSpec ProcessSchema(BaseSchemaObject a_vmdBso, Action<ValidationMsg> a_error)
        {
            var vmdMountRec = a_vmdBso as RecordSpec ?? a_vmdBso.ParentRecord;
            var vmdMountField = a_vmdBso as FieldSpec;

            _xmlMappedIn = null;
            if (AddInOutXml)
            {
                _xmlMappedIn = vmdMountRec.AddChild(new FieldSpec(name: _XML_FLD_IN.NextUniqName(f => f.Name, vmdMountRec.Fields)) { Mandatory = false }.SetAnnotation(ATechnical.UserTechnicalAnnotation, clone: true)).FData;
            }

            // Only the id is known, so the version is looked up again by id to get its path.
            if (string.IsNullOrWhiteSpace(this.Version.Path) && Guid.Empty != Version.Id)
            {
                Version = VsInfo.GetWithName(Version.Id);
            }

            // This sets _designtimeWrapper, VmdInputSchema and VmdOutputSchema, which the steps
            // below read. The early return on an empty CachedFullSchema keeps them from running
            // without a loaded version.
            LoadFullVersionSchema(false, a_error);

            if (string.IsNullOrEmpty(CachedFullSchema))
            {
                a_error.Invoke(new ValidationMsg(ErrorStatus.Error,
                    Properties.Resources.ModelDesignerBlock_GetOutputSchema_Nie_udało_sie_pobrać_wybranej_wersji_modelu__Możliwe__że_model_nie_ma_żadnej_wersji_aktualnej_w_tym_dniu_));
                return null;
            }

            var isSubtree = ValidateRootRecordTreeContainsInputTree(vmdMountRec, out var missingInVmdPaths);
            if (!missingInVmdPaths.IsEmpty() && !Dynamic)
            {
                a_error.Invoke(new ValidationMsg(ErrorStatus.Error, string.Format(
                    Properties.Resources.ModelDesignerBlock_Drzewo_zaczynające_się_w_korzeniu_nie_zawiera_elementu_schemy_wejściowej__,
                    string.Join(", ", missingInVmdPaths.Select(p => p.ToString(false))))));
            }
            // hopefully useless, but let's assure self-consistency
            vmdMountRec.Schema.RootRecord.FData.SetRuntime();
            // This snapshot is taken before the model output and the XML fields are merged in. The
            // one at m_outputSchema is taken afterwards.
            m_schemaAfterMIP = vmdMountRec.Schema.EntryAsIrb1D();

            var vmdSch = vmdMountRec.Schema;
            // The path is taken before any fields are added, so it can be resolved again in the
            // rebuilt output snapshot further down.
            SchemaPath relPathVmdRec = vmdMountRec.PathFrom(vmdSch.EntryRecord);

            var schemaForOutput = _designtimeWrapper.DeserializeXmlSchema(CachedFullSchema,
                (sender, args) => { a_error(new ValidationMsg(ErrorStatus.Error, args.Message)); });
            RecordSpec resultRec = vmdMountRec;

            if (resultRec == vmdSch.RootRecord) // just a debug warning
            {
                a_error(new ValidationMsg(ErrorStatus.Warning, Properties.Resources.ModelDesignerBlock_GetOutputSchema_Korzeń_danych_do_od_modelu_jest_równocześnie_korzeniem_całego_rekordu__przez_co_dane_wyjściowe_zostaną_całkowicie_zastąpione_wynikiem_z_modelu));
            }

            resultRec.SetAnnotation(new ADescription(Properties.Resources.ModelDesignerBlock_GetOutputSchema_Korzeń_wyniku_działania_Model_Designera_ + this.Version.Path));

            // mark with comment fields in input schema which are NEW to output schema (key feature of VMD now)
            CommentOutputFields(VmdInputSchema.RootRecord, schemaForOutput);

            // if subtree and vmd-input-branch exists decide if childrec or field, currently it's either/or
            if (isSubtree && vmdMountField == null)
            {
                // The model's own output root is used when there is one. Otherwise, as for a block
                // whose model cannot be loaded now, the merged deserialized schema is used.
                resultRec.AddMissingChildren(VmdOutputSchema?.RootRecord??schemaForOutput, true, true);
            }

            // only flat fields - they are also added to missing childrecs further
            if (ReadAttributes && _designtimeWrapper.Attributes != null)
            {
                foreach (var attrSpecF in _designtimeWrapper.Attributes)
                    resultRec.Fields.Add(FieldSpec.CreateMutable(attrSpecF));
            }

            _xmlOut = null;
            _xmlOutIn = null;

            if (AddInOutXml)
            {
                // These names are made unique against the result record, which already holds the
                // model's output fields and the input XML field. If it has "Xml_Input", this field
                // gets the next free name.
                _xmlOutIn = resultRec.AddChild(new FieldSpec(name: _XML_FLD_IN.NextUniqName(f => f.Name, resultRec.Fields)) { Mandatory = false }.SetAnnotation(ATechnical.UserTechnicalAnnotation, clone: true)).FData;
                _xmlOut = resultRec.AddChild(new FieldSpec(name: _XML_FLD_OUT.NextUniqName(f => f.Name, resultRec.Fields)) { Mandatory = false }.SetAnnotation(ATechnical.UserTechnicalAnnotation, clone: true)).FData;
            }
            // Recursion starts at resultRec, so only the hierarchy reachable from it is marked
            // runtime.
            resultRec.FData.SetRuntimeRecursive(); // when tree merged, merge full hierarchy, but only the one reacheable from the tree's root

            m_outputSchema = vmdSch.EntryAsIrb1D();
            
            // The result is null when the relative path no longer resolves in the rebuilt schema.
            m_vmdOutputRec = m_outputSchema.ResolvePath(relPathVmdRec)?.TargetRec;

            SingleOutputVts = null;
            if (vmdMountField != null)
            {
                SingleOutputVts = m_vmdOutputRec.Fields[vmdMountField.Name];
                if (SingleOutputMdField == null)
                {
                    a_error(new ValidationMsg(ErrorStatus.Error, "Cannot put result into a single field, selected algorithm/table has more than one scalar result."));
                }
                else if (!(vmdMountField.Type is Vts2String) &&
                    string.Empty != vmdMountField.Type.IsAssignableFrom(SingleOutputMdField.Type))
                {
                    a_error(new ValidationMsg(ErrorStatus.Error, $"Cannot put result of type {SingleOutputMdField.Type} into selected target field of type {vmdMountField}"));
                }
            }

            // in case the d-table core is to be changed on fly
            DynamicAlgoIdField = null;
            _dynamicWrappers = null;
            if (Dynamic)
            {
                _dynamicWrappers = new Dictionary<Guid, VmdElementWrapper>();

                // The match needs both the name and the Guid type. LoadFullVersionSchema adds the
                // same field to the input schema when Dynamic is set.
                DynamicAlgoIdField = resultRec.Fields.FirstOrDefault(f => Sm_dynamicTableId.Name == f.Name && f.Type is Vts2Guid);
                if (DynamicAlgoIdField == null)
                {
                    a_error(new ValidationMsg(ErrorStatus.Error, $"Cannot find guid-typed field named '{Sm_dynamicTableId.Name}', containing ID of the algorithm to call"));
                }
                else
                {
                    a_error(new ValidationMsg(ErrorStatus.Warning, $"Beware, algorightm to be called is pointed dynamically by field'{DynamicAlgoIdField.Name}' and all inputs are being searched by name while traversing the structure upwards"));
                }
            }

            // the only place where the root is set for the Vmd run-time data
            _vmdRoot = resultRec;
            return vmdSch;
        }

        /// <summary>
        /// Returns true when at least one field matches by name between a_mdRoot and the model
        /// input tree. Input elements missing from a_mdRoot come back as paths from the root. The
        /// out list is null when either tree is absent.
        /// </summary>
        internal bool ValidateRootRecordTreeContainsInputTree(RecordSpecF a_mdRoot, out List<SchemaPath> ao_missingPaths)
        {
            ao_missingPaths = null;
            if (a_mdRoot == null || VmdInputSchema?.RootRecord == null)
            {
                return false;
            }
            var missingPaths = new List<SchemaPath>();
            bool anyMatch = false;
            // diff is done using string comparison (what else?)
            SchemaMerger.DiffByNameRecursively(a_mdRoot, VmdInputSchema.RootRecord,
                // OnSchemaBothFieldN
                (a_f, a_specF) => { anyMatch = true; },
                // OnSchemaLeftMissingElement
                (m1, inputSchemaMissingElement) =>
                {
                    if (inputSchemaMissingElement != null)
                        missingPaths.Add(inputSchemaMissingElement.PathFromRoot());
                });

            ao_missingPaths = missingPaths;
            return anyMatch;
        }

        public VmdFacade Clone()
        {
            var ret = (VmdFacade)this.MemberwiseClone();
            ret._xmlMappedIn = null;
            ret._xmlOut = null;
            ret._xmlOutIn = null;
            ret.m_schemaAfterMIP = null;
            ret.VmdInputSchema = null;
            ret.CachedFullSchema = null;
            // The clone gets a selector dated at the application's now, as a new facade does, and
            // its cached schema and input schema are cleared, so it loads its version again. Other
            // references, _dynamicWrappers among them, are shared with the source by
            // MemberwiseClone.
            ret._versionSelector = new CoreApi.Algorithms.Selectors.DateVersionSelector(BaseUtils.DateTimeAppNow);
            return ret;
        }

        private void CommentOutputFields(RecordSpec a_inputRec, RecordSpec a_outputRecToComment)
        {
            if (a_inputRec == null || a_outputRecToComment == null)
            {
                return;
            }
            // Names are compared case-insensitively. Any output field with no input field of the
            // same name gets the model-output note and the version path appended to its
            // description.
            var newFields = a_outputRecToComment.Fields.Where(a_out => a_inputRec == null || a_inputRec.Fields.All(a_in => string.Compare(a_in.Name, a_out.Name, true) != 0));
            foreach (var outField in newFields)
            {
                var desc = outField.GetAnnotation<ADescription>();
                outField.SetAnnotation(new ADescription((desc == null ? "" : desc.Value) + Properties.Resources.ModelDesignerBlock_CommentOutputFields__Wyjście_MD__ + Version.Path));
            }

            foreach (var outRec in a_outputRecToComment.ChildRecords)
            {
                var inRec = a_inputRec?.ChildRecords.FirstOrDefault(a_in => string.Compare(a_in.Name, outRec.Name, true) == 0);
                if (inRec == null)
                {
                    var desc = outRec.GetAnnotation<ADescription>();
                    outRec.SetAnnotation(new ADescription((desc == null ? "" : desc.Value) + Properties.Resources.ModelDesignerBlock_CommentOutputFields__Wyjście_MD__ + Version.Path));
                }
                // When inRec is null, the call returns at once. A new child record is marked
                // itself, but its own fields are not marked one by one.
                CommentOutputFields(inRec, outRec);
            }
        }

        /// <summary>
        /// Does nothing for an empty version id, and stops early when the wrapper fails to load.
        /// Exceptions are reported through a_msg and written to the debug log, not rethrown.
        /// </summary>
        public void LoadFullVersionSchema(bool a_replace, Action<ValidationMsg> a_msg)
        {
            if (Version.Id == Guid.Empty)
            {
                return;
            }
            try
            {
                _designtimeWrapper = new VmdElementWrapper(Version.Id);
                if (!_designtimeWrapper.Load(ReadAttributes, a_msg))
                {
                    return;
                }

                string inputSchemaText = _designtimeWrapper.inputSchemaText,
                       outputSchemaText = _designtimeWrapper.outputSchemaText;

                SchemaSpec inputSchema = _designtimeWrapper.inputSchema;

                // case vmd is single-to-single, build vmd output matching flat vmd input
                //       in case of 1-to-n vmd input may have, but it'll always have mount record
                //       RootMustMatch will be set to false for 1-to-n
                VmdOutputSchema = _designtimeWrapper.outSchema;
                SingleOutputMd = null;
                SingleOutputMdField = null;

                var outRec = VmdOutputSchema?.RootRecord?.ChildRecords.FirstOrDefault();
                FieldSpec outField;
                // The single-result case applies only when there is exactly one non-error field,
                // it is non-technical, and there are no child records under the first output
                // record. SingleOutputMd is stored relative so it can be resolved under any mount.
                if (outRec != null
                    && (outField = outRec.Fields.NonTechnical.FirstOrDefault()) != null
                    && outRec.ChildRecords.CountNonError == 0 && outRec.Fields.CountNonError == 1)
                {
                    SingleOutputMdField = outField;
                    SingleOutputMd = outField.PathFromRoot().MakeRelative();
                }

                if (Dynamic)
                {
                    // Adds the id field so that the input schema asks for it in every record.
                    inputSchema.RootRecord.Fields.Add(FieldSpec.CreateMutable(Sm_dynamicTableId));
                }
                inputSchema.SetRuntime();

                var fullCachedSchema = XmlSchemaMerger.Merge(inputSchemaText, outputSchemaText);
                // The merged text is replaced only on request or when nothing is cached yet.
                // Otherwise the earlier schema is kept and a changed schema only raises a warning.
                if (a_replace || string.IsNullOrWhiteSpace(this.CachedFullSchema) || VmdInputSchema == null)
                {
                    CachedFullSchema = fullCachedSchema;
                }
                else if (string.Equals(fullCachedSchema, CachedFullSchema) == false)
                {
                    // Just warn that Schema has been changed... 
                    a_msg?.Invoke(new ValidationMsg(ErrorStatus.Warning, Properties.Resources.ModelDesignerBlock_SchemaChanged));
                }
                VmdInputSchema = inputSchema;
            }
            catch (Exception e)
            {
                a_msg?.Invoke(new ValidationMsg(ErrorStatus.Error, Properties.Resources.ModelDesignerBlock_ForceGetModelInputSchema_Błąd_pobierania_schematu_wejściowego_modelu__ + e.Message));
                BaseUtils.VtsDebug(Properties.Resources.ModelDesignerBlock_ForceGetModelInputSchema_Błąd_pobierania_schematu_wejściowego_modelu__ + e, "ModelDesigner");
            }
        }

        public IRequiredSchemaCheck GetRequiredSchema()
        {
            if (VmdInputSchema != null)
            {
                return
                    new RSCSimple()
                    {
                        Root = VmdInputSchema.RootRecord,
                        Config =
                            new RequiredSchemaCheckBase.RequiredSchemaCheckConfig()
                            {
                                CaseSensitive = true,
                                NonRecursive = false,
                                RootMustMatch = false,
                                ExtraFields = RequiredSchemaCheckBase.RequiredSchemaCheckConfig.MismatchResult.Ignore,
                                ExtraRecords = RequiredSchemaCheckBase.RequiredSchemaCheckConfig.MismatchResult.Ignore
                            }
                    };
            }
            // A null result means there is no input check to run.
            return null; // with == null check it flags VmdMustMatch as Ignorable
        }

        /// <remarks>
        /// Though currently looks overprotected it would be probably good practice
        /// as keeping track of instantiation, de-allocation is commonly an issue in such a design/branching
        /// </remarks>
        public VmdElementWrapper GetDynamicWrapper(Guid a_dynamicId, Action<ValidationMsg> a_onMsg)
        {
            // The dictionary is created only when ProcessSchema runs with Dynamic set, so this
            // must not be called before that. The wrapper is stored before Load, so an id whose
            // load failed stays cached and is returned as is on later calls. It is attached to
            // _vmdRoot only when loading succeeded.
            lock (_dynamicWrappers)
            {
                VmdElementWrapper vew;
                if (_dynamicWrappers.TryGetValue(a_dynamicId, out vew))
                {
                    return vew;
                }
                vew = new VmdElementWrapper(a_dynamicId);
                _dynamicWrappers[a_dynamicId] = vew;
                if (vew.Load(ReadAttributes, a_onMsg))
                {
                    vew.AttachDynamic(_vmdRoot);
                }
                return vew;
            }
        }

    }
}
