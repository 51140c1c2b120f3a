/*
 * Two test classes check the profile's start-up and its reading of model schemas. StartUpTests
 * checks that repeated Module.Init and runtime-component initialization register the facade, the
 * version server service and the mapping extension only once. It also checks that a host without
 * version server configuration gets a MemoryVersionServer, and that the engine assembly is looked
 * for in the base folder and then in the EXTRA_PROBING_DIRS folders, in separate AppDomains.
 * ModelSchemaTests writes models to the version server and checks how VmdElementWrapper turns
 * their XSDs into RecordSpecs, reads attributes, reports schema errors, and maps input fields to a
 * record with AttachDynamic.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BindingFlags = System.Reflection.BindingFlags;
using RentaRel.archITekt.Core.Api.Algorithms;
using RentaRel.Framework;
using RentaRel.VersionServer;
using VSoft.Algorithms.Engine;
using VTS2.Base.Data;
using VTS2.Base.Data.Map;
using VTS2.Profiles.ModelDesigner;
using VTS2.Profiles.ModelDesigner.Blocks;
using VTS2.Profiles.ModelDesigner.Data.Map;
using VTS2.Profiles.ModelDesigner.Properties;
using VTS2.Profiles.VersionServer.Common;
using Tests.VersionServer;
using Xunit;

namespace Tests.ModelDesigner
{
   /// <summary>Job M1: the profile's start-up finds the model engine and registers it.</summary>
   public class StartUpTests : IClassFixture<VersionServerFixture>
   {
      [Fact]
      public void M1_InitRegistersTheEngineFacadeAndTheExtensionOnce()
      {
         // The service is taken before Init so the test can show that Init leaves an existing
         // registration in place.
         var store = ObjectBuilder.GetInstance<IVersionServerService>();
         Module.Init();
         Module.Init(); // a second start keeps what the first registered
         Assert.IsType<MdFacade>(ObjectBuilder.GetInstance<IMdFacade>());
         Assert.Same(store, ObjectBuilder.GetInstance<IVersionServerService>());

         new VtsServiceRuntimeComponentVmd().Initialize();
         new VtsServiceRuntimeComponentVmd().Initialize();
         // Single proves that the second Initialize did not add another factory to the global
         // list.
         Assert.Single(SchemaMapInPlace.GlobalExtensions.OfType<VmdSmipExtensionFactory>());
      }

      [Fact]
      public void M1_WithoutVersionServerTheEngineRegistersOne()
      {
         // The lambda runs in a new host whose configuration is empty; it leaves the type name in
         // the domain data "result", and the test expects InNewHost to return it.
         var name = VersionServerFixture.InNewHost("<configuration/>", () =>
         {
            Module.Init();
            AppDomain.CurrentDomain.SetData("result", ObjectBuilder.GetInstance<IVersionServerService>().GetType().Name);
         });
         Assert.Equal("MemoryVersionServer", name);
      }

      /// <summary>A new host on a copy of the test folder less the engine, which is then put in an extra dir.</summary>
      [Fact]
      public void M1_EngineIsProbedInExtraDirsElseNamesTheSearchedPaths()
      {
         const string Dll = "VSoft.Algorithms.Engine.dll";
         // A unique temp folder keeps runs apart; "plugins" is created, but "lib" is named in the
         // config and never created.
         var folder = Path.Combine(Path.GetTempPath(), "m1-" + Guid.NewGuid().ToString("N"));
         Directory.CreateDirectory(Path.Combine(folder, "plugins"));
         // Every DLL except the engine is copied, so the first start cannot find the engine.
         foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll").Where(f => Path.GetFileName(f) != Dll))
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
         // The probing list is read in order: "lib" and then "plugins".
         File.WriteAllText(Path.Combine(folder, "host.config"), "<configuration><appSettings><add key='EXTRA_PROBING_DIRS' value='lib;plugins'/></appSettings></configuration>");
         try
         {
            var error = Assert.Throws<InvalidOperationException>(() => Start(folder));
            // Expected search order: the base folder, given as "" so that Path.Combine yields
            // folder\dll, then lib, then plugins.
            var paths = new[] { "", "lib", "plugins" }.Select(d => Path.Combine(folder, d, Dll));
            Assert.Equal("Cannot find MD plugin assembly, searched paths: " + string.Join(", ", paths), error.Message);

            // Placing the engine in the last probed folder shows that the extra folders are really
            // searched.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Dll), paths.Last());
            // Start returns the facade assembly's location, so equality shows the facade was
            // loaded from plugins.
            Assert.Equal(paths.Last(), Start(folder));
         }
         finally
         {
            // Recursive delete in finally removes the copied folder even when an assertion fails.
            Directory.Delete(folder, true);
         }
      }

      /// <summary>Module.Init() in a new host on a_folder; gives the facade's file.</summary>
      private static object Start(string a_folder)
      {
         // ApplicationBase and ConfigurationFile point the new domain at the copy, so probing and
         // appSettings come from there.
         var domain = AppDomain.CreateDomain("host", null, new AppDomainSetup { ApplicationBase = a_folder, ConfigurationFile = Path.Combine(a_folder, "host.config") });
         try
         {
            // The callback runs inside the new domain; its result crosses back only through
            // SetData and GetData.
            domain.DoCallBack(() =>
            {
               Module.Init();
               AppDomain.CurrentDomain.SetData("result", ObjectBuilder.GetInstance<IMdFacade>().GetType().Assembly.Location);
            });
            return domain.GetData("result");
         }
         finally
         {
            // Unloading releases the assemblies the domain loaded before the folder is deleted.
            AppDomain.Unload(domain);
         }
      }
   }

   /// <summary>Job M6: VmdElementWrapper turns a model's XSDs, kept in the version server, into record schemas.</summary>
   public class ModelSchemaTests : IClassFixture<VersionServerFixture>
   {
      /// <summary>
      /// Runs before each test, since xUnit creates a new instance per test.
      /// </summary>
      public ModelSchemaTests()
      {
         Module.Init();
      }

      /// <summary>
      /// Every schema declares a named simple type 'guid' restricting xs:string, so fields can use
      /// type 'guid'; a_top can be changed to test a root other than dane.
      /// </summary>
      private static string Xsd(string a_elements, string a_top = "dane") =>
         "<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema'>" +
         "<xs:simpleType name='guid'><xs:restriction base='xs:string'/></xs:simpleType>" +
         $"<xs:element name='{a_top}'><xs:complexType><xs:sequence>{a_elements}</xs:sequence></xs:complexType></xs:element></xs:schema>";

      /// <summary>
      /// a_more adds raw attributes to the group element, for example maxOccurs.
      /// </summary>
      private static string Group(string a_name, string a_elements, string a_more = "") =>
         $"<xs:element name='{a_name}'{a_more}><xs:complexType><xs:sequence>{a_elements}</xs:sequence></xs:complexType></xs:element>";

      private static string Field(string a_name, string a_type) => $"<xs:element name='{a_name}' type='{a_type}'/>";

      /// <summary>
      /// The documentation with source 'EmptyName' supplies uwagi's display text, which the wrapper
      /// uses as the field's FieldName.
      /// </summary>
      private static readonly string Output = "<output>" + Xsd(Group("wynik", Field("rabat", "xs:decimal") +
         "<xs:element name='uwagi' type='xs:string'><xs:annotation><xs:documentation source='EmptyName'>Uwagi do rabatu</xs:documentation></xs:annotation></xs:element>")) + "</output>";

      /// <summary>Writes a model to vs:///m6/a_name.Table and gives its id.</summary>
      private static Guid Model(string a_name, string a_parts) =>
         VtsVersionServerBase.Instance.ResolveFile(VersionServerFixture.Write($"/m6/{a_name}.Table", "<model>" + a_parts + "</model>")).Id;

      /// <summary>Records as name{...} (* multiple, ! mandatory), fields as name:type (=FieldName).</summary>
      private static string Shape(RecordSpec a_rec) =>
         a_rec.Name + (a_rec.Multiple ? "*" : "") + (a_rec.Mandatory ? "!" : "") + "{" + string.Join(",",
            a_rec.Fields.Select(f => f.Name + ":" + f.Type + (f.Mandatory ? "!" : "") + (f.FieldName == null ? "" : "=" + f.FieldName))
               .Concat(a_rec.ChildRecords.Select(Shape))) + "}";

      /// <summary>
      /// Reads a private instance field by reflection; the tests use it for _dicUnnamedFields and
      /// _dynamicSrcResolvers.
      /// </summary>
      private static T Internal<T>(object a_obj, string a_field) =>
         (T)a_obj.GetType().GetField(a_field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(a_obj);

      [Fact]
      public void M6_LoadBuildsTypedNestedAndRepeatedRecords()
      {
         // The input covers each simple type, a named and a restricted guid, nesting, a repeated
         // group, a choice and an empty complex type.
         var id = Model("types", "<input>" + Xsd(
            Field("kiedy", "xs:dateTime") + Field("dzien", "xs:date") + Field("kwota", "xs:decimal") + Field("vip", "xs:boolean") +
            Field("nazwa", "xs:string") + Field("id", "guid") + Field("ile", "xs:int") + Field("waga", "xs:double") +
            "<xs:element name='ref'><xs:simpleType><xs:restriction base='guid'><xs:maxLength value='36'/></xs:restriction></xs:simpleType></xs:element>" +
            Group("klient", Group("adres", Field("miasto", "xs:string")) + Group("konto", Field("saldo", "xs:decimal"), " maxOccurs='unbounded'")) +
            "<xs:element name='kontakt'><xs:complexType><xs:choice>" + Field("tel", "xs:string") + Field("mail", "xs:string") + "</xs:choice></xs:complexType></xs:element>" +
            "<xs:element name='znacznik'><xs:complexType/></xs:element>") +
            "</input>" + Output);

         var wrapper = new VmdElementWrapper(id);
         var msgs = new List<ValidationMsg>();
         Assert.True(wrapper.Load(true, msgs.Add));
         Assert.Empty(msgs);
         // xs:int and xs:double both become decimal; both guid forms become guid;
         // maxOccurs='unbounded' marks konto multiple; both choice branches become fields; the
         // empty type becomes an empty record; the root dane is mandatory.
         Assert.Equal("dane!{kiedy:dateTime,dzien:date,kwota:decimal,vip:boolean,nazwa:string,id:guid,ile:decimal,waga:decimal,ref:guid,klient{adres{miasto:string},konto*{saldo:decimal}},kontakt{tel:string,mail:string},znacznik{}}",
            Shape(wrapper.inputSchema.RootRecord));
         Assert.Equal("dane!{wynik{rabat:decimal,uwagi:string=Uwagi do rabatu}}", Shape(wrapper.outSchema.RootRecord));
         // The wrapper keeps, per group path, a map from documentation text back to the element
         // name.
         Assert.Equal("uwagi", Internal<Dictionary<SchemaPath, Dictionary<string, string>>>(wrapper, "_dicUnnamedFields")["\\wynik"]["Uwagi do rabatu"]);
         // Loading with attributes on, but with none defined, gives an empty list rather than
         // null.
         Assert.Empty(wrapper.Attributes);
      }

      [Fact]
      public void M6_AttributesAreOptionalFieldsTypedByName()
      {
         // Six attributes a0 to a5 with ids differing only in the final digit i.
         var attributes = string.Concat(new[] { "number", "Boolean", "dictionary version", "version", "percent", "date" }.Select((t, i) => $"<attribute id='6f1c2a3e-0000-4000-8000-00000000000{i}' name='a{i}' type='{t}'/>"));
         var id = Model("attributes", "<input>" + Xsd(Field("kwota", "xs:decimal")) + "</input>" + Output + attributes);

         var wrapper = new VmdElementWrapper(id);
         Assert.True(wrapper.Load(true, _ => { }));
         // number and percent give decimal, Boolean gives boolean, both version kinds give guid,
         // date gives string, and none is mandatory.
         Assert.Equal(new[] { "a0:decimal", "a1:boolean", "a2:guid", "a3:guid", "a4:decimal", "a5:string" },
            wrapper.Attributes.Select(f => f.Name + ":" + f.Type + (f.Mandatory ? "!" : "")));
         // Each attribute field carries an annotation holding the attribute's id and name.
         var tag = wrapper.Attributes[5].GetAnnotation<AMdTableAttribute>();
         Assert.Equal((new Guid("6f1c2a3e-0000-4000-8000-000000000005"), "a5"), (tag.Id, tag.AttributeName));

         // Loading with false skips attributes and leaves the list null.
         Assert.True(wrapper.Load(false, _ => { }));
         Assert.Null(wrapper.Attributes);
      }

      [Fact]
      public void M6_NoDaneThrowsXsdErrorsAreReportedNoSchemaLoadsNothing()
      {
         // A top element other than dane makes Load throw instead of returning false.
         var noDane = new VmdElementWrapper(Model("nodane", "<input>" + Xsd(Field("kwota", "xs:decimal"), "dane2") + "</input>" + Output));
         var error = Assert.Throws<InvalidOperationException>(() => noDane.Load(false, _ => { }));
         Assert.Equal(Resources.ModelDesignerBlock_GetSchema_NoRootElementNamed_Dane, error.Message);

         var msgs = new List<ValidationMsg>();
         // An unknown attribute on an element still loads, but adds one message naming the
         // attribute.
         var badAttribute = new VmdElementWrapper(Model("badattribute", "<input>" + Xsd("<xs:element name='kwota' type='xs:decimal' foo='1'/>") + "</input>" + Output));
         Assert.True(badAttribute.Load(false, msgs.Add));
         Assert.Equal(ErrorStatus.ERROR, Assert.Single(msgs).Status);
         Assert.Contains("'foo'", msgs[0].Message);

         // Without an input part, Load returns false and sets neither schema, even though an
         // output part exists.
         var noInput = new VmdElementWrapper(Model("noinput", Output));
         Assert.False(noInput.Load(true, _ => { }));
         Assert.Null(noInput.inputSchema);
         Assert.Null(noInput.outSchema);
      }

      [Fact]
      public void M6_AttachDynamicMapsInputFieldsAndNamesEveryMissingOne()
      {
         // The model needs kwota, klient\\kategoria, klient\\kraj and rok; rec holds kwota, and
         // its parent top holds kategoria and kwota.
         var id = Model("dynamic", "<input>" + Xsd(Field("kwota", "xs:decimal") + Group("klient", Field("kategoria", "xs:string") + Field("kraj", "xs:string")) + Field("rok", "xs:decimal")) + "</input>" + Output);
         var top = new RecordSpec(null, "top");
         new FieldSpec(top, "kategoria");
         new FieldSpec(top, "kwota");
         var rec = new RecordSpec(top, "rec");
         var kwota = new FieldSpec(rec, "kwota");

         var wrapper = new VmdElementWrapper(id);
         // AttachDynamic requires a prior Load.
         Assert.Equal("VmdElementWrapper not Loaded", Assert.Throws<InvalidOperationException>(() => wrapper.AttachDynamic(rec)).Message);
         wrapper.Load(false, _ => { });
         // Missing names are listed in the message: rok, then klient\\kraj.
         var error = Assert.Throws<InvalidOperationException>(() => wrapper.AttachDynamic(rec));
         Assert.Equal($"Cannot map input fields for table '{id}': rok, klient\\kraj", error.Message);
         // A failed call still counts, so a retry needs a new wrapper, as below.
         Assert.Equal("VmdElementWrapper.AttachDynamic alread called", Assert.Throws<InvalidOperationException>(() => wrapper.AttachDynamic(rec)).Message);

         new FieldSpec(top, "rok");
         new FieldSpec(rec, "kraj");
         wrapper = new VmdElementWrapper(id);
         wrapper.Load(false, _ => { });
         wrapper.AttachDynamic(rec);
         var resolvers = Internal<Dictionary<SchemaPath, List<PathResolver>>>(wrapper, "_dynamicSrcResolvers");
         // Root inputs resolve to rec's own kwota rather than top's, showing that the nearer
         // record wins, and to top's rok.
         Assert.Equal(new BaseSchemaObject[] { kwota, top.Fields["rok"] }, resolvers[SchemaPath.Root].Select(r => r.Target));
         // Group klient's inputs resolve to top's kategoria and rec's new kraj.
         Assert.Equal(new BaseSchemaObject[] { top.Fields["kategoria"], rec.Fields["kraj"] }, resolvers["\\klient"].Select(r => r.Target));
      }
   }
}
