/*
 * Holds one request or response and converts it to and from the bytes exchanged by
 * alnenexSocketConnection. Text data travel as an XML document: a root element with a VERSION
 * attribute wraps one REQUEST or RESPONSE element. That element's attributes hold the task, state,
 * error code, notes and length, and its text is the Base64 payload, compressed when COMPRESSED is
 * set. Raw data travel as a short header followed by the bytes. ConvertDataToXml and GetRawData
 * build the outgoing form, while ConvertXmlToData parses incoming XML and reports each problem as
 * Error state, a message and a negative code instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using TorteFen;

namespace ixvaRo
{
    /// <summary>
    /// Because this is a struct, copies share the Attributes dictionary and the Messages list when
    /// these already exist; when Attributes is still null, AddAttribute on a copy creates a
    /// dictionary that only that copy sees.
    /// </summary>
    public struct alnenexSocketData
    {
        /// <summary>
        /// GetKnownAttribute maps each member to an attribute name: Uloha to TASK and Komprese to
        /// COMPRESSED.
        /// </summary>
        public enum KnownAttributes
        {
            Uloha,
            Komprese
        }

        public SocketDataType DataType { get; private set; }
        public SocketDataState DataState { get; internal set; }
        public int ErrorCode { get; internal set; }
        /// <summary>
        /// Stored in the COMPRESSED attribute as "1" or "0"; it controls compression of the Base64
        /// payload in both directions.
        /// </summary>
        public bool IsCompressed
        {
            get
            {
                return cExtensions.ParseAsBool(GetKnownAttribute(KnownAttributes.Komprese), false);
            }
            set
            {
                AddAttribute("COMPRESSED", value ? "1" : "0");
            }
        }
        public string Task
        {
            get
            {
                return GetKnownAttribute(KnownAttributes.Uloha);
            }
            set
            {
                AddAttribute("TASK", value);
            }
        }

        /// <summary>
        /// Null until the first AddAttribute call; the readers below handle null.
        /// </summary>
        public Dictionary<string, string> Attributes { get; private set; }
        public List<string> Messages { get; set; }
        public string DataVersion { get; internal set; }
        public string Payload { get; set; }
        public byte[] RawData { get; set; }
        /// <summary>
        /// Any non-null RawData, even an empty array, selects the raw wire format in GetRawData.
        /// </summary>
        public bool IsRawData { get { return RawData != null; } }
        public int RawDataSize { get { return RawData?.Length ?? 0; } }


        /// <summary>
        /// Raw data become a header plus the bytes: alnenexRawData=&lt;size&gt;, then for a Request
        /// a colon and the task with '|' removed, then '|'. Example: 3 bytes with task up|load give
        /// alnenexRawData=3:upload| followed by the 3 bytes; removing '|' keeps the header end
        /// unique. All other data become UTF-8 XML from ConvertDataToXml.
        /// </summary>
        internal byte[] GetRawData(string ADocumentRootName, string ADataVersion)
        {
            byte[] data = null;
            if (IsRawData)
            {
                string sAtt = "";

                if (DataType == SocketDataType.Request)
                {
                    sAtt = ":" + GetKnownAttribute(KnownAttributes.Uloha).Replace("|", "");
                }
                byte[] hdrData = Encoding.UTF8.GetBytes($"{alnenexSocketConnection.COMM_RAWDATA_HEADER}{RawDataSize}{sAtt}|");
                data = new byte[RawDataSize + hdrData.Length];
                hdrData.CopyTo(data, 0);                
                RawData.CopyTo(data, hdrData.Length);
            }
            else
            {
            
                data = Encoding.UTF8.GetBytes(ConvertDataToXml(ADocumentRootName, ADataVersion));
            }
            
            return data;
        }

        public string GetKnownAttribute(KnownAttributes AAttribute)
        {
            Dictionary<KnownAttributes, string> oAttrNames = new Dictionary<KnownAttributes, string>();
            oAttrNames.Add(KnownAttributes.Uloha, "TASK");
            oAttrNames.Add(KnownAttributes.Komprese, "COMPRESSED");

            return GetKnownAttribute(oAttrNames[AAttribute]);
        }

        /// <summary>
        /// Returns null when there are no attributes or the name is absent.
        /// </summary>
        public string GetKnownAttribute(string AAttribute)
        {
            return this.Attributes != null && this.Attributes.ContainsKey(AAttribute) ? this.Attributes[AAttribute] : null;
        }

        public bool HasAttribute(string AAttribute)
        {
            return this.Attributes?.ContainsKey(AAttribute) ?? false;
        }

        /// <summary>
        /// Overwrites an existing value, so each name appears only once.
        /// </summary>
        public void AddAttribute(string AName, string AValue)
        {
            if (this.Attributes == null) this.Attributes = new Dictionary<string, string>();
            if (this.Attributes.ContainsKey(AName))
            {
                this.Attributes[AName] = AValue;
            }
            else
            {
                this.Attributes.Add(AName, AValue);
            }
        }

        public void AddAttributes(Dictionary<string, string> AAtributes)
        {
            if (AAtributes != null)
            {
                foreach (var item in AAtributes)
                {
                    AddAttribute(item.Key, item.Value);
                }
            }
        }

        private static string GetSocketDataTypeXML(SocketDataType ADataType)
        {
            return ADataType == SocketDataType.Request ? "REQUEST" : "RESPONSE";
        }

        /// <summary>
        /// AIsBinaryData picks the direction: true decodes Base64 text (decompressing it when
        /// ACompressData is set), and false encodes UTF-8 text to Base64 (compressing it when
        /// ACompressData is set).
        /// </summary>
        private static String ParsePayload(String APayload, bool AIsBinaryData, bool ACompressData)
        {
            if (AIsBinaryData) // konverze Base64 na textová data a následná případná dekomprese na finální data
            {

                if (ACompressData)
                {
                    return APayload.DecompressFromBase64();
                }
                else
                {
                    return Encoding.UTF8.GetString(Convert.FromBase64String(APayload));
                }

            }
            else // Komprese textových dat a jejich převod do Base64
            {
                if (ACompressData)
                {
                    return APayload.CompressToBase64();
                }
                else
                {
                    return Convert.ToBase64String(Encoding.UTF8.GetBytes(APayload));
                }

            }
        }

        /// <summary>
        /// Adds attributes to this value while building: LENGTH when there is a payload, plus
        /// STATE, ERROR_CODE and NOTE for responses. Every attribute is then written onto the
        /// REQUEST or RESPONSE element.
        /// </summary>
        internal string ConvertDataToXml(string ADocumentRootName, String ADataVersion)
        {
            XmlDocument oDoc = new XmlDocument();
            oDoc.AppendChild(oDoc.CreateXmlDeclaration("1.0", "UTF-8", "yes"));
            XmlNode eRoot = oDoc.CreateElement(ADocumentRootName);
            XmlAttribute atv = oDoc.CreateAttribute("VERSION");
            atv.Value = ADataVersion.ToString();
            eRoot.Attributes.Append(atv);
            oDoc.AppendChild(eRoot);

            XmlNode eData = oDoc.CreateElement(GetSocketDataTypeXML(this.DataType));

            // An empty payload writes no text and no LENGTH.
            if (Payload.ToStringDef("")!="")
            {
                eData.InnerText = ParsePayload(Payload, false, IsCompressed);

                // LENGTH counts encoded characters; the reader compares it with the length of the
                // received text.
                this.AddAttribute("LENGTH", eData.InnerText.Length.ToString());
            }

            if (this.DataType == SocketDataType.Response)
            {
                AddAttribute("STATE", DataState.ToString().ToUpper());
                AddAttribute("ERROR_CODE", ErrorCode.ToString());

                // Messages are joined with "; " into a single NOTE, which the reader adds back as
                // one message.
                if (Messages.Count > 0) AddAttribute("NOTE", Messages.ToArray().JoinToString("; ", false));
            }

            foreach (var item in this.Attributes)
            {
                XmlAttribute att = oDoc.CreateAttribute(item.Key);
                att.Value = item.Value;
                eData.Attributes.Append(att);
            }

            eRoot.AppendChild(eData);

            return oDoc.InnerXml;
        }

        /// <summary>
        /// Starts from DefaultData in Error state. errCode stays -19 until a check sets a more
        /// specific value, so XML load failures and Base64 or decompression errors in the payload
        /// end with -19. Every exception is caught and turned into Error state, a message prefixed
        /// with the data kind, and errCode.
        /// </summary>
        internal static alnenexSocketData ConvertXmlToData(SocketDataType ADataType, string ARawData, string ADocumentRootName, string ADataVersion, 
            bool AIsServer, Logger ALogger)
        {
            alnenexSocketData oData = DefaultData(ADataType);
            int errCode = -19;

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(ARawData);
            
                if (doc.DocumentElement.Name == ADocumentRootName)
                {
                    oData.DataVersion = doc.DocumentElement.ParseAsString("VERSION");

                    // A version mismatch does not stop parsing: the server only logs it, while the
                    // client adds a message and sets Warning state.
                    if (oData.DataVersion != ADataVersion)
                    {
                        string msgVer = "Verze komunikace vzdálená (" + oData.DataVersion + ") a místní (" + ADataVersion + ") jsou rozdílné!";
                        if (AIsServer )
                        {
                            ALogger?.logEvent(1, "WARN", "alnenexSocketData.ConvertXmlToData", msgVer);
                        }
                        else
                        {
                            oData.Messages.Add(msgVer);
                            oData.DataState = SocketDataState.Warning;
                        }
                    }
                    
                    // GetElementsByTagName searches all descendants, so exactly one REQUEST or
                    // RESPONSE element must exist anywhere under the root: none gives -16 and
                    // several give -17.
                    XmlNodeList xData = doc.DocumentElement.GetElementsByTagName(GetSocketDataTypeXML(ADataType));
                    
                    if (xData.Count == 1)
                    {
                        XmlNode nData = xData[0];

                        bool bStateOrTaskSet = false;
                        if (nData.Attributes.Count > 0)
                        {
                            foreach (XmlAttribute item in nData.Attributes)
                            {
                                oData.AddAttribute(item.Name, item.Value);

                                if (ADataType == SocketDataType.Response && item.Name == "STATE")
                                {
                                    // STATE lifts Error to Ok or sets Warning, but an existing
                                    // Warning, such as one from a version mismatch, is not lowered
                                    // to Ok. Attributes are applied in document order, so an
                                    // ERROR_CODE that comes after STATE can still force Error.
                                    if (oData.DataState == SocketDataState.Error && item.Value.ToUpper() == SocketDataState.Ok.ToString().ToUpper())
                                    {
                                        oData.DataState = SocketDataState.Ok;
                                    }
                                    else
                                    {
                                        if (item.Value.ToUpper() == SocketDataState.Warning.ToString().ToUpper()) oData.DataState = SocketDataState.Warning;
                                    }
                                    bStateOrTaskSet = true;
                                }

                                if (ADataType == SocketDataType.Request && item.Name == "TASK")
                                {
                                    bStateOrTaskSet = true;
                                    // TASK turns Error into Ok but leaves Warning unchanged.
                                    if (oData.DataState == SocketDataState.Error) oData.DataState = SocketDataState.Ok;
                                }

                                if (item.Name == "NOTE" && !oData.Messages.Contains(item.Value)) oData.Messages.Add(item.Value);

                                if (item.Name == "ERROR_CODE")
                                {
                                    oData.ErrorCode = item.Value.ParseAsInt(0);
                                    // Any nonzero code forces Error state.
                                    if (item.Value.ParseAsInt(0) != 0) oData.DataState = SocketDataState.Error;
                                }
                            }
                        }

                        // A response without STATE gives -15, and a request without TASK gives
                        // -14.
                        if (!bStateOrTaskSet)
                        {
                            errCode = ADataType == SocketDataType.Response ? -15 : -14;                            
                            throw new Exception(ADataType == SocketDataType.Response ? "Odpověď neobsahuje výsledek operace!" : "Požadavek neobsahuje úlohu k provedení!");
                        }

                        int len = oData.GetKnownAttribute("LENGTH").ParseAsInt(-1);
                        if (nData.InnerText.ToStringDef("") != "")
                        {
                            // An absent or non-positive LENGTH skips this check; a mismatch gives
                            // -13.
                            if (len > 0 && nData.InnerText.Length != len)
                            {
                                errCode = -13;
                                throw new Exception($"Přijatá data jsou nekompletní, opakujte prosím operaci! (přijato: {nData.InnerText.Length:N0}b, očekáváno: {len}b)");
                            }                    

                            oData.Payload = ParsePayload(nData.InnerText, true, oData.IsCompressed);
                        }

                    }
                    else
                    {
                        if (xData.Count == 0)
                        {
                            errCode = -16;
                            throw new Exception("Nenalezena datová věta!");
                        }else
                        {
                            errCode = -17;
                            throw new Exception($"Nalezena více než jedna datová věta ({xData.Count})!");
                        }

                    }
                }
                else
                {
                    errCode = -18;
                    throw new Exception("Chybný formát dat (" + doc.DocumentElement.Name + ")!");
                }

             
            }
            catch (Exception ex)
            {
                oData.DataState = SocketDataState.Error;
                oData.Messages.Add( (ADataType == SocketDataType.Request ? "POŽADAVEK: " : "ODPOVĚĎ: ") + ex.Message);
                oData.ErrorCode = errCode;
            }
            return oData;
        }


        /// <summary>
        /// Starting value for both sides: Error state, an empty payload, null Attributes, and the
        /// exception message when an exception is given.
        /// </summary>
        internal static alnenexSocketData DefaultData(SocketDataType ADataType, Exception E = null, int AErrorCode = 0)
        {
            List<string> msg = new List<string>();
            if (E != null) msg.Add(E.Message);
            return new alnenexSocketData()
            {
                RawData = null,
                Payload = "",
                DataState = SocketDataState.Error,
                DataType = ADataType,
                Messages = msg,
                ErrorCode = AErrorCode,
            };
        }

    }
}
