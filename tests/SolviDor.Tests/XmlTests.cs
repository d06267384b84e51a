/*
 * Covers the XML side of the library. This includes SafeXmlDocument's lookup helpers and its
 * refusal of DTDs, external entities and reader-based loading, XmlUtil's element inserts and the
 * SimpleXmlParser tree. It also covers schema loading and validation through SchemaCache and
 * SchemaValidator, and the security-layer script and response classes. Documents are built from
 * inline strings; the Load helper parses them through SafeXmlDocument before validation. The
 * schema test writes its XSD files to a temporary folder and registers them under ids starting
 * with "xmltests-". It then checks that ids added on one thread are visible to threads reading the
 * cache.
 */
using System.Xml;
using SolviDor.Xml;
using SolviDor.Xml.Schema;
using SolviDor.Xml.SecurityLayer;
using SimpleXmlParser = SolviDor.Xml.SimpleParser.SimpleXmlParser;
using Xunit;

namespace SolviDor.Tests;

public class XmlTests
{
    /// <summary>
    /// Namespace bound to the sl: prefix in the response documents below.
    /// </summary>
    const string SL = "http://www.buergerkarte.at/namespaces/securitylayer/1.2#";

    [Fact]
    public void SafeXmlDocumentLoadsAndFindsElementsAndAttributes()
    {
        var doc = new SafeXmlDocument();
        doc.LoadXml("<card id='7' issued='2024-05-01T10:00:00' active='true' n='x'><holder><name>Anna</name><note><![CDATA[a<b]]></note></holder></card>");

        // GetElement walks the name path from the document root, one child per step.
        XmlElement name = SafeXmlDocument.GetElement(doc, new[] { "card", "holder", "name" });
        Assert.Equal("Anna", SafeXmlDocument.GetText(name));
        // GetText returns CDATA content unescaped, and "" when the child is missing.
        Assert.Equal("a<b", SafeXmlDocument.GetText(doc.DocumentElement, "note"));
        Assert.Equal("", SafeXmlDocument.GetText(doc.DocumentElement, "missing"));
        // A path that does not start at the root element finds nothing.
        Assert.Null(SafeXmlDocument.GetElement(doc, new[] { "holder", "missing" }));
        Assert.Equal("holder", SafeXmlDocument.GetFirstChildElement(doc.DocumentElement).Name);
        Assert.Equal(7, SafeXmlDocument.GetAttributeValueInt(doc.DocumentElement, "id"));
        // A non-numeric value gives null from the int getter, and a missing attribute gives null
        // from GetAttributeValue.
        Assert.Null(SafeXmlDocument.GetAttributeValueInt(doc.DocumentElement, "n"));
        Assert.Equal(new DateTime(2024, 5, 1, 10, 0, 0), SafeXmlDocument.GetAttributeValueDateTime(doc.DocumentElement, "issued"));
        Assert.True(SafeXmlDocument.GetAttributeValueBoolean(doc.DocumentElement, "active"));
        Assert.Null(SafeXmlDocument.GetAttributeValue(doc.DocumentElement, "none"));
        // GetNodeList looks below the path for the named elements and reports whether any were
        // found.
        Assert.True(SafeXmlDocument.GetNodeList(doc, new[] { "card" }, "name", out XmlNodeList list));
        Assert.Single(list);
        Assert.False(SafeXmlDocument.GetNodeList(doc.DocumentElement, "none", out _));

        // The added text node escapes '&' on output.
        doc.AddNamedTextNode(doc.DocumentElement, "added", "v&1");
        Assert.Contains("<added>v&amp;1</added>", doc.WriteToString());
        // Dates are written without fraction or time zone.
        Assert.Equal("2024-05-01T09:08:07", SafeXmlDocument.DateTime2String(new DateTime(2024, 5, 1, 9, 8, 7)));
    }

