// Stand-in for the host's packages (VTS2.Core.Blocks, VTS2.Core.Links): blocks linked port to port,
// validated and run on one thread, saved to and loaded from XML; and the host's own blocks that a
// package of given records needs: a source of rows and a collector of what arrives.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using System.Xml.Serialization;
using VTS2.Base.Data;
using VTS2.Base.Data.Map;
using VTS2.Base.Data.Query;
using VTS2.Core.Links;

namespace VTS2.Core.Blocks
{
   /// <summary>The package that holds the blocks and runs them.</summary>
   public class Package
   {
      [XmlElement("Block")]
      public List<BaseBlock> Blocks { get; } = new List<BaseBlock>();

      /// <summary>The links, by "block.port" at either end.</summary>
      [XmlElement("Link")]
      public List<LinkInfo> Links { get; } = new List<LinkInfo>();

      public bool? GreedyValidation { get; set; }

      [XmlIgnore]
      public bool IsRunning { get; internal set; }

      [XmlIgnore]
      public bool IsModified { get; private set; }

      /// <summary>Marks the package modified; the stand-in evaluates schemas when asked, so a changed schema needs no more.</summary>
      public void SetModified(BaseBlock a_block, bool a_schemaChanged) => IsModified = true;

      public T Add<T>(T a_block) where T : BaseBlock
      {
         Blocks.Add(a_block);
         a_block.Package = this;
         return a_block;
      }

      public void Link(LinkPort a_from, LinkPort a_to)
      {
         Links.Add(new LinkInfo { From = a_from.ToString(), To = a_to.ToString() });
         Connect(a_from, a_to);
      }

      private static void Connect(LinkPort a_from, LinkPort a_to)
      {
         a_from.Other = a_to;
         a_to.Other = a_from;
      }

      /// <summary>Links the ports that Links names.</summary>
      private void RestoreLinks()
      {
         LinkPort port(string a_name) => Blocks.Single(b => b.Name == a_name.Substring(0, a_name.LastIndexOf('.')))
            .Ports.Single(p => p.Name == a_name.Substring(a_name.LastIndexOf('.') + 1));
         foreach (var link in Links)
            Connect(port(link.From), port(link.To));
      }

      /// <summary>
      /// Evaluates every output port's schema afresh (&lt;Port&gt;_GetRecordSchema of its block), as
      /// the designer does; each block keeps the messages of its own ports (not those that a
      /// downstream block's evaluation adds again). Gives the messages of all blocks.
      /// </summary>
      public List<ValidationMsg> Validate()
      {
         var own = Blocks.ToDictionary(b => b, b =>
         {
            b.ValidationErrors.Clear();
            foreach (var port in b.Ports.Where(p => p.Direction == PortInfoAttribute.IO.Output))
               port.Call("_GetRecordSchema");
            return b.ValidationErrors.ToList();
         });
         foreach (var block in Blocks)
         {
            block.ValidationErrors.Clear();
            block.ValidationErrors.AddRange(own[block]);
         }
         return own.Values.SelectMany(m => m).ToList();
      }

      /// <summary>
      /// Runs the package on one thread: validates it running (a package with errors does not run),
      /// prepares each block and its runner (filling the runner's IBlockLinkRunner fields named after
      /// the block's ports), then calls the blocks whose outputs lead nowhere until each says its
      /// input has ended.
      /// </summary>
      public void Run()
      {
         IsRunning = true;
         try
         {
            var errors = Validate().Where(m => m.Status == ErrorStatus.Error).Select(m => m.Message).ToList();
            if (errors.Count > 0)
               throw new InvalidOperationException("The package has errors: " + string.Join("; ", errors));
            var context = new RuntimeThreadContext();
            foreach (var block in Blocks)
            {
               block.RecordErrors.Clear();
               block.InitProcessing();
            }
            foreach (var block in Blocks)
            {
               var runner = block.ThreadRunners?[context];
               foreach (var port in block.Ports)
                  runner?.GetType().GetField(port.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.SetValue(runner, context[port]);
               block.InitProcessingThread(context);
            }
            var ends = Blocks.Where(b => !b.Ports.Any(p => p.Direction == PortInfoAttribute.IO.Output && p.Other != null)).ToList();
            while (ends.Count > 0)
               ends.RemoveAll(b => !b.Process(null, new QueryRecord(), context));
         }
         finally
         {
            IsRunning = false;
         }
      }

      /// <summary>A package of clones of the blocks (Clone), linked the same way.</summary>
      public Package Clone()
      {
         var copy = new Package { GreedyValidation = GreedyValidation };
         foreach (var block in Blocks)
            copy.Add(block.Clone());
         copy.Links.AddRange(Links);
         copy.RestoreLinks();
         return copy;
      }

      /// <summary>The package's XML; the types of its blocks and of mapping operations are the serializer's extra types.</summary>
      public string Save()
      {
         var writer = new StringWriter();
         Serializer(Blocks.Select(b => b.GetType())).Serialize(writer, this);
         return writer.ToString();
      }

      /// <summary>Reads a package that Save wrote; a_blockTypes are the types of its blocks beyond the host's own.</summary>
      public static Package Load(string a_xml, params Type[] a_blockTypes)
      {
         var package = (Package)Serializer(a_blockTypes).Deserialize(new StringReader(a_xml));
         foreach (var block in package.Blocks)
         {
            block.Package = package;
            block.AfterDeserialization(new PackageContext());
         }
         package.RestoreLinks();
         return package;
      }

      private static XmlSerializer Serializer(IEnumerable<Type> a_blockTypes)
         => new XmlSerializer(typeof(Package), a_blockTypes.Concat(SchemaMapInPlace.OperationTypes).Distinct().ToArray());

      public class LinkInfo
      {
         [XmlAttribute]
         public string From { get; set; }

         [XmlAttribute]
         public string To { get; set; }
      }
   }

