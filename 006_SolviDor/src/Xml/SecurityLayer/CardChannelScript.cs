using SolviDor.Xml;
using System;
using System.Collections.Generic;
using System.Text;

namespace SolviDor.Xml.SecurityLayer
{
    /// <summary>
    /// Builds the script by plain string concatenation. APDU and expectedSW values are inserted
    /// verbatim, so they must not contain '&lt;', '&amp;' or a single quote.
    /// </summary>
    public class CardChannelScript
    {
        private readonly bool ResetCard;
        private readonly int StartIdx;

        private List<CommandAPDU> ApduList;

        private class CommandAPDU
        {
            public string apdu;
            public string expectedSW;
        }

        /// <summary>
        /// Erstellt ein neues CardChannel Script
        /// </summary>
        /// <param name="ResetCard">sende ein Reset an die Karte vor der Ausführung der Kommandos</param>
        /// <param name="StartIdx">Index des ersten Skript-Kommandos (0 - automatische Nummerierung ab 1)</param>
        public CardChannelScript(bool ResetCard, int StartIdx)
        {
            // Zero or negative values mean automatic numbering starting at 1.
            if (StartIdx <= 0)
                StartIdx = 1;
            this.ResetCard = ResetCard;
            this.StartIdx = StartIdx;
            ApduList = new List<CommandAPDU>();
        }

        /// <summary>
        /// Zum Skript hinzufügen einer Kommando APDU
        /// </summary>
        /// <param name="apdu">Kommando APDU</param>
        public void AddCommandApdu(string apdu)
        {
            // An empty expectedSW leaves the attribute out of the script.
            AddCommandApdu(apdu, "");
        }

        /// <summary>
        /// Zum Skript hinzufügen einer Kommando APDU
        /// </summary>
        /// <param name="apdu">Kommando APDU</param>
        /// <param name="expectedSW">(optional) erwartetes Fehler SW</param>
        public void AddCommandApdu(string apdu, string expectedSW)
        {
            CommandAPDU ca = new CommandAPDU();
            ca.apdu = apdu;
            ca.expectedSW = expectedSW;
            ApduList.Add(ca);
        }

        /// <summary>
        /// erzeugt das Skript als String
        /// im Regelfall (InfoboxUpdateRequest) wird nur Skript.Content benötigt
        /// Skript stellt den vollständigen Inhalt der Tag "Script" des Skript Clients dar.  
        /// </summary>
        /// <returns></returns>
        public string GenerateScript()
        {
            // Last sequence number. With StartIdx 5 and 3 commands, the sequences are 5, 6, 7,
            // each with of='7'. With no commands, only the Script wrapper and any Reset are
            // written.
            int EndIdx = StartIdx + ApduList.Count - 1;
            StringBuilder script = new StringBuilder();
            script.Append("<Script>");
            if (ResetCard)
            {
                // The reset is written before every command, so it runs first.
                script.Append("<Reset cold='true' />");
            }
            for (int i = 0; i < ApduList.Count; i++)
            {
                script.AppendFormat("<CommandAPDU sequence='{0}' of='{1}' ", (StartIdx + i), EndIdx);
                if (!string.IsNullOrEmpty(ApduList[i].expectedSW))
                {
                    script.AppendFormat("expectedSW='{0}' ", ApduList[i].expectedSW);
                }
                script.AppendFormat(">{0}</CommandAPDU>", ApduList[i].apdu);
            }
            script.Append("</Script>");
            return script.ToString();
        }

        /// <summary>
        /// Erzeugt einen fertigen InfoboxUpdateRequest
        /// </summary>
        /// <returns></returns>
        public string GetInfoboxUpdateRequest()
        {
            // Replace substitutes every occurrence of the placeholder; the template holds exactly
            // one.
            return XmlRequests.InfoboxUpdateCardChannel_Template.Replace("##CONTENT##", GenerateScript());
        }