    [Fact]
    public void SafeXmlDocumentRefusesDtdsAndExternalEntities()
    {
        const string xxe = "<!DOCTYPE r [<!ENTITY x SYSTEM 'file:///etc/passwd'>]><r>&x;</r>";
        // The default document rejects any DOCTYPE.
        Assert.Throws<XmlException>(() => new SafeXmlDocument().LoadXml(xxe));
        // the lenient reader skips the DTD, so the entity stays undeclared and is never fetched
        Assert.Throws<XmlException>(() => new SafeXmlDocument(true).LoadXml(xxe));
        var lenient = new SafeXmlDocument(true);
        // In lenient mode, a DTD without entities loads.
        lenient.LoadXml("<!DOCTYPE r [<!ELEMENT r ANY>]><r>ok</r>");
        Assert.Equal("ok", lenient.DocumentElement!.InnerText);

        // Loading from an XmlReader is refused with a plain Exception.
        Assert.Throws<Exception>(() => new SafeXmlDocument().Load(XmlReader.Create(new StringReader("<r/>"))));
        // Both resolver instances refuse the entity: one throws ArgumentNullException, the other
        // returns null.
        Assert.Throws<ArgumentNullException>(() => BlockingXmlReader.Instance.GetEntity(new Uri("file:///etc/passwd"), "", typeof(Stream)));
        Assert.Null(BlockingXmlReader.InstanceNoException.GetEntity(new Uri("file:///etc/passwd"), "", typeof(Stream)));
    }

    [Fact]
    public void SafeXmlDocumentLoadsFilesAndStreams()
    {
        string file = Path.GetTempFileName();
        File.WriteAllText(file, "<r><a>1</a></r>");
        var doc = new SafeXmlDocument();
        // A file path and a stream both load into the same instance, each replacing the previous
        // document.
        doc.Load(file, true);
        Assert.Equal("1", doc.DocumentElement!.InnerText);
        doc.Load(new MemoryStream("<s/>"u8.ToArray()));
        Assert.Equal("s", doc.DocumentElement!.Name);
        File.Delete(file);
    }

    [Theory]
    [InlineData("v", false, "<p><n><![CDATA[v]]></n></p>", "<p><n>v</n></p>")]
    [InlineData("", true, "<p><n><![CDATA[]]></n></p>", "<p><n></n></p>")]
    [InlineData("", false, "<p />", "<p />")]
    public void XmlUtilInsertsValuesAndEmptyOnlyWhenAsked(string value, bool addEmpty, string cdata, string text)
    {
        var doc = new XmlDocument();
        XmlElement p = doc.CreateElement("p");
        // Both inserts append a child n when the value is non-empty or addEmpty is set; otherwise
        // p stays empty.
        XmlUtil.InsertCData("n", value, ref p, addEmpty);
        Assert.Equal(cdata, p.OuterXml);
        p = doc.CreateElement("p");
        XmlUtil.InsertStringVal("n", value, ref p, addEmpty);
        Assert.Equal(text, p.OuterXml);
    }

    [Fact]
    public void SimpleXmlParserBuildsTreeAndInnerContent()
    {
        var parser = new SimpleXmlParser();
        // The declaration is kept as a node, which Print later shows first.
        Assert.True(parser.ParseString("<?xml version='1.0'?><!-- c --><sl:Resp xmlns:sl='u'><sl:Data a='1'><x>1</x><y/></sl:Data><sl:Data>2</sl:Data><one>ü&lt;</one></sl:Resp>"));

        // Paths match local names, so "Resp" finds sl:Resp, while Name keeps the prefix.
        var one = parser.Document.GetElementByLocalNamePath(new[] { "Resp", "one" });
        // Inner content is the raw source text, so &lt; is not decoded.
        Assert.Equal("ü&lt;", one.GetInnerContent());
        // The path lookup returns null when a step matches more than one element, as Data does
        // here.
        Assert.Null(parser.Document.GetElementByLocalNamePath(new List<string> { "Resp", "Data" })); // not unique
        var datas = parser.Document.GetElementByLocalNamePath(new[] { "Resp" }).GetElementByLocalName("Data");
        // GetElementByLocalName lists every match; the first Data's inner content keeps its child
        // markup as written.
        Assert.Equal("<x>1</x><y/>", datas[0].GetInnerContent());
        Assert.Equal("sl:Data", datas[0].Name);

        var sb = new System.Text.StringBuilder();
        parser.Document.Print(sb);
        // Print writes empty elements as "<y />".
        Assert.Contains("<y />", sb.ToString());
        Assert.StartsWith("<Declaration>", sb.ToString());

        // Mismatched closing tags make ParseString return false.
        Assert.False(parser.ParseString("<a><b></a>"));
    }

