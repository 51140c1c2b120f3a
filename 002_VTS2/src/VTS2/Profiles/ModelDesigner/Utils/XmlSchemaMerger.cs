/*
 * Combines several XSD texts into one schema. The first non-empty text becomes MergedSchema
 * unchanged. Each later one is parsed and compiled on its own, then its top-level items are folded
 * in. An element or type that matches an existing one by qualified name has its sequence children
 * added to the existing one; every other item is appended. MergedSchemaText caches the serialized
 * result, and each merge clears that cache.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Schema;

namespace VTS2.Profiles.ModelDesigner.Utils
{
	public class XmlSchemaMerger
	{
		/// <summary>
		/// Collects every validation message from reads and compiles, one per line, across all
		/// merges.
		/// </summary>
		private readonly StringBuilder m_sbValidationError = new StringBuilder();
		private string m_mergedSchemaText;

		public string MergedSchemaText
		{
			get
			{
				// When no schema is held, the result is empty, so it is recomputed on every read.
				if (string.IsNullOrEmpty(m_mergedSchemaText))
				{
					m_mergedSchemaText = ConvertToString();
				}
				return m_mergedSchemaText;
			}
		}

		public XmlSchema MergedSchema { get; private set; }

		/// <summary>
		/// Re-parses the serialized text into a fresh compiled schema that is separate from
		/// MergedSchema.
		/// </summary>
		public XmlSchema RebuildMergedSchema()
		{
			return CreateXmlSchema(MergedSchemaText);
		}

		private void ValidationEventHandler(object sender, ValidationEventArgs args)
		{
			m_sbValidationError.Append("Validation error: " + args.Message + "\n");
		}

		private XmlSchema CreateXmlSchema( string a_strXmlSchema )
		{
			// Schema validation problems go to the handler instead of being thrown.
			XmlSchema kSchema = XmlSchema.Read( new StringReader( a_strXmlSchema ), ValidationEventHandler );

			XmlSchemaSet kSchemaSet = new XmlSchemaSet();
			kSchemaSet.Add( kSchema );
			kSchemaSet.ValidationEventHandler += ValidationEventHandler;
			// Compiling fills in QualifiedName and ElementSchemaType, which the merge matches and
			// walks.
			kSchemaSet.Compile();
			return kSchema;
		}

		private string ConvertToString()
		{
			if( MergedSchema == null )
			{
				return string.Empty;
			}

			using( StringWriter sw = new StringWriter() )
			{
				MergedSchema.Write( sw );
				return sw.ToString();
			}
		}

		/// <summary>
		/// Merges the schema texts in turn, the first non-empty one as the base, and returns the
		/// merged text.
		/// </summary>
		public static string Merge( params string[] a_schemas )
		{
			XmlSchemaMerger merger = new XmlSchemaMerger();
			foreach( string schema in a_schemas )
			{
				merger.MergeSchema( schema );
			}
			return merger.MergedSchemaText;
		}

		public virtual void MergeSchema( string a_schema )
		{
			if( a_schema.Length == 0 )
			{
				return;
			}

			// Clears the cached text so the next read serializes the updated schema.
			m_mergedSchemaText = null;

			if( MergedSchema == null )
			{
				MergedSchema = CreateXmlSchema( a_schema );
				return;
			}

			XmlSchema kNewSchema = CreateXmlSchema( a_schema );

			foreach( XmlSchemaObject schemaObject in kNewSchema.Items )
			{
				XmlSchemaElement firstElement = schemaObject as XmlSchemaElement;

				if( firstElement != null )
				{
					XmlSchemaElement secondElement =
						MergedSchema.Items
							.OfType<XmlSchemaElement>()
							.FirstOrDefault( st => st.QualifiedName == firstElement.QualifiedName );

					if( secondElement != null )
					{
						// Only sequence children are merged. For example, an existing Root(A) plus
						// an incoming Root(A, B) becomes Root(A, B).
						MergeSchemaElements( firstElement, secondElement );
						continue;
					}
				}
				XmlSchemaType firstType = schemaObject as XmlSchemaType;

				if( firstType != null )
				{
					XmlSchemaType secondType =
						MergedSchema.Items
							.OfType<XmlSchemaType>()
							.FirstOrDefault( st => st.QualifiedName == firstType.QualifiedName );

					if( secondType != null )
					{
						// If either type is not complex, the merge does nothing, so that incoming
						// type is neither merged nor appended.
						MergeSchemaComplexTypes( firstType as XmlSchemaComplexType, secondType as XmlSchemaComplexType );
						continue;
					}
				}
				// Items with no namesake are appended as they are, along with anything that is
				// neither an element nor a type.
				MergedSchema.Items.Add( schemaObject );
			}
		}

		private void MergeSchemaElements( XmlSchemaElement firstElement, XmlSchemaElement secondElement )
		{
			if( ( firstElement == null ) || ( secondElement == null ) )
			{
				return;
			}

			// Uses the compiled element type, so named types referenced by the elements are merged
			// as well as inline ones.
			MergeSchemaComplexTypes( firstElement.ElementSchemaType as XmlSchemaComplexType,
									 secondElement.ElementSchemaType as XmlSchemaComplexType );
		}

		private void MergeSchemaComplexTypes( XmlSchemaComplexType firstType, XmlSchemaComplexType secondType )
		{
			if( ( firstType == null ) || ( secondType == null ) )
			{
				return;
			}

			// Nothing happens unless both particles are sequences; choice and all groups are left
			// untouched.
			MergeSchemaSequences( firstType.Particle as XmlSchemaSequence, secondType.Particle as XmlSchemaSequence );
		}

		/// <summary>
		/// Adds to the second sequence every element of the first that it lacks by qualified name,
		/// the referenced one for a reference; existing elements are never replaced, and other
		/// particles are left out.
		/// </summary>
		private void MergeSchemaSequences( XmlSchemaSequence firstSequence, XmlSchemaSequence secondSequence )
		{
			if( firstSequence == null || secondSequence == null )
			{
				return;
			}

			foreach( XmlSchemaElement firstElement in firstSequence.Items.OfType<XmlSchemaElement>() )
			{
				XmlSchemaElement secondElement =
					secondSequence.Items.OfType<XmlSchemaElement>()
								  .FirstOrDefault( st => firstElement.QualifiedName == st.QualifiedName );

				if( secondElement == null )
				{
					secondSequence.Items.Add( firstElement );
				}
			}
		}
	}
}