        /// <summary>
        /// Parst die Antwort des Security Layer CardChannel 
        /// sollte auch beim Karten-Interface CZV Template verwendet werden
        /// </summary>
        /// <param name="Result">ResponseAPDU Element mit dem Inhalt</param>
        /// <param name="atr">ermittelte Base64 kodierte ATR der Smartcard (möglich, wenn im Kommando Script nicht reseted wurde)</param>
        /// <param name="ResponseApdu">ResponseAPDU[] - Liste der Response APDUs</param>
        /// <param name="ErrorInExpectedSW">True, wenn in der Response APDU ein Fehler aufgetreten ist</param>
        /// <returns>false, wenn ein Parse-Fehler aufgetaucht ist</returns>
        public static bool ParseCardChannelResult(System.Xml.XmlElement Result, out string atr,
                                                  out List<ResponseAPDU> ResponseApdu, out bool ErrorInExpectedSW)
        {
            // Returns true in every case the code reaches; it never reports a parse error. Result
            // must not be null.
            ErrorInExpectedSW = false;
            atr = "";
            ResponseApdu = null;
            ResponseApdu = new List<ResponseAPDU>();
            // Only direct children are read, matched by local name in any namespace. With several
            // ATR elements, the last one wins.
            foreach (System.Xml.XmlNode node in Result.ChildNodes)
            {
                if (node.NodeType == System.Xml.XmlNodeType.Element)
                {
                    if (string.Compare("ATR", node.LocalName) == 0)
                    {
                        atr = node.InnerText.Trim();
                    }
                    else if (string.Compare("ResponseAPDU", node.LocalName) == 0)
                    {
                        System.Xml.XmlElement resp = (System.Xml.XmlElement)node;
                        ResponseAPDU ar = new ResponseAPDU();
                        // XmlElement.GetAttribute returns "" for a missing attribute, so TryParse
                        // fails and sequence becomes -1. A missing rc becomes 0.
                        string val = resp.GetAttribute("sequence");
                        if (val != null)
                        {
                            if (!Int32.TryParse(val, out ar.sequence))
                                ar.sequence = -1;
                        }
                        val = resp.GetAttribute("rc");
                        if (val != null)
                        {
                            if (!Int32.TryParse(val, out ar.rc))
                                ar.rc = 0;
                        }
                        val = resp.GetAttribute("SW");
                        if (val != null)
                            ar.sw = val;
                        // InnerText joins the text of all descendants.
                        val = resp.InnerText;
                        if (val != null)
                            ar.content = val;
                        ResponseApdu.Add(ar);
                        // Any response with a non-zero rc marks the whole result.
                        if (ar.rc != 0)
                            ErrorInExpectedSW = true;
                    }
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Parsed ResponseAPDU als Data-Class
    /// </summary>
    public class ResponseAPDU
    {
       /// <summary>
       /// Defaults: sequence -1 (unknown), rc 0 (no error), empty sw and content.
       /// </summary>
       public int sequence;
       public int rc;
       public string sw;
       public string content;

       public ResponseAPDU()
       {
           sequence = -1;
           rc = 0;
           sw = "";
           content = "";
       }
    }

    public class XmlRequests
    {
        public const string NullOperation = "<?xml version='1.0' encoding='UTF-8'?><sl:NullOperationRequest xmlns:sl='http://www.buergerkarte.at/namespaces/securitylayer/1.2#'/>";

        public const string InfoboxReadCardChannel = "<?xml version='1.0' encoding='UTF-8'?><sl:InfoboxReadRequest xmlns:sl='http://www.buergerkarte.at/namespaces/securitylayer/1.2#'><sl:InfoboxIdentifier>CardChannel</sl:InfoboxIdentifier><sl:BinaryFileParameters ContentIsXMLEntity='true'/></sl:InfoboxReadRequest>";

        /// <summary>
        /// GetInfoboxUpdateRequest replaces ##CONTENT## with the generated Script element.
        /// </summary>
        public const string InfoboxUpdateCardChannel_Template = "<?xml version='1.0' encoding='UTF-8'?><sl:InfoboxUpdateRequest xmlns:sl='http://www.buergerkarte.at/namespaces/securitylayer/1.2#'><sl:InfoboxIdentifier>CardChannel</sl:InfoboxIdentifier><sl:BinaryFileParameters><sl:XMLContent>##CONTENT##</sl:XMLContent></sl:BinaryFileParameters></sl:InfoboxUpdateRequest>";

        public const string GetStatus = "<?xml version='1.0' encoding='UTF-8'?><sl:GetStatusRequest xmlns:sl='http://www.buergerkarte.at/namespaces/securitylayer/1.2#'/>";

        public const string InfoboxReadEHIC = "<?xml version='1.0' encoding='UTF-8'?><sl:InfoboxReadRequest xmlns:sl='http://www.buergerkarte.at/namespaces/securitylayer/1.2#'><sl:InfoboxIdentifier>SV-Personendaten</sl:InfoboxIdentifier><sl:AssocArrayParameters><sl:ReadPairs SearchString='EHIC' ValuesAreXMLEntities='0'/></sl:AssocArrayParameters></sl:InfoboxReadRequest>";
        public const string InfoboxReadGrunddaten = "<?xml version='1.0' encoding='UTF-8'?><sl:InfoboxReadRequest xmlns:sl='http://www.buergerkarte.at/namespaces/securitylayer/1.2#'><sl:InfoboxIdentifier>SV-Personendaten</sl:InfoboxIdentifier><sl:AssocArrayParameters><sl:ReadPairs SearchString='Grunddaten' ValuesAreXMLEntities='0'/></sl:AssocArrayParameters></sl:InfoboxReadRequest>";
    }
}