    [Fact]
    public void SchemaValidatorChecksAgainstSchemasFromTheSchemaFolder()
    {
        string dir = Directory.CreateTempSubdirectory("solvidor-xsd").FullName;
        File.WriteAllText(Path.Combine(dir, "card.xsd"),
            "<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema'><xs:element name='card'><xs:complexType><xs:sequence>" +
            "<xs:element name='cin' type='xs:int'/></xs:sequence></xs:complexType></xs:element></xs:schema>");
        File.WriteAllText(Path.Combine(dir, "pin.xsd"),
            "<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema'><xs:element name='pin' type='xs:string'/></xs:schema>");
        File.WriteAllText(Path.Combine(dir, "broken.xsd"),
            "<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema'><xs:element name='b' type='xs:string' minOccurs='x'/></xs:schema>");
        var cache = SchemaCache.Instance();
        cache.SetPath(dir);
        // Plain names resolve against the folder set by SetPath, and an absolute path works too;
        // both files end up under one id.
        Assert.True(cache.AddSchema("xmltests-card", new[] { "card.xsd", Path.Combine(dir, "pin.xsd") }));
        Assert.Equal(2, cache.Get("xmltests-card").Count);
        // A missing file, or an XSD that fails to load, makes AddSchema return false.
        Assert.False(cache.AddSchema("xmltests-missing", new[] { "nothere.xsd" }));
        Assert.False(cache.AddSchema("xmltests-broken", new[] { "broken.xsd" }));

        var validator = new SchemaValidator();
        Assert.True(validator.Validate("xmltests-card", Load("<card><cin>12</cin></card>")));
        // A document passes when it matches any schema of the set, so <pin> is valid under the
        // card id.
        Assert.True(validator.Validate("xmltests-card", Load("<pin>1234</pin>")));
        // "ab" is not an xs:int, which gives exactly one error in GetErrorList.
        Assert.False(validator.Validate("xmltests-card", Load("<card><cin>ab</cin></card>")));
        Assert.Single(validator.GetErrorList());
        // An id that was never registered fails validation.
        Assert.False(validator.Validate("xmltests-unknown", Load("<card/>")));

        // schemas added for new ids while other threads validate through the cache
        string[] ids = Enumerable.Range(0, 20000).Select(i => "xmltests-more-" + i).ToArray();
        int added = 0;
        bool missed = false;
        var readers = Enumerable.Range(0, 2).Select(_ => new Thread(() =>
        {
            // Readers keep checking until every id has been added.
            for (int n; (n = Volatile.Read(ref added)) < ids.Length;)
                missed |= n > 0 && !cache.Containes(ids[n - 1]);
        })).ToList();
        readers.ForEach(r => r.Start());
        for (int i = 0; i < ids.Length; i++)
        {
            cache.AddSchema(ids[i], new[] { "pin.xsd" });
            Volatile.Write(ref added, i + 1);
        }
        readers.ForEach(r => r.Join());
        Assert.False(missed);
    }

    static System.Xml.XmlDocument Load(string xml)
    {
        var doc = new SafeXmlDocument();
        doc.LoadXml(xml);
        return doc;
    }

    [Fact]
    public void CardChannelScriptRunsThroughInfoboxRequestAndResponse()
    {
        // Passing true adds a cold reset before the APDUs; with start 0 they are numbered 1 and 2
        // of 2.
        var script = new CardChannelScript(true, 0);
        script.AddCommandApdu("00A4040C");
        // The second argument becomes the expectedSW attribute.
        script.AddCommandApdu("00B0000000", "9000");
        string request = script.GetInfoboxUpdateRequest();
        Assert.Contains("<sl:XMLContent><Script><Reset cold='true' /><CommandAPDU sequence='1' of='2' >00A4040C</CommandAPDU>" +
                        "<CommandAPDU sequence='2' of='2' expectedSW='9000' >00B0000000</CommandAPDU></Script></sl:XMLContent>", request);
        // With its single quotes turned into double quotes, the request must load as XML.
        Load(request.Replace("'", "\""));
        // Starting at 5 numbers the lone APDU 5 of 5.
        Assert.Equal("<Script><CommandAPDU sequence='5' of='5' >00</CommandAPDU></Script>", Script(5, "00"));

        var resp = new XmlResponse();
        Assert.True(resp.LoadFromString($"<sl:InfoboxReadResponse xmlns:sl='{SL}'><sl:BinaryFileData><sl:XMLContent><Result>" +
            "<ATR> 3B DD </ATR><ResponseAPDU sequence='1' rc='0' SW='9000'>AA</ResponseAPDU><ResponseAPDU sequence='x' rc='1' SW='6A82'/>" +
            "</Result></sl:XMLContent></sl:BinaryFileData></sl:InfoboxReadResponse>"));
        Assert.Equal(XmlResponseType.InfoboxRead, resp.Type);
        // The ATR is trimmed, a sequence that does not parse becomes -1 and a missing body becomes
        // "". swError is set because one APDU reports SW 6A82 with rc 1.
        Assert.True(resp.ParseCardChannelResponse(out string atr, out List<ResponseAPDU> apdus, out bool swError));
        Assert.Equal("3B DD", atr);
        Assert.Equal(new[] { (1, "9000", "AA"), (-1, "6A82", "") }, apdus.Select(a => (a.sequence, a.sw, a.content)));
        Assert.True(swError);
        // ParseError returns false for a response that is not an error.
        Assert.False(resp.ParseError(out _, out _));
    }

