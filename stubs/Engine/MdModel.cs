// Stand-in for the model engine's models: the XML content of a version in the version server:
// <model><input>xs:schema</input><output>xs:schema</output><rule><when path="g/f" equals=".."/>
// <set path="g/f" value=".."/><set attribute="GUID" value=".."/></rule><attribute id="GUID" name=".." type=".."/></model>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Schema;
using RentaRel.archITekt.Core.Api.Algorithms;
using RentaRel.Framework;
using RentaRel.VersionServer;

namespace VSoft.Algorithms.Engine
{
   /// <summary>A group of the model's XSDs: its fields (name to kind) and groups.</summary>
   internal class GroupDef
   {
      public string Name;
      public bool List;
      public readonly Dictionary<string, string> Fields = new Dictionary<string, string>();
      public readonly List<GroupDef> Groups = new List<GroupDef>();

      public GroupDef Group(string a_name) => Groups.Find(g => g.Name == a_name);
   }

   /// <summary>A when or set: the group path below dane, the field, the text.</summary>
   internal class RuleStep
   {
      public string[] Groups;
      public string Field;
      public string Value;
   }

   internal class Rule
   {
      public List<RuleStep> Whens = new List<RuleStep>();
      public List<RuleStep> Sets = new List<RuleStep>();
      public Dictionary<Guid, string> Attributes = new Dictionary<Guid, string>();
   }

   internal class MdModel
   {
      public GroupDef Dane = new GroupDef { Name = "dane" };
      public List<Rule> Rules = new List<Rule>();
      public AttributeInfo[] Attributes;

      /// <summary>The model's XML (content kept as text or as bytes); a model that is not there throws.</summary>
      public static XElement Read(Guid a_id)
      {
         var content = ObjectBuilder.GetInstance<IVersionServerService>().GetValidContent(a_id);
         var text = content is byte[] bytes ? new StreamReader(new MemoryStream(bytes)).ReadToEnd() : content as string;
         if (string.IsNullOrEmpty(text))
            throw new InvalidOperationException("Model not found: " + a_id);
         return XElement.Parse(text);
      }

      /// <summary>The xs:schema element under input or output, null when there is none.</summary>
      public static XElement Schema(XElement a_model, string a_part) => a_model.Element(a_part)?.Elements().FirstOrDefault();

      public static AttributeInfo[] ReadAttributes(XElement a_model) =>
         a_model.Elements("attribute").Select(a => new AttributeInfo
         {
            Id = Guid.Parse((string)a.Attribute("id")),
            Name = (string)a.Attribute("name"),
            Type = (string)a.Attribute("type")
         }).ToArray();

      /// <summary>Builds the groups of both XSDs and checks every rule path against them.</summary>
      public static MdModel Load(Guid a_id)
      {
         var xml = Read(a_id);
         var model = new MdModel { Attributes = ReadAttributes(xml) };
         model.AddXsd(Schema(xml, "input"));
         model.AddXsd(Schema(xml, "output"));
         foreach (var r in xml.Elements("rule"))
         {
            var rule = new Rule();
            foreach (var w in r.Elements("when"))
               rule.Whens.Add(model.Step((string)w.Attribute("path"), (string)w.Attribute("equals")));
            foreach (var s in r.Elements("set"))
            {
               if (s.Attribute("attribute") != null)
                  rule.Attributes[Guid.Parse((string)s.Attribute("attribute"))] = (string)s.Attribute("value");
               else
                  rule.Sets.Add(model.Step((string)s.Attribute("path"), (string)s.Attribute("value")));
            }
            model.Rules.Add(rule);
         }
         return model;
      }

      /// <summary>The kind of an attribute's value, from its type name as the profile reads it.</summary>
      public string AttributeKind(Guid a_id)
      {
         var type = Attributes.FirstOrDefault(a => a.Id == a_id)?.Type ?? "";
         bool has(string a_part) => type.IndexOf(a_part, StringComparison.OrdinalIgnoreCase) >= 0;
         if (has("bool")) return "boolean";
         if (has("dictionary") || has("version")) return "guid";
         if (has("number") || has("percent")) return "decimal";
         return "string";
      }

      private void AddXsd(XElement a_schema)
      {
         if (a_schema == null)
            throw new InvalidOperationException("The model has no input or output schema");
         var schema = XmlSchema.Read(a_schema.CreateReader(), null);
         var set = new XmlSchemaSet();
         set.Add(schema);
         set.Compile();
         var top = schema.Items.OfType<XmlSchemaElement>().FirstOrDefault(e => e.Name == "dane")
            ?? throw new InvalidOperationException("The model's schema has no element 'dane'");
         AddElements(Dane, top.ElementSchemaType);
      }

      private static void AddElements(GroupDef a_group, XmlSchemaType a_type)
      {
         if (!((a_type as XmlSchemaComplexType)?.ContentTypeParticle is XmlSchemaSequence seq))
            return;
         foreach (var e in seq.Items.OfType<XmlSchemaElement>())
         {
            var type = e.ElementSchemaType;
            if (type is XmlSchemaComplexType)
            {
               var group = a_group.Group(e.Name);
               if (group == null)
                  a_group.Groups.Add(group = new GroupDef { Name = e.Name, List = e.MaxOccursString == "unbounded" });
               AddElements(group, type);
            }
            else if (!a_group.Fields.ContainsKey(e.Name))
               a_group.Fields[e.Name] = Kind(type);
         }
      }

      private static string Kind(XmlSchemaType a_type)
      {
         switch (a_type.TypeCode)
         {
            case XmlTypeCode.DateTime: return "dateTime";
            case XmlTypeCode.Date: return "date";
            case XmlTypeCode.Decimal: return "decimal";
            case XmlTypeCode.Boolean: return "boolean";
            default: return a_type.Name == "guid" || a_type.BaseXmlSchemaType?.Name == "guid" ? "guid" : "string";
         }
      }

      /// <summary>A path group/.../field from dane; one that names no field of the model throws.</summary>
      private RuleStep Step(string a_path, string a_value)
      {
         var parts = (a_path ?? "").Split('/');
         var group = Dane;
         for (int i = 0; i < parts.Length - 1 && group != null; i++)
            group = group.Group(parts[i]);
         if (group == null || !group.Fields.ContainsKey(parts.Last()))
            throw new InvalidOperationException("The model's path '" + a_path + "' names no field of the model");
         return new RuleStep { Groups = parts.Take(parts.Length - 1).ToArray(), Field = parts.Last(), Value = a_value };
      }
   }
}
