/*
 * An XML resolver that refuses to resolve or fetch any external resource. Both resolution methods
 * either throw or return null: Instance throws, and InstanceNoException returns null.
 */
using System;
using System.Net;
using System.Xml;

namespace SolviDor.Xml
{
    public sealed class BlockingXmlReader : XmlUrlResolver
    {
        public static readonly BlockingXmlReader Instance = new BlockingXmlReader(true);
        public static readonly BlockingXmlReader InstanceNoException = new BlockingXmlReader(false);

        private readonly bool bThrowException;
        public BlockingXmlReader(bool throwException)
        {
            bThrowException = throwException;
        }

        public override ICredentials Credentials
        {
            // Assigned credentials are discarded, because nothing is ever fetched.
            set { }
        }

        public override object GetEntity(Uri absoluteUri, string role, Type ofObjectToReturn)
        {
            // The text becomes the exception's parameter name, since that is what the
            // single-string ArgumentNullException constructor takes.
            if(bThrowException)
                throw new System.ArgumentNullException("XmlReader not allowed");
            return null;
        }

        public override Uri ResolveUri(Uri baseUri, string relativeUri)
        {
            if (bThrowException)
                throw new System.ArgumentNullException("XmlReader not allowed");
            return null;
        }
    }
}
