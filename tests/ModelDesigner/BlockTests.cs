/*
 * Checks ModelDesignerBlock as it sits in a Package, fed by a RecordSource and feeding a
 * RecordCollector, with its model stored in the version server. xUnit builds a new instance for
 * each test, so the constructor starts the profile and writes the model before every test and
 * keeps the model's id. Each test builds a fresh package with Build. It then validates, runs,
 * saves and loads, or clones that package and inspects the collector's records, the block's
 * schemas, and its validation and record errors. The model's rules give rabat 10 for category A
 * and 2.5 for category B when kwota is 200.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Tests.VersionServer;
using VSoft.VersionServer;
using VTS2.Base.Data;
using VTS2.Base.Data.Map;
using VTS2.Base.Data.Map.Operations;
using VTS2.Base.Data.Types;
using VTS2.Core.Blocks;
using VTS2.Profiles.ModelDesigner;
using VTS2.Profiles.ModelDesigner.Blocks;
using VTS2.Profiles.VersionServer.Common;
using Xunit;

namespace Tests.ModelDesigner
{
   /// <summary>Jobs M2-M4: a ModelDesignerBlock between a source and a collector in a package, its model in the version server.</summary>
   public class BlockTests : IClassFixture<VersionServerFixture>
   {
      /// <summary>
      /// {0} names the single group under the root 'dane' and {1} holds that group's field
      /// elements, so the model's input and output schemas have the same two-level shape.
      /// </summary>
      private const string Xsd = "<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema'><xs:element name='dane'><xs:complexType><xs:sequence><xs:element name='{0}'><xs:complexType><xs:sequence>{1}</xs:sequence></xs:complexType></xs:element></xs:sequence></xs:complexType></xs:element></xs:schema>";

      // Category C sets a text that is no decimal: the model fails on those records.
      private static readonly string Model = "<model><input>" +
         string.Format(Xsd, "klient", "<xs:element name='kategoria' type='xs:string'/><xs:element name='kwota' type='xs:decimal'/>") + "</input><output>" +
         string.Format(Xsd, "wynik", "<xs:element name='rabat' type='xs:decimal'/>") + "</output>" +
         "<rule><when path='klient/kategoria' equals='A'/><set path='wynik/rabat' value='10'/></rule>" +
         "<rule><when path='klient/kategoria' equals='B'/><when path='klient/kwota' equals='200'/><set path='wynik/rabat' value='2.5'/></rule>" +
         "<rule><when path='klient/kategoria' equals='C'/><set path='wynik/rabat' value='n/a'/></rule></model>";

      /// <summary>
      /// Id of the model file written by the constructor; every test hands it to Build or compares
      /// saved and loaded versions against it.
      /// </summary>
      private readonly Guid m_model;

      /// <summary>Starts the profile as the host does and stores the model.</summary>
      public BlockTests(VersionServerFixture a_fixture)
      {
         new VtsServiceRuntimeComponentVmd().Initialize();
         // Write stores the model text under the given path, and ResolveFile turns that into the
         // version-server entry whose Id is what blocks refer to.
         m_model = VtsVersionServerBase.Instance.ResolveFile(VersionServerFixture.Write("/models/discount.Table", Model)).Id;
      }

      /// <summary>
      /// Keeps only what the tests inspect afterwards: the package, the model block and the
      /// collector; the source is reachable only through the package.
      /// </summary>
      private class Setup
      {
         public Package Package = new Package();
         public ModelDesignerBlock Md;
         public RecordCollector Sink;
      }

      /// <summary>A source of rows of record 'zamowienie' { klient { kategoria, kwota } } linked through a block of a_model to a collector.</summary>
      private static Setup Build(Guid a_model, string[] a_rows, bool a_withKwota = true)
      {
         // Records built here describe the input 'zamowienie' with child 'klient'; the model's
         // input expects klient with kategoria and kwota under its own root.
         var root = new RecordSpec(null, "zamowienie");
         var klient = new RecordSpec(root, "klient");
         new FieldSpec(klient, "kategoria") { Type = Vts2String.InstanceUnknownSize };
         // Leaving kwota out makes the input tree lack an element of the model's input schema,
         // which the last InlineData case expects validation to report.
         if (a_withKwota)
            new FieldSpec(klient, "kwota") { Type = Vts2Decimal.Sm_unknownSizeType };
         var s = new Setup();
         var source = s.Package.Add(new RecordSource { Name = "src", Schema = new SchemaSpec { RootRecord = root } });
         // Each row must contain '/', as "A/100", which becomes kategoria='A' kwota='100'; a row
         // without it fails on index 1.
         source.Rows.AddRange(a_rows.Select(r => $"<zamowienie><klient kategoria='{r.Split('/')[0]}' kwota='{r.Split('/')[1]}'/></zamowienie>"));
         // The block learns its model only through this VersionId wrapping the id.
         s.Md = s.Package.Add(new ModelDesignerBlock { Name = "md", ModelVerisionForDisplay = new VersionId(a_model) });
         s.Sink = s.Package.Add(new RecordCollector { Name = "sink" });
         // Links run source to block to collector; the collector's input schema is therefore the
         // block's output schema.
         s.Package.Link(source.Output, s.Md.Input);
         s.Package.Link(s.Md.Output, s.Sink.Input);
         return s;
      }

      /// <summary>
      /// Resolves a backslash path such as "wynik\\rabat" against the record's own spec; the tests
      /// expect null where the model set nothing.
      /// </summary>
      private static object Get(DataRecord a_record, string a_path) => a_record.ResolveField(((RecordSpec)a_record.RecordSpec).TryResolvePath(a_path), null);

      /// <summary>
      /// Drops warnings, so tests assert only on messages of higher status.
      /// </summary>
      private static string[] Errors(BaseBlock a_block) => a_block.ValidationErrors.Where(m => m.Status != ErrorStatus.Warning).Select(m => m.Message).ToArray();

      [Fact]
      public void M2_OutputHoldsTheInputAndTheModelsOutput()
      {
         // With no rows, validation alone must produce the output schema.
         var s = Build(m_model, new string[0]);
         s.Package.Validate();
         Assert.Empty(Errors(s.Md));
         // The block's output keeps the input's klient record and adds the model output's wynik
         // record, and puts no fields at its root.
         var output = s.Sink.Input.GetRecordSchema().Root;
         Assert.Equal(new[] { "klient", "wynik" }, output.ChildRecords.Select(r => r.Name));
         Assert.Equal(new[] { "kategoria", "kwota" }, output.ChildRecords["klient"].Fields.Select(f => f.Name));
         Assert.Equal(Vts2Decimal.Sm_unknownSizeType, output.ResolvePath("wynik\\rabat").TargetField.Type);
         Assert.Empty(output.Fields);

         // Switching on the XML fields is a schema change, so the package must report itself
         // modified.
         s.Md.AddInOutXml = true;
         Assert.True(s.Package.IsModified);
         // Three string fields appear at the root in this order, two for input and one for output.
         Assert.Equal(new[] { "Xml_Input", "Xml_Input1", "Xml_Output" }, s.Md.Output_GetRecordSchema().Root.Fields.Select(f => f.Name));

         // The error output: error fields, then the input's records and the model's merged.
         var error = s.Md.ErrorOutput_GetRecordSchema().Root;
         // The error output starts with error fields and then holds the input record 'zamowienie',
         // into which the model's wynik is merged.
         Assert.True(error.Fields.All(f => f.IsError));
         Assert.Equal(new[] { "klient", "wynik" }, error.ChildRecords["zamowienie"].ChildRecords.Select(r => r.Name));
      }

      /// <summary>
      /// The cases cover a root path absent from the input, an id unknown to the server, an empty
      /// id, and an input lacking kwota; each expects a message beginning with the given text.
      /// </summary>
      [Theory]
      [InlineData("\\nie_ma", "model", true, "Błędnie podany korzeń danych")]
      [InlineData("\\", "missing", true, "Błąd pobierania schematu wejściowego modelu")]
      [InlineData("\\", "none", true, "Nie udało sie pobrać wybranej wersji modelu")]
      [InlineData("\\", "model", false, "Drzewo zaczynające się w korzeniu nie zawiera elementu schemy wejściowej")]
      public void M2_MistakesGiveTheirValidationErrors(string a_root, string a_version, bool a_withKwota, string a_error)
      {
         // "model" selects the stored model, "missing" a fresh unknown id, and anything else
         // Guid.Empty.
         var s = Build(a_version == "model" ? m_model : a_version == "missing" ? Guid.NewGuid() : Guid.Empty, new string[0], a_withKwota);
         s.Md.RootPathXml = a_root;
         s.Package.Validate();
         // StartsWith is used because the block appends details after the fixed text.
         Assert.Contains(Errors(s.Md), m => m.StartsWith(a_error));
      }

      [Fact]
      public void M3_RunGivesEachRecordTheModelsResult()
      {
         // Traced through the rules: A/100 gives 10, B/200 gives 2.5, and B/300 matches no rule
         // because the B rule also needs kwota 200, so it gives null.
         var s = Build(m_model, new[] { "A/100", "B/200", "B/300" });
         s.Md.AddInOutXml = true;
         s.Package.Run();
         Assert.Equal(new object[] { 10m, 2.5m, null }, s.Sink.Records.Select(r => Get(r, "wynik\\rabat")));
         Assert.Equal(new object[] { "A", "B", "B" }, s.Sink.Records.Select(r => Get(r, "klient\\kategoria")));
         // A record that matches no rule is not an error.
         Assert.Empty(s.Md.RecordErrors);

         var first = s.Sink.Records[0];
         // The model receives the record under 'dane', with klient's attributes as elements and an
         // empty wynik; whitespace is stripped so formatting does not matter.
         Assert.Equal("<dane><klient><kategoria>A</kategoria><kwota>100</kwota></klient><wynik/></dane>", Regex.Replace((string)Get(first, "Xml_Input"), "\\s", ""));
         Assert.Contains("<rabat>10</rabat>", (string)Get(first, "Xml_Output"));
      }

      /// <summary>A mapping operation that fails on the records of category X.</summary>
      private class FailOnX : SimpleSchemaOperation
      {
         /// <summary>
         /// The operation touches no paths and has no schema effect; it exists only to throw during
         /// a run.
         /// </summary>
         public override string OperationInfo => "";
         public override string Info => "";
         protected override IEnumerable<SchemaPath> InputPathsV => new SchemaPath[0];
         protected override IEnumerable<SchemaPath> OutputPathsV => new SchemaPath[0];

         protected override void EvalSchemaCore(SchemaSpec a_schema, BaseSchemaObject a_object, List<SchemaError> a_errors)
         {
         }

         /// <summary>
         /// Returning null means the runner keeps no rollback data for this operation.
         /// </summary>
         public override SchemaMapInPlace.IRollbackData CreateRunner(SchemaMapInPlace.Runner a_runner) => null;

         public override void EvalRecord(SchemaMapInPlace.Runner a_runner)
         {
            // Only category X throws, so each record's fate depends on its category alone.
            if ((string)Get(a_runner.InputRecord, "klient\\kategoria") == "X")
               throw new InvalidOperationException("no X");
         }
      }

      [Fact]
      public void M3_ARecordThatFailsIsReportedAndTheRunGoesOn()
      {
         var s = Build(m_model, new[] { "A/100", "C/100", "X/100", "B/200" });
         // The failing operation is added at the root of the block's own mapping.
         s.Md.MapInPlace.AddOperation(SchemaPath.Root, new FailOnX());
         s.Package.Run();
         // The model fails on C: the record comes out without a result. The mapping fails on X: the record is skipped.
         Assert.Equal(new object[] { 10m, null, 2.5m }, s.Sink.Records.Select(r => Get(r, "wynik\\rabat")));
         // Record errors follow input order: C fails in the model and X fails in the mapping.
         Assert.Equal(new object[] { "C", "X" }, s.Md.RecordErrors.Select(e => Get(e.Record, "klient\\kategoria")));
         // The model's failure on C yields exactly one error with this code and message text.
         var model = Assert.Single(s.Md.RecordErrors[0].Errors);
         Assert.Equal("ModelDesignerBlock_ModelException", model.Code.Code);
         Assert.Contains("Błąd w wywołaniu Model Designera", model.Message);
         // The mapping failure carries the exception's message unchanged.
         Assert.Equal("no X", Assert.Single(s.Md.RecordErrors[1].Errors).Message);
      }

      [Fact]
      public void M4_SavedPackageLoadsAndRunsTheSame()
      {
         var s = Build(m_model, new[] { "A/100", "B/200" });
         s.Md.AddInOutXml = true;
         // Messages are captured as strings so they can be compared with those of the loaded copy.
         var messages = s.Package.Validate().Select(m => m.ToString()).ToList();
         var xml = s.Package.Save();
         // The saved XML keeps the model's id in the CurrentVersionID attribute.
         Assert.Contains($"CurrentVersionID=\"{m_model}\"", xml);

         // Load is given the block type so that it can recreate ModelDesignerBlock from the XML.
         var loaded = Package.Load(xml, typeof(ModelDesignerBlock));
         Assert.Equal(messages, loaded.Validate().Select(m => m.ToString()));
         loaded.Run();
         // Blocks keep the order they were added in: source, block, collector.
         var records = ((RecordCollector)loaded.Blocks[2]).Records;
         Assert.Equal(new object[] { 10m, 2.5m }, records.Select(r => Get(r, "wynik\\rabat")));
         Assert.Contains("<kategoria>B</kategoria>", (string)Get(records[1], "Xml_Input"));

         // A block whose model cannot be loaded now says so and keeps the schema that it cached.
         var gone = Package.Load(xml.Replace(m_model.ToString(), Guid.NewGuid().ToString()), typeof(ModelDesignerBlock));
         gone.Validate();
         Assert.Contains(Errors(gone.Blocks[1]), m => m.StartsWith("Błąd pobierania schematu wejściowego modelu"));
         // Even with its model gone, the block still offers the wynik record from the schema saved
         // in the file.
         Assert.NotNull(((ModelDesignerBlock)gone.Blocks[1]).Output_GetRecordSchema().Root.ChildRecords["wynik"]);

         // A block of an old file keeps its version only in the ModelVersion element.
         var old = Package.Load(Regex.Replace(xml, " Current\\w+=\"[^\"]*\"", ""), typeof(ModelDesignerBlock));
         var md = (ModelDesignerBlock)old.Blocks[1];
         // The version id is recovered from that element alone.
         Assert.Equal(m_model, md.CurrentVersionID);
         Assert.DoesNotContain(old.Validate(), m => m.Status == ErrorStatus.Error);
         Assert.NotNull(md.Output_GetRecordSchema().Root.ChildRecords["wynik"]);
      }

      [Fact]
      public void M4_CopiesRunAndTellTheirSchemaChanges()
      {
         var s = Build(m_model, new[] { "A/100" });
         var copy = s.Package.Clone();
         var md = (ModelDesignerBlock)copy.Blocks[1];
         // The clone's only reference is the model id.
         Assert.Equal(new object[] { m_model }, md.GetReferences());
         copy.Run();
         Assert.Equal(10m, Get(((RecordCollector)copy.Blocks[2]).Records.Single(), "wynik\\rabat"));

         s.Package.Validate();
         // Identical schemas yield null rather than an empty list.
         Assert.Null(s.Md.GetRuntimeSchemeChanges(md));
         md.AddInOutXml = true;
         copy.Validate();
         // Compared from the original's side, the clone's extra XML fields show as "+"; compared
         // the other way they show as "-".
         Assert.Equal(new[] { "+\\Xml_Input", "+\\Xml_Input1", "+\\Xml_Output" }, s.Md.GetRuntimeSchemeChanges(md).Select(c => c.ToString()));
         Assert.Equal(new[] { "-\\Xml_Input", "-\\Xml_Input1", "-\\Xml_Output" }, md.GetRuntimeSchemeChanges(s.Md).Select(c => c.ToString()));
         // Asking for changes leaves the package unmodified; only RefreshSchemeFromRuntime applies
         // them.
         Assert.False(s.Package.IsModified);
         s.Md.RefreshSchemeFromRuntime(md);
         Assert.True(s.Package.IsModified);
      }
   }
}
