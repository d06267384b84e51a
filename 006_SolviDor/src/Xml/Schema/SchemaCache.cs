/*
 * Keeps one process-wide cache of parsed XML schema lists, keyed by an identifier. SetPath gives
 * the directory used for schema names that are not existing files. AddSchema parses a list once
 * per identifier under a lock, and Containes and Get let SchemaValidator fetch the cached list. A
 * schema that fails to read, or reports any error while reading, is left out of its list.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.XPath;
using System.IO;
using SolviDor.Logging;


namespace SolviDor.Xml.Schema
{
    public sealed class SchemaCache
    {
        /// <summary>
        /// Lazy creates the single instance on the first Instance() call, using its default
        /// thread-safe initialisation.
        /// </summary>
        private static readonly System.Lazy<SchemaCache> lazy = new System.Lazy<SchemaCache>(() => new SchemaCache());
        private static readonly object SchemaAddLock = new object();


        private ConcurrentDictionary<string, List<XmlSchema>> SchemaCacheDic;
        private string TheSchemaPath;
		private bool m_error;

        private SchemaCache()
        {
            SchemaCacheDic = new ConcurrentDictionary<string, List<XmlSchema>>();
        }

        public static SchemaCache Instance()
        {
            return lazy.Value;
        }

        public void SetPath(string schemaPath)
        {
            TheSchemaPath = schemaPath;
        }

        public bool Containes(string idf)
        {
            return SchemaCacheDic.ContainsKey(idf);
        }

        public List<XmlSchema> Get(string idf)
        {
            // Throws KeyNotFoundException for an identifier that was never cached, so callers
            // check Containes first.
            return SchemaCacheDic[idf];
        }

        // loads the schemas once per idf, returns true if idf is cached
        public bool AddSchema(string idf, string[] schemaList)
        {
            // The lock makes check, load and add one step, so two threads adding the same
            // identifier do not both parse the files.
            lock (SchemaAddLock)
            {
                if (!SchemaCacheDic.ContainsKey(idf))
                {
                    List<XmlSchema> temp = new List<XmlSchema>();

                    foreach (string schema in schemaList)
                    {
                        XmlSchema item = null;
                        if (File.Exists(schema))
                        {
                            item = CreateNewXMLReader(schema);
                        }
                        else
                        {
                            item = CreateNewXMLReader(Path.Combine(TheSchemaPath, schema));
						}
						if (item != null)
						{
                            temp.Add(item);
						}

                    }
                    // If no schema loaded, nothing is stored and false is returned, so a later
                    // call for the same identifier tries again.
                    if (temp.Count > 0)
                    {
                        SchemaCacheDic.TryAdd(idf, temp);
                    }
                }
            }
            return SchemaCacheDic.ContainsKey(idf);
        }

        /* read a schema from file */
        private XmlSchema CreateNewXMLReader(string path)
        {
            XmlSchema reader = null;

			// Reset for each file; ValidationEventHandler sets it during XmlSchema.Read, and any
			// reported problem discards this schema even when Read returned one.
			m_error = false;

            try
            {
                /* open file */
                using (XmlTextReader xmlreader = new XmlTextReader(new FileStream(path, FileMode.Open, FileAccess.Read)))
                {
                    // With no resolver, the reader does not fetch external resources that the
                    // schema file references.
                    xmlreader.XmlResolver = null;

                    /* read schema */
                    reader = XmlSchema.Read(xmlreader, ValidationEventHandler);
                }

                /* clear target namespace (important, otherwise it creates strange errors) */
                reader.TargetNamespace = null;
            }
            catch (System.Exception e)
            {
                MetaLogging.Instance().LogError("SchemaCache error create xml reader: " + e.Message);
                reader = null;
            }

			if (m_error)
			{
				return null;
			}
            return reader;
        }

        private void ValidationEventHandler(object sender, ValidationEventArgs args)
        {
            MetaLogging.Instance().LogError("SchemaCache error in xmlreader callback: " + args.Message);
            m_error = true;
        }


    }

}
