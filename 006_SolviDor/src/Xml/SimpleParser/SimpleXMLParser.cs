/*
 * Builds a lightweight element tree from XML text by scanning its UTF-8 bytes for '<' and '>' and
 * recording byte offsets instead of copying text. SimpleXmlParser feeds an XmlStream over the
 * encoded bytes to ParseInternal. ParseInternal has each new XmlElement parse its own tag text out
 * of XmlDocument.XML, attaches it to the current element, and then moves down on an opening tag or
 * back up on a matching closing tag. GetInnerContent later slices the same byte array using the
 * stored offsets, so the bytes and the indexes must stay in step. Lookups go by local name, which
 * ignores any prefix before the first colon.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SolviDor.Xml.SimpleParser
{
    public class SimpleXmlParser
    {
        /// <summary>
        /// Null until the first parse. Assigned at the start of each parse, so after a failed parse
        /// it still holds the partial tree built so far.
        /// </summary>
        public XmlDocument Document { get; protected set; }

        public SimpleXmlParser()
        {
            this.Document = null;
        }

        public bool ParseFile(string file)
        {
            string data;
            // Errors opening or reading the file are not caught here and propagate to the caller,
            // unlike parse errors in ParseString.
            using (var reader = new StreamReader(file, Encoding.UTF8))
            {
                data = reader.ReadToEnd();
            }
            return ParseString(data);
        }

        public bool ParseString(string data)
        {
            // The same byte array backs both the stream and the XmlDocument, so stream positions
            // are valid offsets into XmlDocument.XML.
            var xml = Encoding.UTF8.GetBytes(data);
            var xs = new XmlStream(new MemoryStream(xml));
            bool ret = true;

            try
            {
                ret = this.ParseInternal(xs, xml);
            }
            catch (Exception ex)
            {
                // This also catches the mismatched-closing-tag exception thrown in ParseInternal;
                // the error is logged and reported as false rather than rethrown.
                Logging.MetaLogging.Instance().LogError("exception ParseString: " + ex.Message);
                return false;
            }

            return ret;
        }

        private bool ParseInternal(XmlStream stream, byte[] content)
        {
            this.Document = new XmlDocument(content);

            // current_ele is the open element that new tags are attached to; new_ele collects the
            // offsets of the tag being scanned.
            XmlElement current_ele = this.Document;
            XmlElement new_ele = new XmlElement(this.Document);

            bool newtag_started = false;

            while (stream.HasDataToRead == true)
            {
                // Each byte becomes one char. Bytes of multi-byte UTF-8 sequences are 0x80 or
                // above, so they never match '<' or '>' and positions stay byte offsets.
                char ch = stream.GetNextChar();

                if ('<' == ch)
                {
                    // Position is already past the '<', so this is the index of the first byte
                    // inside the tag. A later '<' before any '>' restarts the tag here.
                    new_ele.OpenTagStartIdx = (int)stream.Postion;
                    newtag_started = true;
                }
                else if ('>' == ch && true == newtag_started)
                {
                    newtag_started = false;

                    // This is the index just past the '>'. For "<a>" at bytes 0..2 the start is 1
                    // and the end is 3, so ParseTag copies 3-1-1 = 1 byte, "a".
                    new_ele.OpenTagEndIdx = (int)stream.Postion;

                    try
                    {
                        new_ele.ParseTag();
                    }
                    catch (Exception)
                    {
                        return false;
                    }

                    // child becomes the next current element. It stays unchanged for self-closing
                    // tags, comments and declarations, becomes the parent after a closing tag, and
                    // becomes the new element after an opening tag.
                    XmlElement child = null;

                    if (new_ele.IsSelfClosing == true)
                    {
                        child = current_ele;
                    }
                    else if (new_ele.IsClosingTag == true)
                    {
                        // This throw is outside the ParseTag try, so it reaches ParseString, which
                        // logs it and returns false. A closing tag at top level is compared
                        // against the document's empty name.
                        if (current_ele.Name != new_ele.Name)
                        {
                            throw new Exception("closing tag does not match opening tag");
                        }

                        child = current_ele.Parent;

                        //save close tag for inner content
                        current_ele.CloseTagStartIdx = new_ele.OpenTagStartIdx;
                        current_ele.CloseTagEndIdx = new_ele.OpenTagEndIdx;

                        // The closing tag itself is not added to the tree.
                        new_ele = null;
                    }
                    else if ((new_ele.NodeType != NodeType.XmlComment) && (new_ele.NodeType != NodeType.XmlDeclaration))
                    {
                        child = new_ele;
                    }
                    else
                    {
                        child = current_ele;
                    }

                    // Comments and declarations are still added as children, but current_ele does
                    // not move into them.
                    if (new_ele != null)
                    {
                        current_ele.AddChild(new_ele);
                    }
                    current_ele = child;
                    new_ele = new XmlElement(this.Document);
                }
            }

            // This is true only when every opened element was closed and the walk is back at the
            // document root; unclosed tags make it false without an exception.
            return current_ele == this.Document;
        }
    }

    public class XmlDocument : XmlElement
    {
        /// <summary>
        /// Holds the full UTF-8 input; every element offset indexes into this array.
        /// </summary>
        public byte[] XML { get; protected set; }

        internal XmlDocument(byte[] xml)
            : base(null)
        {
            this.XML = xml;
            this.NodeType = NodeType.XmlDocument;
        }

        /// <summary>
        /// Prints only the top-level children, with no wrapper tag for the document.
        /// </summary>
        public void Print(StringBuilder sb)
        {
            foreach (var child in this.Childs)
            {
                child.Print(sb);
            }
        }
    }

    public enum NodeType
    {
        XmlDocument,
        XmlElement,
        XmlComment,
        XmlDeclaration
    }

    public class XmlElement
    {
        public NodeType NodeType { get; protected set; }

        public XmlElement Parent { get; protected set; }

        /// <summary>
        /// These are byte offsets into XmlDocument.XML: OpenTagStartIdx points just after '&lt;'
        /// and OpenTagEndIdx just after '&gt;'.
        /// </summary>
        internal int OpenTagStartIdx;
        internal int OpenTagEndIdx;

        /// <summary>
        /// These are set only when a matching closing tag is seen; otherwise they keep the int
        /// default 0, as for self-closing elements.
        /// </summary>
        internal int CloseTagStartIdx;
        internal int CloseTagEndIdx;

        public bool IsClosingTag { get; protected set; }
        public bool IsSelfClosing { get; protected set; }

        public string Name { get; protected set; }

        public string LocalName
        {
            get
            {
                // Only the first colon splits, so "ns:item" gives "item"; a name without a colon
                // is returned whole.
                int p = this.Name.IndexOf(":");
                if (-1 == p)
                {
                    return this.Name;
                }
                return this.Name.Substring(p + 1);
            }
        }

        internal List<XmlElement> Childs;

        private XmlDocument m_doc;

        internal XmlElement(XmlDocument doc)
        {
            this.Name = "";
            this.m_doc = doc;
            this.OpenTagStartIdx = -1;
            this.OpenTagEndIdx = -1;
            this.Childs = new List<XmlElement>();
            this.IsClosingTag = false;
            this.IsSelfClosing = false;
            this.Parent = null;

            this.NodeType = NodeType.XmlElement;
        }

        internal void AddChild(XmlElement ele)
        {
            ele.Parent = this;
            this.Childs.Add(ele);
        }

        internal void ParseTag()
        {
            var idx = this.OpenTagStartIdx;
            // Subtracting 1 drops the '>', so only the bytes between the brackets are taken.
            var len = this.OpenTagEndIdx - 1 - idx;

            // An empty tag such as "<>" leaves Name empty and the node typed as an element.
            if (len <= 0)
            {
                return;
            }

            var tagbuf = new byte[len];
            Array.Copy(this.m_doc.XML, idx, tagbuf, 0, len);

            var tag = Encoding.UTF8.GetString(tagbuf);
            tagbuf = null;

            // Line breaks and tabs become spaces, so a name followed by a newline or tab still
            // ends at the first space.
            tag = tag.Replace('\r', ' ');
            tag = tag.Replace('\n', ' ');
            tag = tag.Replace('\t', ' ');

            if (tag.StartsWith("/"))
            {
                this.IsClosingTag = true;
                tag = tag.Substring(1);
            }

            // This check runs before the comment and declaration tests. "br/" becomes "br", and "a
            // href='x' /" becomes "a href='x' " before the name is cut.
            if (tag.EndsWith("/"))
            {
                tag = tag.Substring(0, tag.Length - 1);
                this.IsSelfClosing = true;
            }

            // With the brackets removed, "<!-- x -->" reads "!-- x --", which this test matches.
            // Comments and declarations keep an empty Name.
            if (tag.StartsWith("!--") && tag.EndsWith("--"))
            {
                this.NodeType = NodeType.XmlComment;
                return;
            }

            if (tag.StartsWith("?") && tag.EndsWith("?"))
            {
                this.NodeType = NodeType.XmlDeclaration;
                return;
            }

            // The name is everything up to the first space; attributes are not parsed.
            var space_idx = tag.IndexOf(' ');
            if (-1 == space_idx)
            {
                this.Name = tag;
            }
            else
            {
                this.Name = tag.Substring(0, space_idx);
            }
        }

        /// <summary>
        /// Writes only tag names, one per line, with no attributes, text or indentation. Comments
        /// and declarations appear as placeholder tags without closing tags.
        /// </summary>
        public void Print(StringBuilder sb)
        {
            sb.Append("<");
            if (this.NodeType == NodeType.XmlDeclaration)
            {
                sb.Append("Declaration");
            }
            else if (this.NodeType == NodeType.XmlComment)
            {
                sb.Append("COMMENT");
            }
            else
            {
                sb.Append(this.Name);
            }
            
            if (this.IsSelfClosing == true)
            {
                sb.Append(" ");
                sb.Append("/");
            }
            sb.AppendLine(">");

            foreach (var child in this.Childs)
            {
                child.Print(sb);
            }

            if ((this.NodeType != NodeType.XmlDeclaration) &&
                (this.NodeType != NodeType.XmlComment) && 
                (this.IsSelfClosing == false))
            {
                sb.Append("</");
                sb.Append(this.Name);
                sb.AppendLine(">");
            }
        }

        public List<XmlElement> GetElementByLocalName(string name)
        {
            var res = new List<XmlElement>();
            // Searches direct children only, not deeper descendants. The result is an empty list,
            // not null, when nothing matches.
            foreach (var child in this.Childs)
            {
                if (child.LocalName == name)
                {
                    res.Add(child);
                }
            }
            return res;
        }

        /// <summary>
        /// returns the element within the given xml path if result is unique else returns null
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public XmlElement GetElementByLocalNamePath(List<string> path)
        {
            return GetElementByLocalNamePath(path.ToArray());
        }

        /// <summary>
        /// returns the element within the given xml path if result is unique else returns null
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public XmlElement GetElementByLocalNamePath(string[] path)
        {
            List<XmlElement> next = null;

            var element = this;


            // Each path step must match exactly one child, and zero or several matches end the
            // walk with null. An empty path returns this element.
            foreach (var p in path)
            {
                next = element.GetElementByLocalName(p);
                if (next == null)
                {
                    return null;
                }
                if (1 != next.Count)
                {
                    // only unique paths are allowed...
                    return null;
                }
                element = next[0];
            }

            // unique path only
            return element;
        }

        public string GetInnerContent()
        {
            try
            {
                var idx = this.OpenTagEndIdx;
                // Takes the bytes from just after the opening '>' to just before the closing '<'.
                // For "<a>hi</a>", OpenTagEndIdx is 3 and CloseTagStartIdx is 6, so len = 6-1-3 =
                // 2 and the result is "hi".
                var len = this.CloseTagStartIdx - 1 - idx;
                if (idx < 0)
                {
                    return "";
                }

                // For an element without a closing tag, CloseTagStartIdx is 0, so len is negative
                // and an empty string is returned.
                if (len < 0)
                {
                    return "";
                }

                var tagbuf = new byte[len];
                Array.Copy(this.m_doc.XML, idx, tagbuf, 0, len);

                var tag = Encoding.UTF8.GetString(tagbuf);
                tagbuf = null;

                // The raw text is returned, including any nested markup, with entities left as
                // they are.
                return tag;
            }
            catch (Exception)
            {

            }
            // Any exception while slicing or decoding also yields an empty string.
            return "";
        }
    }

    /// <summary>
    /// Wraps a stream with byte-at-a-time reads. A null stream reads as empty and reports position
    /// -1.
    /// </summary>
    internal class XmlStream
    {
        private System.IO.Stream m_stream;

        public long Postion
        {
            get
            {
                if (m_stream == null)
                {
                    return -1;
                }
                return m_stream.Position;
            }
        }

        public bool HasDataToRead
        {
            get
            {
                if (m_stream == null)
                {
                    return false;
                }
                if (m_stream.Position >= m_stream.Length)
                {
                    return false;
                }
                return true;
            }
        }

        public XmlStream(System.IO.Stream stream)
        {
            this.m_stream = stream;
        }

        /// <summary>
        /// Returns (char)0 once no data is left; ParseInternal checks HasDataToRead before each
        /// call.
        /// </summary>
        public char GetNextChar()
        {
            if (m_stream == null)
            {
                return (char)0;
            }

            if (false == this.HasDataToRead)
            {
                return (char)0;
            }

            return (char)this.m_stream.ReadByte();
        }

        public void PutBack()
        {
            this.PutBack(1);
        }

        /// <summary>
        /// Moves the position back by count bytes so that those bytes are read again.
        /// </summary>
        public void PutBack(int count)
        {
            if (m_stream == null)
            {
                return;
            }

            this.m_stream.Position = this.m_stream.Position - count;
        }
    }
}
