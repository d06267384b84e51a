/*
 * Wraps XmlDocument so that loading from a stream, file, TextReader or string goes through an
 * XmlReader built from the instance's settings field, which the constructors take from
 * SafeXmlReaderSettings. Those loaders hand the reader to base.Load, while the public
 * Load(XmlReader) override throws, so a caller cannot supply a reader with other settings. Static
 * helpers find descendant elements by name, namespace or path, read first-child text and typed
 * attribute values, and mostly return null or an empty string when something is missing. Instance
 * helpers append children created by this document.
 */
using System;
using System.IO;
using System.Xml;
using SolviDor.Logging;


namespace SolviDor.Xml
{
	public class SafeXmlDocument : XmlDocument
	{
		/// <summary>
		/// Used by every Load overload and by LoadXml. It is public, so replacing or changing it
		/// after construction changes how later loads parse.
		/// </summary>
		public XmlReaderSettings settings;
		public SafeXmlDocument()
		{
            // Whitespace-only text stays in the tree, so WriteToString reproduces the input's
            // whitespace; such a node can also be the first child that GetText inspects.
            this.PreserveWhitespace = true;
            settings = SafeXmlReaderSettings.Instance;
		}

		/// <summary>
		/// With true, a DOCTYPE is skipped instead of making the load throw an XmlException; false
		/// behaves like the parameterless constructor.
		/// </summary>
		public SafeXmlDocument(bool noException)
		{
			this.PreserveWhitespace = true;
			if (noException)
			{
                settings = SafeXmlReaderSettings.InstanceNoException;
			}
			else
				settings = SafeXmlReaderSettings.Instance;
		}

		/// <summary>
		/// The stream is not closed here, so the caller keeps ownership of it.
		/// </summary>
		public override void Load(Stream inStream)
		{
			XmlReader reader = XmlReader.Create(inStream, settings);
			// base.Load is called directly because this class's Load(XmlReader) override throws.
			base.Load(reader);
		}
		/// <summary>
		/// Uses readOnly false, so the file is opened read-write and unshared.
		/// </summary>
		public override void Load(string filename)
		{
			Load(filename,false);
		}

		public  void Load(string filename, bool readOnly)
		{
			FileStream stream=null;
			// Read-only mode lets other handles keep reading and writing the file. Otherwise
			// FileShare.None blocks every other handle while loading. FileMode.Open makes a
			// missing file throw before parsing starts.
			if (readOnly)
			{
				stream = new FileStream(filename, FileMode.Open, System.IO.FileAccess.Read,System.IO.FileShare.ReadWrite);
			}
			else
			{
				stream = new FileStream(filename, FileMode.Open, System.IO.FileAccess.ReadWrite,System.IO.FileShare.None);
			}
			// The finally block closes the file even when parsing throws.
			try
			{
				XmlReader reader = XmlReader.Create(stream, settings);
				base.Load(reader);
			}
			finally
			{
				stream.Close();
			}
		}


		public override void Load(TextReader txtReader)
		{
			XmlReader reader = XmlReader.Create(txtReader, settings);
			base.Load(reader);
		}

		/// <summary>
		/// Rejects caller-built readers so that no load bypasses the settings field; the other
		/// loaders reach XmlDocument's implementation through base.Load instead.
		/// </summary>
		public override void Load(XmlReader reader)
		{
			throw new Exception("do not use XmlReader -> use other function instead");
		}
		public override void LoadXml(string xml)
		{
			StringReader reader = new StringReader(xml);
			XmlReader xmlReader = XmlReader.Create(reader, settings);
			base.Load(xmlReader);
		}

		/// <summary>
		/// Searches all descendants, not only direct children, and takes the first match in
		/// document order. It returns an empty string when nothing matches.
		/// </summary>
		public static string GetText(XmlElement element, string name)
		{
			XmlElement child = GetElement(element, name);
			if (child == null)
			{
				return "";
			}
			return GetText(child);
		}

		/// <summary>
		/// Only the first child counts, and only when it is a text or CDATA node. For
		/// &lt;a&gt;x&lt;b/&gt;&lt;/a&gt; the result is "x", for &lt;a&gt;&lt;b/&gt;x&lt;/a&gt; it
		/// is "", and for &lt;a&gt;x&lt;![CDATA[y]]&gt;&lt;/a&gt; it is just "x".
		/// </summary>
		public static string GetText(XmlNode node)
		{
			if (node == null)
			{
				return "";
			}
			string returnValue = "";

			XmlNode temp = node.FirstChild;
			if (temp == null)
			{
				return "";
			}
			if (temp.NodeType == XmlNodeType.CDATA)
			{
				returnValue = temp.InnerText;
			}
			else if (temp.NodeType == XmlNodeType.Text)
			{
				XmlText text = temp as XmlText;
				if (text == null)
				{
					return "";
				}
				returnValue = text.InnerText;
			}
			else
			{
				return "";
			}
			return returnValue;

		}

