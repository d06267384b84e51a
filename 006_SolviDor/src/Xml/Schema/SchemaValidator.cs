/*
 * Checks an XmlDocument against the schema list cached under an identifier in SchemaCache,
 * collecting every validation message reported. Each instance keeps its own error flag and list,
 * and both are reset at the start of each Validate call.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using SolviDor.Xml;
using SolviDor.Logging;

namespace SolviDor.Xml.Schema
{
    public sealed class SchemaValidator
    {
        private bool m_error;
        private List<String> m_ErrorList;


        public SchemaValidator()
        {
            m_error = false;
            m_ErrorList = new List<String>();

        }

        private void ValidationEventHandler(object sender, System.Xml.Schema.ValidationEventArgs args)
        {
            MetaLogging.Instance().LogError("error in Validate: " + args.Message);
            m_ErrorList.Add(args.Message);
            m_error = true;
        }

        /// <summary>
        /// Returns the live list, which the next Validate call clears.
        /// </summary>
        public List<String> GetErrorList()
        {
            return m_ErrorList;
        }

        
        /// <summary>
        /// Returns false when the identifier is not cached, when validation throws, or when any
        /// validation event fires. The handler does not check severity, so warnings count too. The
        /// document's Schemas are replaced by a new set holding only the cached schemas.
        /// </summary>
        public bool Validate(string idf, XmlDocument xml)
        {

            if (!SchemaCache.Instance().Containes(idf))
            {
                return false;
            }

            List<XmlSchema> schemaList = SchemaCache.Instance().Get(idf);
            if (schemaList == null)
            {
                MetaLogging.Instance().LogError("CheckWithParser, schemaList is null");
                return false;
            }

            m_error = false;
            m_ErrorList.Clear();

            try
            {
                // get all schemas
                // anyway the new SchemaValidator construction seems ot be necessary
                xml.Schemas = new XmlSchemaSet();
                foreach (XmlSchema schemafile in schemaList)
                {
                    xml.Schemas.Add(schemafile);
                }
                ValidationEventHandler handler = new ValidationEventHandler(ValidationEventHandler);
                xml.Validate(handler);

            }
            catch (UnauthorizedAccessException e)
            {
                MetaLogging.Instance().LogError("UnauthorizedAccessException in parse xml: " + e.Message);
                return false;
            }
            catch (Exception e)
            {
                MetaLogging.Instance().LogError("exception in parse xml: " + e.Message);
                return false;
            }

            if (m_error)
            {
                MetaLogging.Instance().LogError("Validate return false");
                return false;
            }

            return true;
        }


    }
}
