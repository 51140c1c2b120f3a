/*
 * Checks CallModelDesignerOp, the mapping operation that runs a stored model inside a
 * ModelDesignerBlock's SchemaMapInPlace. Three models are written once when the class's static
 * fields are initialized: Discount, Premium, and Tier, which the block itself runs and which reads
 * the rabat written by the mapping's model. Build wires a source of dane records to the block and
 * then to a collector, adds the operation at a path, and the tests run, validate, save and load,
 * or clone the package. Further tests cover selection of the model by each record's
 * DecisionTableId, attribute and XML fields, operation order, and the annotation's listing,
 * selection, equality, required schema and change events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using VSoft.VersionServer;
using VTS2.Base.Data;
using VTS2.Base.Data.Map;
using VTS2.Base.Data.Map.Operations;
using VTS2.Base.Data.RequiredSchema;
using VTS2.Base.Data.Types;
using VTS2.Base.Ui;
using VTS2.Base.Utilities;
using VTS2.Core.Blocks;
using VTS2.Profiles.ModelDesigner;
using VTS2.Profiles.ModelDesigner.Blocks;
using VTS2.Profiles.ModelDesigner.Data.Map;
using VTS2.Profiles.VersionServer.Common;
using Tests.VersionServer;
using Xunit;

namespace Tests.ModelDesigner
{
   /// <summary>Job M5: the mapping operation "Algorithm" (CallModelDesignerOp) runs a model kept in the version server on records.</summary>
   public class MappingTests : IClassFixture<VersionServerFixture>
   {
      /// <summary>Part a_part of a model: element dane holding group a_group of fields a_fields (name:type).</summary>
      private static string Part(string a_part, string a_group, params string[] a_fields) =>
         $"<{a_part}><xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema'><xs:element name='dane'><xs:complexType><xs:sequence><xs:element name='{a_group}'><xs:complexType><xs:sequence>" +
         string.Concat(a_fields.Select(f => $"<xs:element name='{f.Split(':')[0]}' type='xs:{f.Split(':')[1]}'/>")) +
         $"</xs:sequence></xs:complexType></xs:element></xs:sequence></xs:complexType></xs:element></xs:schema></{a_part}>";

      /// <summary>
      /// One id links the rule's attribute assignment to the attribute declaration below.
      /// </summary>
      private const string Points = "6f1c2a3e-0000-4000-8000-000000000001";

      /// <summary>
      /// Traced: A sets rabat 10 and Punkty 5, B sets rabat 2.5, and any other category sets
      /// nothing.
      /// </summary>
      private static readonly Guid Discount = Model("discount",
         $"<rule><when path='klient/kategoria' equals='A'/><set path='wynik/rabat' value='10'/><set attribute='{Points}' value='5'/></rule>" +
         "<rule><when path='klient/kategoria' equals='B'/><set path='wynik/rabat' value='2.5'/></rule>" +
         $"<attribute id='{Points}' name='Punkty' type='number'/>");

      /// <summary>
      /// Only category A yields a value, 20, which tells Premium's results apart from Discount's.
      /// </summary>
      private static readonly Guid Premium = Model("premium", "<rule><when path='klient/kategoria' equals='A'/><set path='wynik/rabat' value='20'/></rule>");

      /// <summary>The block's model: rates the discount that the mapping computed.</summary>
      private static readonly Guid Tier = Model("tier", "<rule><when path='wynik/rabat' equals='10'/><set path='ocena/poziom' value='wysoki'/></rule>",
         Part("input", "wynik", "rabat:decimal") + Part("output", "ocena", "poziom:string"));

      /// <summary>
      /// The engine and the runtime component are initialized before each test.
      /// </summary>
      public MappingTests()
      {
         Module.Init();
         new VtsServiceRuntimeComponentVmd().Initialize();
      }

      /// <summary>
      /// Unless a_parts is given, the input is klient{kategoria, kwota} and the output is
      /// wynik{rabat}.
      /// </summary>
      private static Guid Model(string a_name, string a_rules, string a_parts = null) => VtsVersionServerBase.Instance.ResolveFile(VersionServerFixture.Write($"/m5/{a_name}.Table",
         "<model>" + (a_parts ?? Part("input", "klient", "kategoria:string", "kwota:decimal") + Part("output", "wynik", "rabat:decimal")) + a_rules + "</model>")).Id;

      /// <summary>An input schema: dane { zamowienie* { klient { kategoria, kwota[, DecisionTableId:guid] } } }.</summary>
      private static SchemaSpec Input(bool a_withId = false)
      {
         var root = new RecordSpec(null, "dane");
         // zamowienie is multiple, so one source row can carry several of them.
         var klient = new RecordSpec(new RecordSpec(root, "zamowienie") { Multiple = true }, "klient");
         klient.AddChild(new FieldSpec("kategoria", Vts2String.InstanceUnknownSize));
         klient.AddChild(new FieldSpec("kwota", Vts2Decimal.Sm_unknownSizeType));
         if (a_withId)
            klient.AddChild(new FieldSpec("DecisionTableId", Vts2Guid.Sm_onlyInstance));
         return new SchemaSpec { RootRecord = root };
      }

      /// <summary>
      /// A package: a source of one zamowienie a row (category, or category/model id; several split
      /// by ';'), a block of model Tier at a_path whose mapping has a_op on a_path, and a collector.
      /// </summary>
      private static (Package, ModelDesignerBlock, RecordCollector) Build(string a_path, CallModelDesignerOp a_op, bool a_withId, params string[] a_rows)
      {
         var package = new Package();
         var source = package.Add(new RecordSource { Name = "src", Schema = Input(a_withId) });
         // "A/x;A/y" gives one dane with two zamowienie, each with category A and id x or y; kwota
         // is always 100.
         source.Rows.AddRange(a_rows.Select(row => "<dane>" + string.Concat(row.Split(';').Select(z => z.Split('/')).Select(r =>
            $"<zamowienie><klient kategoria='{r[0]}' kwota='100'{(r.Length > 1 ? $" DecisionTableId='{r[1]}'" : "")}/></zamowienie>")) + "</dane>"));
         // The block's model is Tier, and its root is the same path as the operation's.
         var md = package.Add(new ModelDesignerBlock { Name = "md", ModelVerisionForDisplay = new VersionId(Tier), RootPathXml = a_path });
         md.MapInPlace.AddOperation(a_path, a_op);
         var sink = package.Add(new RecordCollector { Name = "sink" });
         package.Link(source.Output, md.Input);
         package.Link(md.Output, sink.Input);
         return (package, md, sink);
      }

      /// <summary>
      /// The operation knows its model only through the annotation's CurrentVersionID.
      /// </summary>
      private static CallModelDesignerOp Op(Guid a_model) => new CallModelDesignerOp { VmdInfo = new ACallModelDesigner { CurrentVersionID = a_model } };

      private static object Value(DataRecord a_record, string a_path) => a_record.ResolveField(((RecordSpec)a_record.RecordSpec).TryResolvePath(a_path), null);

      private static object[] Values(RecordCollector a_sink, string a_path) => a_sink.Records.Select(r => Value(r, a_path)).ToArray();

      [Fact]
      public void M5_AlgorithmInABlocksMappingRunsTheModelOnEachRecord()
      {
         var (package, md, sink) = Build("\\zamowienie", Op(Discount), false, "A", "B", "C");
         package.Run();
         Assert.DoesNotContain(md.ValidationErrors, m => m.Status == ErrorStatus.Error);
         Assert.Empty(md.RecordErrors);
         var zamowienie = sink.Input.GetRecordSchema().Root.ChildRecords["zamowienie"];
         // The mapping's model adds wynik to each zamowienie, and the block's model then adds
         // ocena.
         Assert.Equal(new[] { "klient", "wynik", "ocena" }, zamowienie.ChildRecords.Select(r => r.Name));
         // The collected schema's zamowienie carries the operation's annotation with the model id.
         Assert.Equal(Discount, zamowienie.GetAnnotation<ACallModelDesigner>().CurrentVersionID);
         // The block's model reads what the mapping's model wrote.
         Assert.Equal(new object[] { 10m, 2.5m, null }, Values(sink, "zamowienie\\wynik\\rabat"));
         // Only A's rabat of 10 meets Tier's rule and becomes wysoki; 2.5 and null match nothing.
         Assert.Equal(new object[] { "wysoki", null, null }, Values(sink, "zamowienie\\ocena\\poziom"));

         // Saved and loaded, or cloned, the mapping runs the same.
         foreach (var copy in new[] { Package.Load(package.Save(), typeof(ModelDesignerBlock)), package.Clone() })
         {
            copy.Run();
            // Blocks[2] is the collector in both copies.
            Assert.Equal(new object[] { 10m, 2.5m, null }, Values((RecordCollector)copy.Blocks[2], "zamowienie\\wynik\\rabat"));
         }

         // The mark pass marks the record; preparing a run leaves the annotation to it.
         var errors = new List<SchemaError>();
         // The first argument selects the mark pass; the record ends up mapped and annotated.
         zamowienie = md.MapInPlace.EvalSchema(true, Input(), errors, true, CancellationToken.None).RootRecord.ChildRecords["zamowienie"];
         Assert.Equal(MapInPlaceNodeState.Mappend, zamowienie.GetAnnotation<AMapInPlaceInfo>().State);
         Assert.NotNull(zamowienie.GetAnnotation<ACallModelDesigner>());
         // The same evaluation without marking leaves the annotation off.
         zamowienie = md.MapInPlace.EvalSchema(false, Input(), errors, true, CancellationToken.None).RootRecord.ChildRecords["zamowienie"];
         Assert.Null(zamowienie.GetAnnotation<ACallModelDesigner>());
      }

      [Fact]
      public void M5_DynamicPicksTheModelByEachRecordsIdAndAnUnknownOneFailsItsRecordAlone()
      {
         var op = Op(Discount);
         op.Dynamic = true;
         // The model's inputs are found by name in the record and the records above it.
         var unknown = Guid.NewGuid();
         // Row one has one zamowienie with Discount's id; row two has one with an unknown id and
         // then one with Premium's id.
         var (package, md, sink) = Build("\\zamowienie\\klient", op, true, "A/" + Discount, "A/" + unknown + ";A/" + Premium);
         package.Run();
         // The second record gives null at this path, where its first zamowienie has the unknown
         // id.
         Assert.Equal(new object[] { 10m, null }, Values(sink, "zamowienie\\klient\\wynik\\rabat"));
         var second = sink.Records[1].ResolveRecords(((RecordSpec)sink.Records[1].RecordSpec).TryResolvePath("zamowienie"));
         // In the second record, the unknown id leaves its own zamowienie empty while Premium
         // still gives 20.
         Assert.Equal(new object[] { null, 20m }, second.Select(z => Value(z, "klient\\wynik\\rabat")));

         // Without the id field the schema is refused.
         (package, md, _) = Build("\\zamowienie\\klient", op, false);
         package.Validate();
         // Dynamic mode needs the DecisionTableId field in the record, and validation names it
         // when it is absent.
         Assert.Contains(md.ValidationErrors, e => e.Status == ErrorStatus.Error && e.Message.Contains("DecisionTableId"));
      }

      [Fact]
      public void M5_TheSingleResultGoesIntoAFieldOfItsType()
      {
         var op = Op(Discount);
         op.Dynamic = true;
         // The operation sits on the kwota field itself, so Discount's one output value must be
         // written there.
         var (package, md, sink) = Build("\\zamowienie\\klient\\kwota", op, true, "A/" + Discount);
         md.ModelVerisionForDisplay = new VersionId(Discount);
         // The block is moved to Discount and to the zamowienie level, so its model reads the
         // klient below.
         md.RootPathXml = "\\zamowienie";
         package.Run();
         Assert.DoesNotContain(md.ValidationErrors, m => m.Status == ErrorStatus.Error);
         // kwota's 100 is replaced by the model's 10 for category A.
         Assert.Equal(new object[] { 10m }, Values(sink, "zamowienie\\klient\\kwota"));
      }

      [Fact]
      public void M5_ReadAttributesAndAddInOutXmlAddTheirFields()
      {
         var op = Op(Discount);
         op.ReadAttributes = true;
         op.AddInOutXml = true;
         var (package, md, sink) = Build("\\zamowienie", op, false, "A", "B");
         package.Run();
         // Expected order: Xml_Input, then the attribute field Punkty, then Xml_Input1 and
         // Xml_Output.
         Assert.Equal(new[] { "Xml_Input", "Punkty", "Xml_Input1", "Xml_Output" }, sink.Input.GetRecordSchema().Root.ChildRecords["zamowienie"].Fields.Select(f => f.Name));
         // A sets Punkty to 5; B sets no attribute and leaves null.
         Assert.Equal(new object[] { 5m, null }, Values(sink, "zamowienie\\Punkty"));
         Assert.Contains("<kategoria>A</kategoria>", (string)Value(sink.Records[0], "zamowienie\\Xml_Input"));
         Assert.Contains("<rabat>10</rabat>", (string)Value(sink.Records[0], "zamowienie\\Xml_Output"));
      }

      /// <summary>Another kind of operation of a mapping.</summary>
      private class OtherOp : SimpleSchemaOperation
      {
         public override string OperationInfo => Info;
         public override string Info => "Other";
         /// <summary>
         /// The paths are null, unlike FailOnX's empty arrays.
         /// </summary>
         protected override IEnumerable<SchemaPath> InputPathsV => null;
         protected override IEnumerable<SchemaPath> OutputPathsV => null;
         protected override void EvalSchemaCore(SchemaSpec a_schema, BaseSchemaObject a_object, List<SchemaError> a_errors) { }
         public override void EvalRecord(SchemaMapInPlace.Runner a_runner) { }
         public override SchemaMapInPlace.IRollbackData CreateRunner(SchemaMapInPlace.Runner a_runner) => null;
      }

      [Fact]
      public void M5_FixOperationsMovesModelCallsBeforeTheOtherOperationsOfTheirRecord()
      {
         var map = new SchemaMapInPlace();
         OtherOp other = new OtherOp(), elsewhere = new OtherOp();
         var call = Op(Discount);
         map.AddOperation("\\", elsewhere);
         map.AddOperation("\\zamowienie", other);
         map.AddOperation("\\zamowienie", call);
         // The listed order already puts the model call before the other operation at the same
         // path, though it was added later.
         Assert.Equal(new SimpleSchemaOperation[] { elsewhere, call, other }, map.Operations.Select(o => o.Operation));

         var fix = new VmdSmipExtensionFactory().Create(map);
         var ops = new List<SimpleSchemaOperation> { call, other };
         // A list already starting with the call reports no change.
         Assert.False(fix.FixOperations(true, null, ops));
         ops.Reverse();
         // Reversed, the list is reordered so that the call comes first, and the method reports
         // true.
         Assert.True(fix.FixOperations(true, null, ops));
         Assert.Equal(new SimpleSchemaOperation[] { call, other }, ops);
      }

      [Fact]
      public void M5_AnnotationListsStoredModelsAndSelectsOne()
      {
         var annotation = new ACallModelDesigner();
         var listable = (IListableAnnotation)annotation;
         // Stored models come back as VsInfo, with the path lacking its .Table extension.
         var models = listable.GetAllowedValues(null, null).Cast<VsInfo>().ToList();
         Assert.Contains(models, m => m.Id == Discount && m.Path == "/m5/discount");

         var chosen = models.First(m => m.Id == Discount);
         listable.SelectedValue = chosen;
         listable.SelectedValue = new VsInfo(Discount);
         listable.SelectedValue = "not a version";
         // After setting an equal VsInfo and then a string, the first chosen object is still the
         // one held.
         Assert.Same(chosen, listable.SelectedValue);
         // Equality follows the version id: the same id compares equal even with AddInOutXml set,
         // while another id or null does not.
         Assert.True(annotation.Equals(new ACallModelDesigner { CurrentVersionID = Discount, AddInOutXml = true }));
         Assert.False(annotation.Equals(new ACallModelDesigner { CurrentVersionID = Premium }));
         Assert.False(annotation.Equals(null));

         // The required schema comes from the operation that the annotation is bound to by evaluation.
         Assert.Null(annotation.GetReqSchema(null, null));
         var op = new CallModelDesignerOp { VmdInfo = annotation };
         var package = Build("\\zamowienie", op, false).Item1;
         package.Validate();
         // Once validation has bound the annotation, it gives the model's input schema, rooted at
         // dane with klient.
         var required = (RSCSimple)annotation.GetReqSchema(null, null);
         Assert.Equal("dane", required.Root.Name);
         Assert.NotNull(required.Root.ChildRecords["klient"]);

         // However often it is evaluated, the operation tells once of a change of its annotation, and not of one it let go.
         package.Validate();
         var modified = 0;
         // Subscription starts after the second validation, so only the three changes below are
         // counted.
         op.Modified += (_, _) => modified++;
         annotation.AddInOutXml = true;
         op.VmdInfo = new ACallModelDesigner();
         annotation.AddInOutXml = false;
         // Of the three changes, only one notification is expected; the last change is on the
         // annotation the operation has released.
         Assert.Equal(1, modified);
      }
   }
}
