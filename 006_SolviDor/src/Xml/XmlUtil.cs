/*
 * Appends a named child holding a value to xmlElement, creating it in that element's owner
 * document. A null or empty value adds nothing unless addEmptyVals is true, in which case an empty
 * child is added.
 */
using System.Xml;

namespace SolviDor.Xml
{
    public static class XmlUtil
    {
        /// <summary>
        /// CDATA keeps the value unescaped; an empty value with addEmptyVals gives
        /// &lt;name&gt;&lt;![CDATA[]]&gt;&lt;/name&gt;.
        /// </summary>
        public static void InsertCData(string name, string value, ref XmlElement xmlElement, bool addEmptyVals = false)
        {
            XmlDocument xmlDoc = xmlElement.OwnerDocument;
            XmlElement xmlElem = xmlDoc.CreateElement(name);
            XmlCDataSection cDataSection;
            if (addEmptyVals && string.IsNullOrEmpty(value))
            {
                cDataSection = xmlDoc.CreateCDataSection("");
            }
            else if (!string.IsNullOrEmpty(value))
            {
                cDataSection = xmlDoc.CreateCDataSection(value);
            }
            else
                return;
            xmlElem.AppendChild(cDataSection);

            xmlElement.AppendChild(xmlElem);
        }
        /// <summary>
        /// InnerText escapes markup characters in the value when the element is written.
        /// </summary>
        public static void InsertStringVal(string name, string value, ref XmlElement xmlElement, bool addEmptyVals = false)
        {
            XmlDocument xmlDoc = xmlElement.OwnerDocument;
            XmlElement xmlElem = xmlDoc.CreateElement(name);
            if (addEmptyVals && string.IsNullOrEmpty(value))
            {
                xmlElem.InnerText = "";
            }
            else if (!string.IsNullOrEmpty(value))
            {
                xmlElem.InnerText = value.ToString();
            }
            else
                return;
            
            xmlElement.AppendChild(xmlElem);
        }
    }
}
