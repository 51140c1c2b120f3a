/*
 * Registers the version-server support and starts the model-designer runtime, then stores a
 * discount model as XML under a vs: URI. Next it builds a package that wires a record source
 * through a model-designer block into a collector, runs it, and prints each collected record.
 * After the records it prints the validation messages that are not warnings and the per-record
 * errors. The block gets its model through the id resolved from the URI just written, so the write
 * has to come first.
 */
using System;
using System.Linq;
using System.Text;
using BaseLib;
using VSoft.VersionServer;
using VTS2.Base.Data;
using VTS2.Base.Data.Types;
using VTS2.Core.Blocks;
using VTS2.Profiles.ModelDesigner;
using VTS2.Profiles.ModelDesigner.Blocks;
using VTS2.Profiles.VersionServer.Common;

namespace Example
{
   /// <summary>
   /// Does the host's part: starts both profiles, stores a discount model in the version server,
   /// runs a package of a source, a model-designer block and a collector, and prints the result.
   /// </summary>
   public static class Program
   {
      /// <summary>
      /// Category A gets a rabat of 10 and B gets 2.5. No rule names C, so for C no rule sets
      /// rabat.
      /// </summary>
      private const string Model = @"<model>
  <input><xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema'><xs:element name='dane'><xs:complexType><xs:sequence>
    <xs:element name='klient'><xs:complexType><xs:sequence>
      <xs:element name='kategoria' type='xs:string'/><xs:element name='kwota' type='xs:decimal'/>
    </xs:sequence></xs:complexType></xs:element>
  </xs:sequence></xs:complexType></xs:element></xs:schema></input>
  <output><xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema'><xs:element name='dane'><xs:complexType><xs:sequence>
    <xs:element name='wynik'><xs:complexType><xs:sequence><xs:element name='rabat' type='xs:decimal'/></xs:sequence></xs:complexType></xs:element>
  </xs:sequence></xs:complexType></xs:element></xs:schema></output>
  <rule><when path='klient/kategoria' equals='A'/><set path='wynik/rabat' value='10'/></rule>
  <rule><when path='klient/kategoria' equals='B'/><set path='wynik/rabat' value='2.5'/></rule>
</model>";

      public static int Main()
      {
         var message = VtsVersionServerBase.RegisterCommon();
         // A non-null message means registration failed; it is printed and the program exits with
         // 1 before anything else starts.
         if (message != null)
         {
            Console.WriteLine(message);
            return 1;
         }
         Module.Init();
         new VtsServiceRuntimeComponentVmd().Initialize();

         // A model written before is checked out again, as the version server wants for a write.
         var modelUri = new Uri("vs:///models/discount.Table");
         App.I.FileResolver.SetReadonly(modelUri, false);
         App.I.FileResolver.WriteAllText(modelUri, Encoding.UTF8, Model);
         // This id of the stored content is the model version handed to the block below.
         var modelId = VtsVersionServerBase.Instance.ResolveFile(modelUri).Id;

         // The row layout uses the same group and field names as the model's input schema below
         // dane; only the root is named zamowienie.
         var root = new RecordSpec(null, "zamowienie");
         var client = new RecordSpec(root, "klient");
         client.AddChild(new FieldSpec(null, "kategoria") { Type = Vts2String.InstanceUnknownSize });
         client.AddChild(new FieldSpec(null, "kwota") { Type = Vts2Decimal.Sm_unknownSizeType });

         var package = new Package();
         var source = package.Add(new RecordSource { Name = "source", Schema = new SchemaSpec { RootRecord = root } });
         // Each tuple becomes one row, three in all, with the amount kept as decimal text such as
         // "7.5".
         foreach (var (category, amount) in new[] { ("A", "100"), ("B", "40"), ("C", "7.5") })
            source.Rows.Add($"<zamowienie><klient kategoria='{category}' kwota='{amount}'/></zamowienie>");
         var model = package.Add(new ModelDesignerBlock { Name = "discount", ModelVerisionForDisplay = new VersionId(modelId) });
         var collector = package.Add(new RecordCollector { Name = "collector" });
         package.Link(source.Output, model.Input);
         package.Link(model.Output, collector.Input);

         package.Run();

         foreach (var record in collector.Records)
            Console.WriteLine(Print(record));
         // Warnings are left out; only messages of other statuses are printed.
         foreach (var error in package.Validate().Where(m => m.Status != ErrorStatus.Warning))
            Console.WriteLine("error: " + error.Message);
         foreach (var error in model.RecordErrors.SelectMany(e => e.Errors))
            Console.WriteLine("record error: " + error.Message);
         // Errors found after the run are only printed, so the exit code stays 0.
         return 0;
      }

      /// <summary>A record as name{field=value, child{...}}.</summary>
      private static string Print(DataRecord a_record)
      {
         var spec = a_record.RecordSpec;
         // Each field prints as name=value, in the spec's field order and read by its index.
         var fields = spec.Fields.Select(f => f.Name + "=" + a_record[f.Idx]);
         // A child spec with no first child contributes nothing. Otherwise each record in that
         // child's Siblings is printed recursively, so a record with field f=1 and two instances
         // of child c gives name{f=1, c{...}, c{...}}.
         var children = spec.ChildRecords.SelectMany(c => a_record.FirstChildAt(c.Idx)?.Siblings ?? Enumerable.Empty<DataRecord>()).Select(Print);
         return spec.Name + "{" + string.Join(", ", fields.Concat(children)) + "}";
      }
   }
}
