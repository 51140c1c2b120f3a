/*
 * Checks two model-designer features: that the designer block and its annotation expose their
 * display names, descriptions and category through TypeDescriptor, and that XmlSchemaMerger.Merge
 * joins two XSD texts. The merge tests feed two small schemas, Input and Output, which share a
 * root element and a named complex type, and inspect the result either raw or compiled. The Paths
 * helper compiles a merged text and walks every element reachable from the global 'dane' element.
 * Each test is independent and uses only constants and the merger's return value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml.Schema;
using VTS2.Profiles.ModelDesigner.Blocks;
using VTS2.Profiles.ModelDesigner.Data.Map;
using VTS2.Profiles.ModelDesigner.Utils;
using Xunit;

namespace Tests.ModelDesigner
{
   /// <summary>Job M7: the Res* attributes show the texts of Properties/Resources.resx through TypeDescriptor.</summary>
   public class LocalizedNamesTests
   {
      [Fact]
      public void BlockAndPropertiesShowResxTexts()
      {
         // Indexing the AttributeCollection by type returns the class-level attribute of that
         // type, which is cast to read its text.
         var block = TypeDescriptor.GetAttributes(typeof(ModelDesignerBlock));
         Assert.Equal("Model Designer", ((DisplayNameAttribute)block[typeof(DisplayNameAttribute)]).DisplayName);
         Assert.Equal("MD", ((DescriptionAttribute)block[typeof(DescriptionAttribute)]).Description);

         // Properties are looked up by name in the PropertyDescriptorCollection, and their
         // DisplayName and Description come from the attributes on each member.
         var props = TypeDescriptor.GetProperties(typeof(ModelDesignerBlock));
         Assert.Equal("Logical Root", props["RootPathXml"].DisplayName);
         Assert.Equal("Root of logical printout inside of archiTekt model", props["RootPathXml"].Description);
         Assert.Equal("Version", props["ModelVerisionForDisplay"].DisplayName);
         Assert.Equal("Conversion policy Name", props["ConversionPolicyName"].DisplayName);
         Assert.Equal("Name of conversion policy for Model Designer", props["ConversionPolicyName"].Description);
      }

      [Fact]
      public void AnnotationAndCategoryShowResxTexts()
      {
         var annotation = TypeDescriptor.GetAttributes(typeof(ACallModelDesigner));
         Assert.Equal("Revision of yml file based on configuration of Model Designer", ((DisplayNameAttribute)annotation[typeof(DisplayNameAttribute)]).DisplayName);
         Assert.Equal("Selected, detemines which version of archITekt model will be used. Setting null will set the version to \"aktualna\"",
            TypeDescriptor.GetProperties(typeof(ACallModelDesigner))["ModelVerisionForDisplay"].Description);

         // ResCategory is internal and not used on a member yet: made as the property grid would meet it.
         var categoryType = typeof(ModelDesignerBlock).Assembly.GetType("VTS2.Profiles.ModelDesigner.Utils.ResCategoryAttribute");
         // Activator.CreateInstance picks the constructor that takes the resource key. The key is
         // the block's display-name key, so the category text equals the block's display name.
         Assert.Equal("Model Designer", ((CategoryAttribute)Activator.CreateInstance(categoryType, "ModelDesigner_DispName")).Category);
      }
   }

   /// <summary>Job M6, its XmlSchemaMerger half: merging the XSD texts of a model.</summary>
   public class XmlSchemaMergerTests
   {
      /// <summary>
      /// Head opens a schema with the xs prefix bound to the XSD namespace. Each constant below
      /// appends a body and closes it.
      /// </summary>
      private const string Head = "<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema'>";

      private const string Input = Head +
         "<xs:element name='dane'><xs:complexType><xs:sequence>" +
         "<xs:element name='klient' type='klientType'/>" +
         "</xs:sequence></xs:complexType></xs:element>" +
         "<xs:complexType name='klientType'><xs:sequence><xs:element name='kategoria' type='xs:string'/></xs:sequence></xs:complexType>" +
         "</xs:schema>";

      /// <summary>
      /// Output puts an anonymous 'wynik' under 'dane' and redeclares 'klientType' with an extra
      /// 'obrot'. A merge must therefore join both the root's sequences and the same-named global
      /// type.
      /// </summary>
      private const string Output = Head +
         "<xs:element name='dane'><xs:complexType><xs:sequence>" +
         "<xs:element name='wynik'><xs:complexType><xs:sequence><xs:element name='rabat' type='xs:decimal'/></xs:sequence></xs:complexType></xs:element>" +
         "</xs:sequence></xs:complexType></xs:element>" +
         "<xs:complexType name='klientType'><xs:sequence><xs:element name='kategoria' type='xs:string'/><xs:element name='obrot' type='xs:decimal'/></xs:sequence></xs:complexType>" +
         "</xs:schema>";

      /// <summary>The paths of the elements under the schema's compiled top element 'dane'.</summary>
      private static List<string> Paths(string a_xsd)
      {
         // Compile is needed because ElementSchemaType stays null until the set is compiled, for
         // named and anonymous types alike.
         var set = new XmlSchemaSet();
         set.Add(XmlSchema.Read(new StringReader(a_xsd), null));
         set.Compile();
         var paths = new List<string>();
         void Walk(XmlSchemaElement a_element, string a_path)
         {
            paths.Add(a_path);
            // The 'as' casts give null for simple types or non-sequence content, and the empty
            // collection then ends the recursion. Paths are recorded parent first.
            var sequence = (a_element.ElementSchemaType as XmlSchemaComplexType)?.ContentTypeParticle as XmlSchemaSequence;
            foreach (XmlSchemaElement child in sequence?.Items ?? new XmlSchemaObjectCollection())
               Walk(child, a_path + "/" + child.Name);
         }
         // Single throws when the schema has no global 'dane', or more than one.
         Walk(set.GlobalElements.Values.Cast<XmlSchemaElement>().Single(e => e.Name == "dane"), "dane");
         return paths;
      }

      [Fact]
      public void MergeKeepsTheElementsOfBoth()
      {
         var merged = XmlSchemaMerger.Merge(Input, Output);
         // The paths are sorted, so this test does not check in what order the two sources'
         // children end up.
         Assert.Equal(new[] { "dane", "dane/klient", "dane/klient/kategoria", "dane/klient/obrot", "dane/wynik", "dane/wynik/rabat" }, Paths(merged).OrderBy(p => p));
      }

      [Fact]
      public void SameNamedComplexTypesAreMerged()
      {
         // The schema is read but not compiled, so Items shows the merger's own output. There must
         // be exactly one 'klientType', holding Input's child before Output's.
         var merged = XmlSchema.Read(new StringReader(XmlSchemaMerger.Merge(Input, Output)), null);
         var type = merged.Items.OfType<XmlSchemaComplexType>().Single(t => t.Name == "klientType");
         Assert.Equal(new[] { "kategoria", "obrot" }, ((XmlSchemaSequence)type.Particle).Items.Cast<XmlSchemaElement>().Select(e => e.Name));
      }

      [Fact]
      public void ReferencesMergeByTheElementTheyNameAndOtherParticlesAreSkipped()
      {
         // In the template, {0} fills the root sequence and {1} names a global string element for
         // a ref to point at.
         const string Refs = Head + "<xs:element name='dane'><xs:complexType><xs:sequence>{0}</xs:sequence></xs:complexType></xs:element><xs:element name='{1}' type='xs:string'/></xs:schema>";
         // The first source has a ref to 'a' plus xs:any, and the second a ref to 'b' plus an
         // xs:choice. Only the two refs are expected, in source order.
         var merged = XmlSchema.Read(new StringReader(XmlSchemaMerger.Merge(
            string.Format(Refs, "<xs:element ref='a'/><xs:any/>", "a"),
            string.Format(Refs, "<xs:element ref='b'/><xs:choice><xs:element name='c' type='xs:string'/></xs:choice>", "b"))), null);
         var dane = merged.Items.OfType<XmlSchemaElement>().Single(e => e.Name == "dane");
         var sequence = (XmlSchemaSequence)((XmlSchemaComplexType)dane.SchemaType).Particle;
         Assert.Equal(new[] { "a", "b" }, sequence.Items.OfType<XmlSchemaElement>().Select(e => e.RefName.Name));
      }

      [Fact]
      public void EmptyTextChangesNothing()
      {
         // An empty text on either side gives the same result as merging the other text alone, and
         // two empty texts give an empty string.
         Assert.Equal(XmlSchemaMerger.Merge(Output), XmlSchemaMerger.Merge("", Output));
         Assert.Equal(XmlSchemaMerger.Merge(Input), XmlSchemaMerger.Merge(Input, ""));
         Assert.Equal(string.Empty, XmlSchemaMerger.Merge("", ""));
         // These paths are not sorted, so their order is the parent-first walk of Input's tree.
         Assert.Equal(new[] { "dane", "dane/klient", "dane/klient/kategoria" }, Paths(XmlSchemaMerger.Merge("", Input)));
      }
   }
}