   /// <summary>
   /// The host's source of given records: each row is XML whose element names are records of
   /// Schema and whose attributes are their fields' values (invariant text), e.g.
   /// &lt;dane&gt;&lt;klient kategoria="A" kwota="100"/&gt;&lt;/dane&gt;.
   /// </summary>
   public class RecordSource : BaseBlock
   {
      [PortInfo(PortInfoAttribute.IO.Output)]
      [XmlIgnore]
      public LinkPort Output;

      private int m_next;

      public SchemaSpec Schema { get; set; }

      [XmlElement("Row")]
      public List<string> Rows { get; } = new List<string>();

      public IRootedBso Output_GetRecordSchema() => Schema.RootRecord;

      protected internal override void InitProcessing() => m_next = 0;

      /// <summary>Puts the next row's record on Output; false when the rows have ended.</summary>
      protected internal override bool ProcessData(LinkPort a_caller, QueryRecord a_what, RuntimeThreadContext a_context)
      {
         if (m_next == Rows.Count)
            return false;
         a_context[Output].PutData(ToRecord(Schema.RootRecord, XElement.Parse(Rows[m_next++])));
         return true;
      }

      private static DataRecord ToRecord(RecordSpec a_spec, XElement a_row)
      {
         var record = new DataRecord(a_spec);
         foreach (var attribute in a_row.Attributes())
            record.SetParsing(a_spec.Fields[attribute.Name.LocalName], attribute.Value);
         foreach (var element in a_row.Elements())
            record.AppendChild(ToRecord(a_spec.ChildRecords[element.Name.LocalName], element));
         return record;
      }
   }

   /// <summary>The host's collector: keeps the records that arrive on Input in a run.</summary>
   public class RecordCollector : BaseBlock
   {
      [PortInfo(PortInfoAttribute.IO.Input)]
      [XmlIgnore]
      public LinkPort Input;

      [XmlIgnore]
      public List<DataRecord> Records { get; private set; } = new List<DataRecord>();

      protected internal override void InitProcessing() => Records = new List<DataRecord>();

      protected internal override bool ProcessData(LinkPort a_caller, QueryRecord a_what, RuntimeThreadContext a_context)
      {
         var input = a_context[Input];
         var record = input.GetData(a_what);
         if (record == null)
            return !input.IsInputEof();
         Records.Add(record);
         return true;
      }
   }
}

namespace VTS2.Core.Links
{
   using VTS2.Core.Blocks;

   /// <summary>A link's records on one thread: what the upstream block put and the downstream block has not read yet.</summary>
   internal class LinkRunner : IBlockLinkRunner
   {
      private readonly Queue<DataRecord> m_records = new Queue<DataRecord>();
      private readonly LinkPort m_from;
      private readonly RuntimeThreadContext m_context;
      private bool m_ended;

      public LinkRunner(LinkPort a_from, RuntimeThreadContext a_context)
      {
         m_from = a_from;
         m_context = a_context;
      }

      /// <summary>The next record; with none waiting, the upstream block is asked once (its false ends the input).</summary>
      public DataRecord GetData(QueryRecord a_query)
      {
         if (m_records.Count == 0 && !m_ended)
            m_ended = !m_from.Block.Process(m_from, a_query, m_context);
         return m_records.Count > 0 ? m_records.Dequeue() : null;
      }

      public bool IsInputEof() => m_ended && m_records.Count == 0;

      public void PutData(DataRecord a_record) => m_records.Enqueue(a_record);
   }
}