		/// <summary>
		/// Unlike GetElement, this looks at direct children only and skips non-element nodes.
		/// </summary>
		public static XmlElement GetFirstChildElement(XmlElement element)
		{
			foreach (XmlNode node in element.ChildNodes)
			{
				if (node.NodeType == XmlNodeType.Element)
				{
					return (XmlElement)node;
				}
			}
			return null;
		}

		/// <summary>
		/// Any exception while writing yields null instead of propagating. Both writers are closed
		/// on either path.
		/// </summary>
		public string WriteToString()
		{
			string returnValue = "";
			StringWriter strWriter = new StringWriter();
			XmlWriterSettings writerSettings = new XmlWriterSettings();
			XmlWriter xwriter = XmlWriter.Create(strWriter, writerSettings);
			try
			{
				this.WriteTo(xwriter);
				// Pushes buffered output into the StringWriter before it is read.
				xwriter.Flush();
				returnValue = strWriter.ToString();
			}
			catch
			{
				returnValue = null;
			}
			xwriter.Close();
			strWriter.Close();
			strWriter.Dispose();
			return returnValue;
		}


		public static XmlElement GetElement(XmlDocument doc, string name)
		{
			return GetElement(doc.DocumentElement, name);
		}

		public static XmlElement GetElement(XmlElement doc, string name)
		{
			return GetElement(doc, name, null);
		}
		/// <summary>
		/// A non-empty ns matches on local name plus namespace URI. Otherwise name is compared with
		/// each descendant's qualified name, so a prefixed element needs "x:Id". doc itself is
		/// never a candidate.
		/// </summary>
		public static XmlElement GetElement(XmlElement doc, string name, string ns)
		{
			XmlNodeList nodeList = null;
			if (null != ns && 0 < ns.Length)
			{
				nodeList = doc.GetElementsByTagName(name,ns);
			}
			else
			{
				nodeList = doc.GetElementsByTagName(name);
			}

			if (nodeList == null)
			{
				return null;
			}
			foreach (XmlNode node in nodeList)
			{
				if (node.NodeType == XmlNodeType.Element)
				{
					return (XmlElement)node;
				}
			}
			return null;
		}

		public static XmlElement GetElement(XmlDocument document, string[] path)
		{
			if (path == null)
			{
				return null;
			}
			if (path.Length == 0)
			{
				return null;
			}
			return GetElement(document.DocumentElement, path);
		}

		/// <summary>
		/// The first segment may name document itself. Every later segment is searched among all
		/// descendants of the previous match, not just its children.
		/// </summary>
		public static XmlElement GetElement(XmlElement document, string[] path)
		{
			if (path == null)
			{
				return null;
			}
			if (path.Length == 0)
			{
				return null;
			}
			XmlElement tmp = null;
			if (document.Name == path[0])
			{
				tmp = document;
			}
			else
			{
				tmp = GetElement(document, path[0]);
			}
			int i=1;
			for (; i < path.Length && tmp != null; i++)
			{
				tmp = GetElement(tmp, path[i]);
			}

			// i-1 indexes the failing segment. With {"a","b","c"} and "c" missing, the loop leaves
			// i at 3 and logs "c". If "a" is missing, the loop never runs and i-1 is 0.
			if (tmp == null)
			{
				MetaLogging.Instance().LogError("xml element " + path[i-1] + " not found");
			}
			return tmp;
		}

		public static XmlElement GetElement(XmlElement doc, PathData data)
		{
			return GetElement(doc, data.NodeName, data.ns);
		}

		public static XmlElement GetElement(XmlDocument document, PathData[] path)
		{
			return GetElement(document.DocumentElement, path);
		}

		/// <summary>
		/// Unlike the string-path version, element itself is never matched. The walk stops at the
		/// first miss, and an empty array returns element unchanged.
		/// </summary>
		public static XmlElement GetElement(XmlElement element, PathData[] path)
		{
			XmlElement tmp = element;
			for (int i = 0; i < path.Length; i++)
			{
				tmp = GetElement(tmp , path[i]);
				if (tmp == null)
				{
					break;
				}
			}
			return tmp;
		}


        /// <summary>
        /// Zero-padded, with no fractional seconds and no offset, whatever the value's Kind.
        /// </summary>
        public static string DateTime2String(DateTime n)
        {
            return (string.Format("{0:0000}-{1:00}-{2:00}T{3:00}:{4:00}:{5:00}",n.Year,n.Month,n.Day,n.Hour,n.Minute,n.Second));
        }

        /// <summary>
        /// The child comes from this document, so parent must belong to it too. A null parent
        /// yields null without creating anything.
        /// </summary>
        public XmlElement AddChildElement(XmlElement parent, string name)
		{
			if (parent == null)
			{
				return null;
			}
			XmlElement child = this.CreateElement(name);
			if (child != null)
			{
				parent.AppendChild(child);
			}
			return child;
		}

