/*
 * Runs model-designer models over a batch of input records and writes their results back into
 * those records. Each record is mapped into a fresh model data structure, either field by field
 * with name remapping or, in dynamic mode, through path resolvers. The model is then executed and
 * the structure is queued. After the whole batch is processed, the entry record's schema is
 * replaced and each queued structure is copied back into its own input record. Failures are
 * reported per record through the error callback, and those records receive no output. A dynamic
 * root instance builds one child runner per algorithm id on first use and caches it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using BaseLib;
using BaseLib.Collections;
using RentaRel.archITekt.Core.Api.Algorithms;
using VTS2.Base.Data.Types;
using VTS2.Base.Data;
using VTS2.Base.Data.SchemaRT;
using VTS2.Profiles.ModelDesigner.Properties;
using RentaRel.Framework;
using VTS2.Base.IO;
using System.IO;
using System.Linq;
using RentaRel.archITekt.Core.Api.General;
using VTS2.Base;
using VTS2.Base.Data.BlockIO;
using VTS2.Profiles.Common;
using RentaRel.Framework.Data;

// ReSharper disable PossibleInvalidOperationException

namespace VTS2.Profiles.ModelDesigner.Blocks
{
    public class VmdFacadeRt
    {
        /// <summary>
        /// Shared with every child runner, so a child still sees Dynamic as true and maps through
        /// MapRecordDynamic using its own wrapper.
        /// </summary>
        public readonly VmdFacade Parent;
        /// <summary>
        /// Stays Guid.Empty in a dynamic root; in a child runner it is the wrapper's Id.
        /// </summary>
        public readonly Guid VersionID;
        /// <summary>
        /// Null in a dynamic root, which never executes a model itself and only dispatches to its
        /// children.
        /// </summary>
        readonly IMdExecutor ModelProvider;
        /// <summary>
        /// Maps an algorithm id to the child runner built for it; it is non-null only in a dynamic
        /// root, and that is what IsDynamicRootOnly tests.
        /// </summary>
        readonly Hashtable _dynamicRunners;
        public bool IsDynamicRootOnly => _dynamicRunners != null;

        /// <summary>
        /// Per-record error sink, which may be null; every call goes through ?.Invoke.
        /// </summary>
        readonly Action<DataRecord, ErrorDescr> OnError;

        readonly TimeStat2 _perfCounter;

        readonly VmdElementWrapper _vmdWrapper;
        /// <summary>
        /// Cache, keyed by record spec, of field-to-structure-name renames, filled lazily by
        /// MapRecordImpl through GetUnnamedFieldNameMapping.
        /// </summary>
        readonly Dictionary<RecordSpecF, Dictionary<string, string>> _unnamedFields = new Dictionary<RecordSpecF, Dictionary<string, string>>();

        /// <summary>
        /// A dynamic parent yields a root holding only the runner cache; otherwise the version id,
        /// design-time wrapper and runnable executor are bound at once.
        /// </summary>
        public VmdFacadeRt(VmdFacade a_parent, TimeStat2 a_perfCounter, Action<DataRecord, ErrorDescr> a_error)
        {
            this.Parent = a_parent;
            OnError = a_error;
            _perfCounter = a_perfCounter;
            if (this.Parent.Dynamic)
                _dynamicRunners = new Hashtable();
            else
            {
                VersionID = a_parent.Version.Id;
                _vmdWrapper = this.Parent._designtimeWrapper;
                ModelProvider = ObjectBuilder.GetInstance<IMdFacade>().CreateRunnable(VersionID);
            }
        }

        /// <summary>
        /// Builds a child runner for one dynamic model; it shares the root's parent, error sink and
        /// counter but has its own wrapper, version id and executor.
        /// </summary>
        VmdFacadeRt(VmdFacadeRt a_dynamicRoot, VmdElementWrapper a_wrapper)
        {
            Parent = a_dynamicRoot.Parent;
            OnError = a_dynamicRoot.OnError;
            _perfCounter = a_dynamicRoot._perfCounter;
            _vmdWrapper = a_wrapper;
            VersionID = a_wrapper.Id;
            ModelProvider = ObjectBuilder.GetInstance<IMdFacade>().CreateRunnable(VersionID);
        }

        /// <summary>
        /// Fields whose model value is null keep whatever the record already holds, and child
        /// groups are filled afterwards.
        /// </summary>
        static void FillRec(IMdDataGroup a_srcMdGrp, DataRecord a_dstRec)
        {
            foreach (var f in a_dstRec.RecordSpec.Fields.NonErrorBso)
            {
                object o = GetValue(a_srcMdGrp, f);
                if (o != null)
                    a_dstRec.SetParsing(f, o);
            }
            FillChildren(a_srcMdGrp, a_dstRec);
        }

        /// <summary>
        /// For repeated children, existing siblings are reused by position and extra groups get
        /// appended records. For example, 2 siblings and 3 groups fill both siblings and append one
        /// record, while surplus siblings stay untouched. A null group or group list leaves that
        /// child as it is.
        /// </summary>
        static void FillChildren(IMdDataStructure a_srcMdStruct, DataRecord a_dstRec)
        {
            foreach (var rsChild in a_dstRec.RecordSpec.ChildRecords.NonErrorBso)
            {
                DataRecord childRec = a_dstRec.FirstChildAt(rsChild.Idx);
                if (rsChild.Multiple)
                {
                    IList<IMdDataGroup> grps = a_srcMdStruct.GetDataGroups(rsChild.Name);
                    if (grps != null)
                    {
                        // With no existing child record the count is 0, so every group gets an
                        // appended record.
                        int siblingCount = childRec?.CountSiblings ?? 0;
                        for (int i = 0; i < grps.Count; i++)
                        {
                            DataRecord mainRec = i < siblingCount
                                ? childRec.Siblings[i]
                                : a_dstRec.AppendChild(new DataRecord(rsChild));
                            FillRec(grps[i], mainRec);
                        }
                    }
                }
                else
                {
                    IMdDataGroup grp = a_srcMdStruct.GetDataGroup(rsChild.Name);
                    if (grp != null)
                    {
                        FillRec(grp, childRec ?? a_dstRec.AppendChild(new DataRecord(rsChild)));
                    }
                }
            }
        }

        /// <summary>
        /// Dispatches on the field's .NET type; a_fieldName, when given, replaces the field's own
        /// name as the key inside the group, as GetTableAttributes does with "output".
        /// </summary>
        static object GetValue(IMdDataGroup dataGroup, FieldSpecF a_field, string a_fieldName = null)
        {
            object value;
            string fieldName = a_fieldName ?? a_field.Name;
            Vts2Type dataType = a_field.Type;
            if (dataType.DotNetType == typeof(string))
            {
                value = dataGroup.GetStringValue(fieldName);
            }
            else if (dataType.DotNetType == typeof(decimal))
            {
                value = dataGroup.GetDecimalValue(fieldName);
                // Fallback for decimals held as text: the string is parsed with the invariant
                // culture first, then the current culture, and if both fail the value stays null.
                if (value == null)
                {
                    string strDecimalValue = dataGroup.GetStringValue(fieldName);
                    if (Decimal.TryParse(strDecimalValue, NumberStyles.Number, CultureInfo.InvariantCulture, out var d))
                    {
                        value = d;
                    }
                    else if (
                        Decimal.TryParse(strDecimalValue, NumberStyles.Number, CultureInfo.CurrentCulture,
                                         out var dex))
                    {
                        value = dex;
                    }
                }
            }
            else if (dataType.DotNetType == typeof(DateTime))
            {
                value = ((IMdDataStructure) dataGroup).GetDateValue(fieldName);
            }
            else if (dataType.DotNetType == typeof(Guid))
            {
                value = dataGroup.GetGuidValue(fieldName);
            }
            else if (dataType.DotNetType == typeof(bool))
            {
                value = dataGroup.GetBooleanValue(fieldName);
            }

            else
            {
                throw new NotImplementedException(
                    string.Format(Resources.ModelDesignerBlock_CreateNewDataRecordImpl_Pole__0__nie_obsługiwanego_typu__1_,
                                  a_field.PathFromRoot(), dataType));
            }
            return value;
        }

        /// <summary>
        /// At top level the record's own fields are not copied and only its children are mapped; a
        /// missing child group there is skipped, while deeper down AddChildGroup throws.
        /// </summary>
        void MapRecordImpl(IMdDataStructure a_target, DataRecord a_src, bool a_topLevel)
        {
            RecordSpecF rs = a_src.RecordSpec;
            if (!a_topLevel)
            {
                // GetOrAdd makes the mapping lookup run once per record spec for the life of this
                // runner.
                Dictionary<string, string> dicUnnamedStructFields = _unnamedFields.GetOrAdd(rs,GetUnnamedFieldNameMapping);
                foreach (FieldSpecF vts_field in rs.Fields.NonTechnical)
                {
                    object value = a_src[vts_field];
                    if (value == null)
                        continue;
                    // A field without a rename entry is written under its own name.
                    if (!dicUnnamedStructFields.TryGetValue(vts_field.Name, out string aStructFieldName))
                        aStructFieldName = vts_field.Name;
                    SetValue((IMdDataGroup)a_target, vts_field, aStructFieldName, value);
                }
            }

            foreach (RecordSpecF childRs in rs.ChildRecords.NonTechnical)
            {
                DataRecord childRec = a_src.FirstChildAt(childRs.Idx);
                if (childRec == null)
                    continue;
                IMdDataGroup childGroup = AddChildGroup(a_target, a_topLevel, childRs);
                if (childGroup == null)
                    continue;
                // The first child goes into the group already obtained, then siblings from index 1
                // each get a new group, so list order follows sibling order.
                MapRecordImpl(childGroup, childRec, false);
                if (childRs.Multiple)
                {
                    if (childRec.CountSiblings > 1)
                    {
                        for (int i = 1; i < childRec.CountSiblings; i++)
                        {
                            IMdDataGroup siblingGroup = AddChildGroup(a_target, a_topLevel, childRs);
                            MapRecordImpl(siblingGroup, childRec.Siblings[i], false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Walks the input schema rather than the record. The same flat a_src is passed to every
        /// level, so one record's values, located by the resolvers registered for each schema path,
        /// populate the whole nested structure.
        /// </summary>
        void MapRecordDynamic(IMdDataStructure a_target, DataRecord a_src, RecordSpec a_inputRs, bool a_topLevel)
        {
            string path = a_inputRs.PathFromRoot();
            var resolvers = _vmdWrapper._dynamicSrcResolvers[path];
            if (!a_topLevel)
            {
                foreach (PathResolver pr in resolvers)
                {
                    var value = a_src.ResolveField(pr, null);
                    if (value != null)
                    {
                        SetValue((IMdDataGroup)a_target, pr.TargetField, pr.TargetField.Name, value);
                    }
                }
            }

            // Every child spec gets a group, created once even when it is Multiple, whether or not
            // any resolver yields a value for it.
            foreach (var childRs in a_inputRs.ChildRecords.NonTechnical)
            {
                IMdDataGroup childGroup = AddChildGroup(a_target, a_topLevel, childRs);
                if (childGroup == null)
                    continue;
                MapRecordDynamic(childGroup, a_src, childRs, false);
            }
        }

        /// <summary>
        /// Multiple children get a newly created instance, which is added to the named list only
        /// after the null check; single children reuse the existing group.
        /// </summary>
        static IMdDataGroup AddChildGroup(IMdDataStructure a_target, bool a_topLevel, RecordSpecF childRs)
        {
            IMdDataGroup childGroup;
            if (childRs.Multiple)
            {
                childGroup = a_target.CreateNewInstance(childRs.Name);
            }
            else
            {
                childGroup = a_target.GetDataGroup(childRs.Name);
            }

            if (childGroup == null)
            {
                // At top level a missing group returns null so the caller skips it. Below that,
                // the DescribedException is caught in RunVmd and reported with its own ErrorDescr.
                if (a_topLevel)
                    return null;
                throw new DescribedException(new ErrorDescr(ErrorCodes.ModelDesignerBlock_GroupMissing)
                {
                    Message = Resources.ThreadData_MapRecordImpl_Błąd_odwzorowania_rekordu_z_VTS_do_struktury_MD__nie_znaleziono_grupy_o_nazwie_
                              + " '" + childRs.Name + "'",
                    Path = childRs.PathFromRoot(),
                    Category = ErrorCategory.Technical,
                    Level = 3
                });
            }

            if (childRs.Multiple)
            {
                a_target.AddDataGroupToList(childRs.Name, childGroup);
            }

            return childGroup;
        }

        /// <summary>
        /// The lookup key is the spec's path relative to the parent's root. An unknown path yields
        /// an empty dictionary, which is cached too, so every field keeps its own name.
        /// </summary>
        Dictionary<string, string> GetUnnamedFieldNameMapping(RecordSpecF arg)
        {
            _vmdWrapper._dicUnnamedFields.TryGetValue(arg.PathFrom(Parent._vmdRoot), out var dicUnnamedStructFields);
            return dicUnnamedStructFields ?? new Dictionary<string, string>();
        }

        /// <summary>
        /// The value is unboxed to the field's declared type, so a value of another type throws
        /// InvalidCastException, which RunVmd reports as a model error.
        /// </summary>
        static void SetValue(IMdDataGroup dataGroup, FieldSpecF field, string aStructFieldName, object o)
        {
            if (field.Type.DotNetType == typeof(string))
            {
                dataGroup.SetValue(aStructFieldName, (string) o);
            }
            else if (field.Type.DotNetType == typeof(decimal))
            {
                dataGroup.SetValue(aStructFieldName, (decimal) o);
            }
            else if (field.Type.DotNetType == typeof(DateTime))
            {
                dataGroup.SetValue(aStructFieldName, (DateTime) o);
            }
            else if (field.Type.DotNetType == typeof(Guid))
            {
                dataGroup.SetValue(aStructFieldName, (Guid) o);
            }
            else if (field.Type.DotNetType == typeof(bool))
            {
                dataGroup.SetValue(aStructFieldName, (bool) o);
            }
            else
            {
                throw new NotImplementedException(
                    string.Format(
                        Resources.ThreadData_MapRecordImpl_System_nie_wspiera_wartości_typu___0____problematyczne_pole___1_,
                        field.Type, field.PathFromRoot()));
            }
        }

        /// <summary>
        /// A configured single output copies one value. Otherwise the whole structure tree is
        /// copied into the record, followed by the optional XML pair and any table attribute
        /// values.
        /// </summary>
        void FillVmdOutputRec(DataRecord a_rec, IMdDataStructure a_mdData, string a_xml, List<KeyValuePair<AMdTableAttribute, object>> a_attributesToSet)
        {
            if (Parent.SingleOutputVts != null && Parent.SingleOutputMd != null)
            {
                SetSingleValue(a_mdData, a_rec);
            }
            else
            {
                FillChildren(a_mdData, a_rec);
            }
            if (Parent.AddInOutXml && Parent._xmlOutIn != null && Parent._xmlOut != null)
            {
                if (a_rec != null)
                {
                    a_rec[Parent._xmlOutIn.Idx] = a_xml;
                    a_rec[Parent._xmlOut.Idx] = a_mdData.ToXml();
                }
            }
            if (a_attributesToSet != null)
            {
                foreach (var kv in a_attributesToSet)
                {
                    // Attribute values go to the record field of the same name; attributes without
                    // a matching field are dropped.
                    FieldSpecF fs = a_rec.RecordSpec.Fields[kv.Key.AttributeName];
                    if (fs != null)
                    {
                        a_rec[fs] = fs.Type.GetVtsTypedObject(kv.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Every path element except the last is a group to descend into, and the value is then
        /// read from that group using SingleOutputMdField. For example, a path of length 3 descends
        /// through two groups.
        /// </summary>
        void SetSingleValue(IMdDataStructure a_mdData, DataRecord a_rec)
        {
            var g = a_mdData;
            for (int i = 0; i < Parent.SingleOutputMd.Length - 1; i++)
            {
                g = g.GetDataGroup(Parent.SingleOutputMd[i].Name);
            }

            var o = GetValue((IMdDataGroup) g, Parent.SingleOutputMdField);
            a_rec.SetParsing(Parent.SingleOutputVts, o);
        }

        /// <summary>
        /// Runs in two phases: every model runs first and queues its structure, then the entry
        /// schema is forced and each queued result is written back into its own input record.
        /// Records that failed were never queued, so they get no output.
        /// </summary>
        public DataRecord Run( IReadOnlyList<DataRecord> a_modelInputRecs, DataRecord a_entryRec)
        {
            var mdResults =
                new List<TupleRW<DataRecord, IMdDataStructure, string, List<KeyValuePair<AMdTableAttribute, object>>>>();
            foreach (DataRecord modelInputRec in a_modelInputRecs)
            {
                if (IsDynamicRootOnly)
                {
                    RunDynamic(modelInputRec,mdResults);
                }
                else
                {
                    RunVmd(modelInputRec, mdResults);
                }
            }
            a_entryRec.ForceSetSchema(Parent.m_outputSchema);
            foreach (var t in mdResults)
            {
                FillVmdOutputRec(t.Item1, t.Item2, t.Item3, t.Item4);
            }
            return a_entryRec;
        }

        void RunDynamic( DataRecord a_modelInputRec,List<TupleRW<DataRecord, IMdDataStructure, string, List<KeyValuePair<AMdTableAttribute, object>>>> a_mdResults)
        {
            // A record without an algorithm id is skipped with no error reported.
            object o = a_modelInputRec[Parent.DynamicAlgoIdField.Idx];
            if (o == null)
                return;
            Guid id = (Guid)o;
            VmdFacadeRt runnable = (VmdFacadeRt)_dynamicRunners[id];
            if (runnable == null)
            {
                try
                {
                    // The runner is stored only if loading succeeds, so a later record with the
                    // same id retries the load.
                    _dynamicRunners[id] = runnable = new VmdFacadeRt(this, Parent.GetDynamicWrapper(id, OnModelLoadError));
                }
                catch (Exception e)
                {
                    // A model that fails to load fails this record only, as a failed run does.
                    OnError?.Invoke(a_modelInputRec, new ErrorDescr(ErrorCodes.ModelDesignerBlock_ModelException)
                    {
                        Category = ErrorCategory.Business,
                        Message = Resources.ThreadData_RunMD_Błąd_w_wywołaniu_Model_Designera__ + e.Message,
                        Exception = e.ToString()
                    });
                    return;
                }
            }
            // The child's RunVmd appends to the same result list, so dynamic and static results
            // are finished identically by Run.
            runnable.RunVmd(a_modelInputRec, a_mdResults);
        }

        /// <summary>
        /// Only failed load messages abort, and the exception is caught and reported per record by
        /// RunDynamic.
        /// </summary>
        private void OnModelLoadError(ValidationMsg obj)
        {
            // Warnings and other non-failed statuses are ignored; only a failure throws, which
            // aborts the runner construction.
            if (obj.Status != ErrorStatus.Failed)
                return;
            throw new InvalidOperationException(obj.Message);
        }

        void RunVmd(DataRecord modelInputRec, List<TupleRW<DataRecord, IMdDataStructure, string, List<KeyValuePair<AMdTableAttribute, object>>>> mdResults)
        {
            try
            {
                _perfCounter?.Start();
                // A fresh structure per record keeps values from one record out of the next.
                IMdDataStructure structure = ModelProvider.CreateDataStructure(VersionID, Parent._versionSelector);
                if (Parent.Dynamic)
                    MapRecordDynamic(structure, modelInputRec, _vmdWrapper.inputSchema.RootRecord, true);
                else
                    MapRecordImpl(structure, modelInputRec, true);

                string inputXml = null;
                // The mapped-input XML is captured before Execute, so it shows what was sent to
                // the model.
                if (Parent._xmlMappedIn != null)
                    modelInputRec[Parent._xmlMappedIn.Idx] = inputXml = structure?.ToXml();

                // Attributes are evaluated against the mapped input before the main Execute call.
                var attributes = GetTableAttributes(structure);
                ModelProvider.Execute(structure, Parent._versionSelector);
                mdResults.Add(TupleRW.Create(modelInputRec, structure, inputXml, attributes));
            }
            catch (DescribedException e)
            {
                OnError?.Invoke(modelInputRec, e.Error);
            }
            catch (Exception e)
            {
                // The messages of the whole inner-exception chain are joined: outer "A" with inner
                // "B" gives "A--> B".
                string msg = e.Message;
                Exception inner = e;
                while (inner.InnerException != null)
                {
                    inner = inner.InnerException;
                    msg += "--> " + inner.Message;
                }
                OnError?.Invoke(modelInputRec, new ErrorDescr(ErrorCodes.ModelDesignerBlock_ModelException)
                {
                    Category = ErrorCategory.Business,
                    Message = Resources.ThreadData_RunMD_Błąd_w_wywołaniu_Model_Designera__ + msg,
                    Exception = e.ToString()
                });
            }
            finally
            {
                // The counter is stopped even when the run fails.
                _perfCounter?.Stop();
            }
        }

        /// <summary>
        /// Returns null when no attribute fields are configured or the executor cannot evaluate
        /// attributes; FillVmdOutputRec then skips attributes.
        /// </summary>
        List<KeyValuePair<AMdTableAttribute, object>> GetTableAttributes(IMdDataStructure structure)
        {
            List<KeyValuePair<AMdTableAttribute, object>> list = null;
            if(_vmdWrapper.Attributes.IsEmpty())
                return null;
            IMdTableExecutor mdTableExecutor = ModelProvider as IMdTableExecutor;
            if (mdTableExecutor == null)
                return null;
            list = new List<KeyValuePair<AMdTableAttribute, object>>(_vmdWrapper.Attributes.Count);

            foreach (var attrField in _vmdWrapper.Attributes)
            {
                var attribute = attrField.GetAnnotation<AMdTableAttribute>();
                mdTableExecutor.ExecuteGetAttribute(structure, attribute.Id, Parent._versionSelector);
                // Every attribute is read from the same "output" field of the "table" group, so
                // each value is taken right after its own ExecuteGetAttribute call.
                object val = GetValue(structure.GetDataGroup("table"), attrField, "output");
                list.Add(new KeyValuePair<AMdTableAttribute, object>(attribute, val));
            }
            return list;
        }
    }
}