    static string Script(int start, string apdu)
    {
        var s = new CardChannelScript(false, start);
        s.AddCommandApdu(apdu);
        return s.GenerateScript();
    }

    [Theory]
    [InlineData("NullOperationResponse", XmlResponseType.NullOperation)]
    [InlineData("CreateXMLSignatureResponse", XmlResponseType.CreateXMLSignature)]
    [InlineData("InfoboxUpdateResponse", XmlResponseType.InfoboxUpdate)]
    [InlineData("GetStatusResponse", XmlResponseType.GetStatus)]
    [InlineData("SomethingElse", XmlResponseType.Error)]
    public void XmlResponseTypeFollowsTheRootElement(string root, XmlResponseType type)
    {
        var resp = new XmlResponse();
        // The response type follows the root element's local name; an unknown name maps to Error.
        Assert.True(resp.LoadFromString($"<sl:{root} xmlns:sl='{SL}'/>"));
        Assert.Equal(type, resp.Type);
    }

    [Fact]
    public void XmlResponseParsesErrorsCardManagementAndKeyValues()
    {
        var err = new XmlResponse();
        Assert.True(err.LoadFromString($"<sl:ErrorResponse xmlns:sl='{SL}'><sl:ErrorCode>6001</sl:ErrorCode><sl:Info>abgebrochen</sl:Info></sl:ErrorResponse>"));
        // ParseError reads the numeric ErrorCode and the Info text.
        Assert.True(err.ParseError(out int code, out string info));
        Assert.Equal((6001, "abgebrochen"), (code, info));
        // Malformed XML fails to load, and ToString on a response that never loaded returns null.
        Assert.False(new XmlResponse().LoadFromString("<unclosed>"));
        Assert.Null(new XmlResponse().ToString());

        var cm = new XmlResponse();
        // Pin results map by application: SecureSignatureApplication to sig and
        // CertifiedApplication to enc, with "ok" giving true and "failed" false.
        Assert.True(cm.LoadFromString("<x:CardManagementResponse xmlns:x='http://www.solvidor.at/namespace/securitylayer/extension/1.1#'>" +
            "<x:Pin ApplicationIdentifier='SecureSignatureApplication' Result='ok'/><x:Pin ApplicationIdentifier='CertifiedApplication' Result='failed'/></x:CardManagementResponse>"));
        Assert.Equal(XmlResponseType.CardManagement, cm.Type);
        Assert.True(cm.ParseCardManagementResponse(out bool sig, out bool enc));
        Assert.Equal((true, false), (sig, enc));

        var kv = new XmlResponse();
        Assert.True(kv.LoadFromString($"<sl:InfoboxReadResponse xmlns:sl='{SL}'><sl:AssocArrayData><sl:Pair Key='EHIC'><sl:Base64Content>QUJD</sl:Base64Content></sl:Pair></sl:AssocArrayData></sl:InfoboxReadResponse>"));
        // The key lookup ignores case, and the Base64Content text comes back undecoded.
        Assert.True(kv.ParseReadResponseKeyValue("ehic", out string value));
        Assert.Equal("QUJD", value);
        // A missing key returns false, and a key-value response does not parse as a card-channel
        // response.
        Assert.False(kv.ParseReadResponseKeyValue("Grunddaten", out _));
        Assert.False(kv.ParseCardChannelResponse(out _, out _, out _));
    }
}