		public XmlElement AddNamedTextNode(XmlElement parent, string name, string txt)
		{
			if (parent == null)
			{
				return null;
			}
			XmlElement child = this.AddChildElement(parent, name);
			XmlText text = this.CreateTextNode(txt);
			if (child != null && text != null)
			{
				child.AppendChild(text);
			}
			return child;
		}

		/// <summary>
		/// False for null or empty lists, so the out overloads can report whether anything matched.
		/// </summary>
		private static bool CheckList(XmlNodeList list)
		{
			if (list == null)
			{
				return false;
			}
			if (list.Count <= 0)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Returns null when the path does not resolve; that miss is logged by GetElement.
		/// </summary>
		public static XmlNodeList GetNodeList(XmlDocument document, string[] path, string name)
		{
			XmlElement parent = SafeXmlDocument.GetElement(document, path);
			return GetNodeList(parent, name);
		}


		public static bool GetNodeList(XmlDocument document, string[] path, string name, out XmlNodeList list)
		{
			list = GetNodeList(document, path, name);
			return CheckList(list);
		}

		public static XmlNodeList GetNodeList(XmlElement element, string name)
		{
			if (element == null)
			{
				return null;
			}
			return element.GetElementsByTagName(name);
		}

		public static bool GetNodeList(XmlElement element, string name, out XmlNodeList list)
		{
			list = GetNodeList(element, name);
			return CheckList(list);
		}

		/// <summary>
		/// Matches by qualified attribute name; element must not be null.
		/// </summary>
		public static XmlAttribute GetAttribute(XmlElement element, string name)
		{
			if (element.Attributes == null)
			{
				return null;
			}
			return element.Attributes.GetNamedItem(name) as XmlAttribute;
		}

		public static XmlAttribute GetAttribute(XmlDocument document, string[] path, string name)
		{
			return GetAttribute(document.DocumentElement, path, name);
		}

		public static XmlAttribute GetAttribute(XmlElement element, string[] path, string name)
		{
			XmlElement child = GetElement(element, path);
			if (child == null)
			{
				return null;
			}
			return GetAttribute(child, name);
		}

		public static string GetAttributeValue(XmlElement element, string name)
		{
			XmlAttribute attr = GetAttribute(element, name);
			if (attr == null)
			{
				return null;
			}
			return attr.Value;
		}

		/// <summary>
		/// A missing attribute and unparsable text both give null. Values outside the Int32 range
		/// also fail.
		/// </summary>
		public static int? GetAttributeValueInt(XmlElement element, string name)
		{
			XmlAttribute attr = GetAttribute(element, name);
			if (attr == null)
			{
				return null;
			}
			int value = 0;
			if (!int.TryParse(attr.Value, out value))
			{
				return null;
			}
			return value;
		}

		/// <summary>
		/// DateTime.TryParse uses the current culture, so the accepted formats depend on machine
		/// settings.
		/// </summary>
		public static DateTime? GetAttributeValueDateTime(XmlElement element, string name)
		{
			XmlAttribute attr = GetAttribute(element, name);
			if (attr == null)
			{
				return null;
			}
			DateTime value = new DateTime();
			if (!DateTime.TryParse(attr.Value, out value))
			{
				return null;
			}
			return value;
		}

		/// <summary>
		/// bool.TryParse accepts only "true" or "false", ignoring case, so "1" yields null.
		/// </summary>
		public static bool? GetAttributeValueBoolean(XmlElement element, string name)
		{
			XmlAttribute attr = GetAttribute(element, name);
			if (attr == null)
			{
				return null;
			}
			bool value = false;
			if (!bool.TryParse(attr.Value, out value))
			{
				return null;
			}
			return value;
		}


		/// <summary>
		/// A null or empty ns makes the step match by qualified name.
		/// </summary>
		public struct PathData
		{
			public string NodeName;
			public string ns;
		}
	}

    public static class SafeXmlReaderSettings
    {
        /// <summary>
        /// Each read builds a new object, so changing the returned settings never affects later
        /// reads. DTDs are prohibited, processing instructions dropped and invalid characters
        /// rejected.
        /// </summary>
        public static XmlReaderSettings Instance
        {
            get
            {
                XmlReaderSettings settings = new XmlReaderSettings()
                {
                    CheckCharacters = true,
                    DtdProcessing = DtdProcessing.Prohibit,
                    IgnoreProcessingInstructions = true,
                    IgnoreWhitespace = false,
                    ValidationType = ValidationType.None,
                    ValidationFlags = System.Xml.Schema.XmlSchemaValidationFlags.None,
                    XmlResolver = BlockingXmlReader.Instance,
                };
                return settings;
            }
        }
        /// <summary>
        /// Starts from a fresh Instance and changes only DTD handling and the resolver, so Instance
        /// itself stays unchanged.
        /// </summary>
        public static XmlReaderSettings InstanceNoException
        {
            get
            {
                XmlReaderSettings settings = Instance;
                settings.DtdProcessing = DtdProcessing.Ignore;
                settings.XmlResolver = BlockingXmlReader.InstanceNoException;
                return settings;
            }
        }
    }
}
