/*
 * Acts as a client for a task-based request/response server. Each public call names a task, fills
 * a dictionary of header keys, may add a JSON payload, and turns the answer into typed lists, a
 * login record, a DataTable, raw bytes or nothing. The obsolete synchronous methods choose by
 * FConf.MLIsNewServer between an XML request over a raw TCP socket and alnenexSocketConnection.
 * Every async method goes through GetResponseOnlineAsync, which accepts only the new server. FConf
 * is read on each call, so a config must be set before any request; server states, empty data and
 * count mismatches surface as MLException types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Net.Sockets;
using System.Data;
using System.Xml.Serialization;
using System.IO;
using Newtonsoft.Json;
using System.Threading;
using ixvaRo;
using static TorteFen.cExtensions;

namespace QuadeTecCommon
{
    //##### NOVÁ VERZE PŘIPOJENÍ NA QUADETEC SERVER

    public class MLComm
    {
        /// <summary>
        /// Passed to the async methods. The async core sends the server's warning messages as
        /// WarnMessages and the MLSKOT_VER attribute as LastApkSkotVer; the other kinds come
        /// straight from the connection's own callback.
        /// </summary>
        public delegate void MLResponseCallback(MLResponseCallbackType AType, object AValue);
        /// <summary>
        /// Receives the version parsed from the server's MLSKOT_VER attribute. It is set through
        /// the constructor or SetNewVerResponseCallback and invoked only from
        /// GetResponseOnlineAsync.
        /// </summary>
        public delegate void MLNewVerResponseCallback(Version AVersion);

        /// <summary>
        /// The numbers matter: GetResponseOnlineAsync casts the connection library's callback type
        /// straight to this enum. Each value must keep the same meaning on both sides, or, for
        /// example, version notices would stop reaching FNewVerCallback.
        /// </summary>
        public enum MLResponseCallbackType
        {
            PayloadTotalLength = 0,
            PayloadCurrentSize = 1,
            PayloadDownloadFinished = 2,
            WarnMessages = 3,
            /// <summary>
            /// Only this kind triggers the new-version notice. Its value must be text that
            /// System.Version can parse, such as "2.1.0".
            /// </summary>
            LastApkSkotVer = 4
        }

        /// <summary>
        /// HELP and KOOP requests send the numeric value (List 0, Upload 1, Download 2, Delete 3)
        /// as the TYPE header, so the member order is part of what the server receives.
        /// </summary>
        internal enum DataType { List, Upload, Download, Delete }

        /// <summary>
        /// Header keys used by the KU upload and download requests; these four are public, the rest
        /// internal.
        /// </summary>
        public const string cNodeAttrBedny = "BEDNY";
        public const string cNodeAttrDenniDoba = "DENDOBA";
        public const string cNodeAttrInterval = "INTERVAL";
        public const string cNodeAttrDatumKontroly = "DATUMKONTROLY";

        /// <summary>
        /// Header keys and XML attribute names. Some texts repeat under other constants: LOGIN is
        /// both a key and a task, JSON is both an attribute and an element name, and HZOP is both a
        /// task and a data key. They stay apart only by where each is used.
        /// </summary>
        internal const string cNodeAttrApkSkotVerze = "MLSKOT_VER";
        internal const string cNodeAttrApkSkotSize = "MLSKOT_SIZE";
        internal const string cNodeAttrTask = "TASK";
        internal const string cNodeAttrValue = "VALUE";
        internal const string cNodeAttrOpravnenka = "OPRAVNENKA";
        internal const string cNodeAttrCisloTechnika = "CISLO";
        internal const string cNodeAttrTechnik = "TECHNIK";
        internal const string cNodeAttrLogin = "LOGIN";
        internal const string cNodeAttrHeslo = "HESLO";
        internal const string cNodeAttrPin = "PIN";
        internal const string cNodeAttrIdPracovnika = "ID_PRACOVNIKA";
        internal const string cNodeAttrPocet = "POCET";
        /// <summary>
        /// Old-protocol requests set this to "1". The same text names the element that GetNode
        /// reads back, which is why GetNode is called with this constant.
        /// </summary>
        internal const string cNodeAttrJson = "JSON";
        internal const string cNodeAttrZdrojDat = "ZDROJ_DAT";
        internal const string cNodeAttrKozyOvce = "KOZY";
        /// <summary>
        /// Set to "1" or "0" on UPLOAD_KU depending on whether HZOP rows were sent just before. It
        /// is a different key from cNodeAttrDataHzop.
        /// </summary>
        internal const string cNodeAttrHzop = "JEHZOP";
        internal const string cNodeAttrMisto = "MISTO";
        internal const string cNodeAttrLinka = "LINKA";
        internal const string cNodeAttrDatum = "DATE";
        internal const string cNodeAttrObojkyDatum = "OBOJKY_DATE";
        internal const string cNodeAttrStaj = "STAJ";
        internal const string cNodeAttrKuResultOcistenaData = "OCISTENA_DATA";
        internal const string cNodeAttrSberRezim = "REZIM";
        internal const string cNodeAttrSberGuid = "GUID";
        internal const string cNodeAttrTest = "TEST";
        internal const string cNodeAttrSberSrvId = "MLR_SRV_ID";
        internal const string cNodeAttrHelpFile = "FILE";
        internal const string cNodeAttrDataType = "TYPE";
        internal const string cNodeAttrDataHzop = "HZOP";
        /// <summary>
        /// Element names of old-protocol XML. Requests use REQUEST as root; answers carry data in
        /// DATA or JSON, and errors in an ERROR element with MESSAGE and NOTE attributes, which
        /// GetNodes checks.
        /// </summary>
        internal const string cNodeDataOther = "DATA";
        internal const string cNodeDataJson = "JSON";
        internal const string cNodeDataRequest = "REQUEST";
        internal const string cNodeDataResult = "RESPONSE";
        /// <summary>
        /// GetNodes compares STATUS after Trim and ToUpper, but the old CheckLogin compares it
        /// literally.
        /// </summary>
        internal const string cNodeResultStatus = "STATUS";
        internal const string cNodeResultError = "ERROR";
        internal const string cNodeResultMessage = "MESSAGE";
        internal const string cNodeResultNote = "NOTE";
        internal const string cNodeResultStateOk = "OK";
        internal const string cNodeResultStateNodata = "NODATA";

        /// <summary>
        /// Task names sent to the server. RequireLogin adds authorisation headers for every task
        /// except the six it lists. Each task must also have a case in the switch of
        /// GetResponseOnlineAsync, or of GetResponseOnline_NewServer for the synchronous route;
        /// otherwise even a successful reply ends as an exception.
        /// </summary>
        internal const string cCmdPing = "PING";
        internal const string cCmdSkotApkData = "SKOTAPK_DATA";
        internal const string cCmdLogin = "LOGIN";
        internal const string cCmdSvozoveLinky = "SVOZOVE_LINKY";
        internal const string cCmdSvozovaMista = "SVOZOVA_MISTA";
        internal const string cCmdSvozoveBoxy = "SVOZOVE_BOXY";
        internal const string cCmdStaje = "STAJE";
        internal const string cCmdZvirata = "ZVIRATA";
        internal const string cCmdParametry = "PARAMETRY";
        internal const string cCmdHzop = "HZOP";
        internal const string cCmdKuOldList = "DOWNLOAD_KU_LIST";
        internal const string cCmdKuOldData = "DOWNLOAD_KU";
        internal const string cCmdKuResults = "DOWNLOAD_KU_RESULTS";
        internal const string cCmdPozadavkyNaSvoz = "DOWNLOAD_POZADAVKY";
        internal const string cCmdUploadBox = "UPLOAD_BOX";
        internal const string cCmdUploadObo = "UPLOAD_OBO";
        internal const string cCmdUploadHzop = "UPLOAD_HZOP";
        internal const string cCmdUploadKu = "UPLOAD_KU";
        internal const string cCmdDeleteSvoz = "DELETE_SVOZ";
        /// <summary>
        /// The async core returns KOOP replies whole, and __Koop decodes them according to the TYPE
        /// it sent.
        /// </summary>
        internal const string cCmdKoop = "KOOP";
        internal const string cCmdHelp = "HELP";


        /// <summary>
        /// Assigned only through SetConfig, so it is null after the first constructor until
        /// SetConfig runs, and every request dereferences it. Server, port, version, MLIsNewServer,
        /// MLOpravnenka and MLTechnik are read at each call, so a later SetConfig affects the next
        /// request.
        /// </summary>
        IConfigML FConf;
        /// <summary>
        /// Optional; DoLog writes nothing when it is null.
        /// </summary>
        TorteFen.Logger FLog;
        /// <summary>
        /// Optional. When null, version values still reach the per-call callback but go no further.
        /// </summary>
        MLNewVerResponseCallback FNewVerCallback;

        /// <summary>
        /// Zjistí, zda je pro daný dotaz nutné se prokazovat v hlavičce
        /// </summary>
        /// <param name="ATask"></param>
        /// <returns></returns>
        public static bool RequireLogin(string ATask) => !ATask.IsInSetOfValues(cCmdSvozoveLinky, cCmdSvozovaMista, cCmdSvozoveBoxy, cCmdParametry, cCmdKuResults, cCmdHelp);


        /// <summary>
        /// Zdroj dat použitý APK
        /// </summary>
        public string ZdrojDat { get; set; }

        #region KONSTRUKCE
        /// <summary>
        /// Popis
        /// </summary>
        /// <param name="ALog"></param>
        public MLComm(TorteFen.Logger ALog = null, string AZdrojDat = null) 
        {
            // Sets only the logger and data source. With no config yet, SetConfig must run before
            // any request.
            FLog = ALog;
            // When non-null, sent as ZDROJ_DAT on every async request; the synchronous routes do
            // not send it.
            ZdrojDat = AZdrojDat;
        }


        /// <summary>
        /// Popis
        /// </summary>
        /// <param name="AConf"></param>
        /// <param name="ALog"></param>
        public MLComm(IConfigML AConf, TorteFen.Logger ALog = null, string AZdrojDat = null, MLNewVerResponseCallback ANewVerCallback = null) : this(ALog, AZdrojDat) 
        {
            // The config is set first, so the instance can make requests as soon as the
            // constructor returns.
            SetConfig(AConf);
            // A null callback is accepted and simply leaves version notices off.
            SetNewVerResponseCallback(ANewVerCallback);
        }


        /// <summary>
        /// Aktualizuje info - pokud uživatel provede LOGIN bez restartu aplikace a nastaví se nové default, je potřeba aktualizovat vazbu na PIN a číslo oprávněnky.
        /// </summary>
        public void SetConfig(IConfigML AConf)
        {
            // Only the reference is replaced; nothing is checked here.
            FConf = AConf;
        }

        /// <summary>
        /// Replaces the version-notice target; null turns notices off.
        /// </summary>
        public void SetNewVerResponseCallback(MLNewVerResponseCallback ACallback)
        {
            // One target at a time; a second call replaces the first.
            FNewVerCallback = ACallback;
        }
        #endregion //KONSTRUKCE


        #region PRIVATE

        #region LOGOVÁNÍ
        /// <summary>
        /// The caption comes from the last digit of the event type: 0 gives INFO, 1 gives WARN and
        /// any other digit gives ERR. So 10 is INFO, 21 is WARN, and 2 or 17 is ERR. Negative types
        /// keep the empty caption, and a non-null ACaption overrides whatever was computed.
        /// </summary>
        public void DoLog(int ATypUdalosti, string AMethodName, string AText, string ACaption = null)
        {
            string sCaption = "";

            if (ATypUdalosti >= 0)
                switch (ATypUdalosti.ToString().Last())
                {
                    case '0': sCaption = "INFO"; break;
                    case '1': sCaption = "WARN"; break;
                    default: sCaption = "ERR"; break;
                }

            // Nothing is logged without a logger; the type number itself is passed on unchanged.
            FLog?.logEvent(ATypUdalosti, ACaption ?? sCaption, AMethodName, AText);
        }
        /// <summary>
        /// The helpers use 0, 1 and 2, which map to INFO, WARN and ERR above.
        /// </summary>
        public void LogInfo(string AMethodName, string AText) => DoLog(0, AMethodName, AText);
        public void LogErr(string AMethodName, string AText) => DoLog(2, AMethodName, AText);
        /// <summary>
        /// AText may be null, in which case string concatenation yields just the exception report.
        /// </summary>
        public void LogErr(Exception AEx, string AMethodName, string AText = null) => DoLog(2, AMethodName, AText + AEx.GetFullReport());
        public void LogWarn(string AMethodName, string AText) => DoLog(1, AMethodName, AText);
        #endregion


        /// <summary>
        /// Old-protocol transport. It turns AData into one XML element named ARootName and sends it
        /// over a blocking TCP socket to FConf.MLServer and MLPort. It then reads a reply of the
        /// form "&lt;length&gt;|&lt;xml&gt;" until that much text has arrived. Any failure,
        /// including a short reply, comes back as an MLException of type Comm_General wrapping the
        /// cause.
        /// </summary>
        [Obsolete]
        XmlDocument GetResponseOnline(Dictionary<string, string> AData, string ARootName)
        {
            XmlDocument oDoc = new XmlDocument();
            // The UTF-8 declaration matches the encoding used for the bytes sent below.
            oDoc.AppendChild(oDoc.CreateXmlDeclaration("1.0", "UTF-8", "yes"));
            //novy root pro pripravu odesilaneho XML
            XmlNode oRootNew = oDoc.CreateElement(ARootName);
            oDoc.AppendChild(oRootNew);

            //projdu pole a vytvorim dotazu
            foreach (KeyValuePair<string, string> oAtr in AData)
            {
                // The VALUE key becomes the root's text rather than an attribute. Example:
                // {TASK=STAJE, VALUE=x} yields <REQUEST TASK="STAJE">x</REQUEST>.
                if (oAtr.Key == cNodeAttrValue)
                {
                    oRootNew.InnerText = oAtr.Value;
                    continue;
                }

                // Every other pair becomes a root attribute, in dictionary enumeration order.
                XmlAttribute oAtribut = oDoc.CreateAttribute(oAtr.Key);
                oAtribut.Value = oAtr.Value;
                oRootNew.Attributes.Append(oAtribut);
            }

            //pripojeni na server
            Socket oSoc = null;
            string sClientData;
            // Watchdog: after 25 s the timer closes the socket. A blocked Connect or Receive then
            // throws, and the call ends through the catch below.
            Timer t;
            string sServerData;

            //### Příprava odesílaných dat
            //z puvoddniho dokumentu ziskam XML a pridavam ho do noveho
            sClientData = oDoc.InnerXml;


            //### Pokus o odeslání data
            //timer pro zabiti prubehu po 25s
            t = new Timer(
                stateInfo =>
                {
                    // Errors from closing are swallowed, so the timer thread does not throw. Such
                    // errors arise when the socket is not yet created or already disposed by the
                    // finally block.
                    try
                    {
                        oSoc.Close();
                        return;
                    }
                    catch { }
                },
                null,
                25000, //zapnuti po 25s
                Timeout.Infinite //neopakovat
                );
            // Collects the decoded text across all receives.
            sServerData = "";
            try
            {
                // In blocking mode each Receive waits for data instead of returning at once.
                oSoc = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                oSoc.Blocking = true;

                // The whole request text is sent as UTF-8 with no length prefix from this side.
                oSoc.Connect(FConf.MLServer, FConf.MLPort);
                oSoc.Send(Encoding.UTF8.GetBytes(sClientData));

                // Each Receive takes at most 262144 bytes; longer replies are read by the loop
                // below.
                Byte[] aBytesData = new Byte[262144];  //max. 256kB pro XML
                int iDataLength = oSoc.Receive(aBytesData);
                Decoder oDecoder = Encoding.UTF8.GetDecoder();  //znak rozdělený mezi dva příjmy se složí
                // Sized for the most chars one full buffer can decode to, so GetChars always fits.
                char[] aZnaky = new char[Encoding.UTF8.GetMaxCharCount(aBytesData.Length)];

                sServerData += new string(aZnaky, 0, oDecoder.GetChars(aBytesData, 0, iDataLength, aZnaky, 0));

                // The reply starts with a number and '|', and the number is compared with the
                // length of the decoded text that follows. Example: "1500|<RESPONSE ...>" gives
                // iLengthTotal 1500 and leaves only the XML in sServerData. A reply with no '|' or
                // a non-numeric prefix throws here and ends as Comm_General.
                int iLengthTotal = int.Parse(sServerData.Substring(0, sServerData.IndexOf('|')));
                sServerData = sServerData.Substring(sServerData.IndexOf('|') + 1);

                // Counts receives that return zero bytes. At 60 such receives, each followed by a
                // 40 ms pause, reading gives up after about 2.4 s.
                int iEmptyPackets = 0;
                Thread.Sleep(20); //1ms u pevneho disku staci, nesmi se dat 0ms !!!

                // Stops as soon as the text reaches the declared length or the empty-receive limit
                // is hit.
                while (sServerData.Length < iLengthTotal && iEmptyPackets < 60)
                {
                    aBytesData = new Byte[262144];  //max. 256kB pro XML
                    iDataLength = oSoc.Receive(aBytesData);
                    sServerData += new string(aZnaky, 0, oDecoder.GetChars(aBytesData, 0, iDataLength, aZnaky, 0));

                    // Only empty receives count toward the limit and pause; receives with data
                    // loop again at once.
                    if (iDataLength == 0)
                    {
                        //max. 2.4 sec. cekani na celkova data
                        iEmptyPackets++;
                        Thread.Sleep(40);
                    }
                }

                // A short or empty reply is rejected rather than parsed. The catch below rewraps
                // this exception as Comm_General.
                if (sServerData.Length == 0 || sServerData.Length < iLengthTotal)
                    throw new MLException(MLExceptionType.Comm_ResponseCorrupted, null);

                //### Zpracování stažených dat
                oDoc = new XmlDocument();
                // Parses only the text after the prefix; malformed XML also ends as Comm_General.
                oDoc.LoadXml(sServerData);
                return oDoc;
            }
            catch (Exception ex)
            {
                // Every failure in the try, including the MLException thrown above, becomes
                // Comm_General with the original as inner exception.
                throw new MLException(MLExceptionType.Comm_General, ex);
            }
            finally
            {
                // Runs on success and on failure, so the socket is closed even when the watchdog
                // has already closed it.
                if (oSoc != null)
                {
                    oSoc.Close();
                    oSoc.Dispose();
                }
                // Disposing the timer stops a pending watchdog from firing after the call has
                // ended.
                if (t != null)
                    t.Dispose();
            }

        }

        /// <summary>
        /// Adds TASK to the caller's own dictionary and, when ASendAuth is true, OPRAVNENKA and
        /// CISLO from FConf, then sends it. The dictionary is changed in place, and Add throws if
        /// any of these keys is already present, so each call needs a fresh dictionary.
        /// </summary>
        [Obsolete]
        XmlDocument GetResponseOnline(string ATask, Dictionary<string, string> AData, bool ASendAuth = true, string ARootName = cNodeDataRequest)
        {
            AData.Add(cNodeAttrTask, ATask);

            // The old login passes false, so only LOGIN and HESLO travel with its request.
            if (ASendAuth)
            {
                AData.Add(cNodeAttrOpravnenka, FConf.MLOpravnenka.ToString());
                AData.Add(cNodeAttrCisloTechnika, FConf.MLTechnik.ToString());
            }

            return GetResponseOnline(AData, ARootName);
        }

        /// <summary>
        /// Vyparsuje obsah uzlu, dle standardu data pred sebou maji nazev test DATA
        /// </summary>
        /// <param name="AResponse"></param>
        /// <returns></returns>
        [Obsolete]
        string GetPayload(XmlDocument ADoc, string ANodeData = cNodeDataOther) => GetNode(ADoc, ANodeData).InnerText;

        /// <summary>
        /// Takes the single matching element; GetNodes has already thrown when there were none or
        /// several.
        /// </summary>
        [Obsolete]
        XmlNode GetNode(XmlDocument ADoc, string ANodeData = cNodeDataOther) => GetNodes(ADoc, ANodeData)[0];

        /// <summary>
        /// Checks an old-protocol reply before its data is read. A single ERROR element raises
        /// Comm_StatusError with its MESSAGE and NOTE. Otherwise exactly one ANodeData element must
        /// exist, and its optional STATUS must be OK. Example: STATUS=" nodata " becomes NODATA
        /// after Trim and ToUpper and raises Result_NoData; "FAIL" raises Comm_StatusUnknown.
        /// </summary>
        [Obsolete]
        XmlNodeList GetNodes(XmlDocument ADoc, string ANodeData = cNodeDataOther)
        {
            XmlNodeList oResult = ADoc.GetElementsByTagName(cNodeResultError);
            // Only exactly one ERROR element counts; with two or more, checking goes on to the
            // data element.
            if (oResult.Count == 1)
                throw new MLException(MLExceptionType.Comm_StatusError, oResult[0].ParseAsString(cNodeResultMessage), oResult[0].ParseAsString(cNodeResultNote));

            oResult = ADoc.GetElementsByTagName(ANodeData);
            if (oResult.Count != 1)
                throw new MLException(MLExceptionType.Data_StructureMismatch, null);

            // A data element without a STATUS attribute counts as success.
            if (oResult[0].HasAttribute(cNodeResultStatus))
            {
                string sStatus = oResult[0].ParseAsString(cNodeResultStatus, "<null>").Trim().ToUpper();
                if (sStatus == cNodeResultStateNodata)
                    throw new MLException(MLExceptionType.Result_NoData, null);

                if (sStatus != cNodeResultStateOk)
                    throw new MLException(MLExceptionType.Comm_StatusUnknown, sStatus);
            }

            if (oResult[0].InnerText == null)
                throw new MLException(MLExceptionType.Data_Empty, null);

            // Returned as a list, although by now it holds exactly one element.
            return oResult;
        }


        /// <summary>
        /// New-server transport for the obsolete synchronous methods. It adds authorisation headers
        /// when the task needs them and sends task, headers and payload through
        /// alnenexSocketConnection. It then converts the payload by task. Unlike
        /// GetResponseOnlineAsync it does not check MLIsNewServer, sends no ZDROJ_DAT or KOZY of
        /// its own, and knows fewer tasks. PING, SKOTAPK_DATA, HZOP, KOOP, HELP, UPLOAD_OBO and
        /// UPLOAD_HZOP fall to its default case.
        /// </summary>
        [Obsolete("Zastarale synchronni metody, nejsou dale udrzovany - pouzijte asynchronni verzi!", false)]
        object GetResponseOnline_NewServer(string ATask, Dictionary<string, string> AHeraderData = null, string APayload = null, string APinEnrypted = null, bool AForceLogin = false)
        {
            // zaslani pozadavku na server a jeho vyhodnoceni
            if (RequireLogin(ATask) || AForceLogin)
            {
                //### Deklarace HTTP hlavicky
                if (AHeraderData == null)
                    AHeraderData = new Dictionary<string, string>();

                //PIN (je-li, když je zadaný jen v apině a na webu nebyl nastaven v profilu uživatele, adresář se nevytvoří, logy se nevytvoří, p+řípadně noví uživatelé se nevytvoří na serveru)
                if (APinEnrypted.ToStringDef("") != "")
                    AHeraderData.Add(cNodeAttrPin, APinEnrypted);

                //OPRAVNENKA (TECHNIK)
                AHeraderData.Add(cNodeAttrOpravnenka, FConf.MLOpravnenka.ToString());
                // These keys go in with Add, so a caller dictionary already holding PIN,
                // OPRAVNENKA or CISLO makes this throw. The async core overwrites them instead.
                AHeraderData.Add(cNodeAttrCisloTechnika, FConf.MLTechnik.ToString());
            }


            //### Provedení požadavku
            //## Připojení
            alnenexSocketConnection oClient = alnenexSocketConnection.CreateClient(FConf.MLServer, FConf.MLPort, FConf.MLServerVersion);


            //## Požadavek
            alnenexSocketData oSocketData = oClient.GetResponse(ATask, AHeraderData, APayload);
            // Error replies map by code: a negative code gives Comm_General, 21 gives
            // Result_NoData, and any other code gives Comm_StatusError. Each carries the server
            // messages joined with ";".
            if (oSocketData.DataState == SocketDataState.Error)
            {
                if (oSocketData.ErrorCode < 0)
                    throw new MLException(MLExceptionType.Comm_General, oSocketData.Messages.ToArray().JoinToString(";"));
                else if (oSocketData.ErrorCode == 21)
                    throw new MLException(MLExceptionType.Result_NoData, oSocketData.Messages.ToArray().JoinToString(";"));
                else
                    throw new MLException(MLExceptionType.Comm_StatusError, oSocketData.Messages.ToArray().JoinToString(";"));
            }
            else if (oSocketData.DataState == SocketDataState.Warning)
                LogWarn("GetResponseOnline_NewServer", oSocketData.Messages.ToArray().JoinToString(";"));

            //### Zpracování výsledku
            //dle typu pozadavku pretypuji na objekty
            //v případě vrácených dat se očekávají POCET polozek, jinak se vyhodi vyjimka
            try
            {
                //OK, potvrzuji že data přišla
                switch (ATask)
                {
                    // LOGIN is decoded as a single object with no POCET check; list tasks go
                    // through DeserializeAndCheckList.
                    case cCmdLogin:                 return JsonConvert.DeserializeObject<MLPracovnik>(oSocketData.Payload);
                    case cCmdSvozoveLinky:          return DeserializeAndCheckList<MLSvozovaLinka>(oSocketData);
                    case cCmdSvozovaMista:          return DeserializeAndCheckList<MLSvozoveMisto>(oSocketData);
                    case cCmdSvozoveBoxy:           return DeserializeAndCheckList<MLBox>(oSocketData);
                    case cCmdStaje:                 return DeserializeAndCheckList<MLStaj>(oSocketData);
                    case cCmdZvirata:               return DeserializeAndCheckList<MLKrava>(oSocketData);
                    case cCmdParametry:             return DeserializeAndCheckList<MLParametr>(oSocketData);
                    // A DateTime list, checked against POCET like the other lists.
                    case cCmdKuOldList:             return DeserializeAndCheckList<DateTime>(oSocketData);
                    // Returns the reply's attributes together with the rows, so DownloadKU can
                    // hand the attributes back through its out parameter.
                    case cCmdKuOldData:             return new Tuple<Dictionary<string, string>, List<MLSberData>>(oSocketData.Attributes, DeserializeAndCheckList<MLSberData>(oSocketData));
                    // The payload is decompressed from base64 and read as the XML of a DataTable;
                    // no count check applies.
                    case cCmdKuResults:             return TorteFen.Tools.DeserializeXmlString<DataTable>(oSocketData.Payload.DecompressFromBase64());
                    case cCmdPozadavkyNaSvoz:       return DeserializeAndCheckList<MLSvozData>(oSocketData);
                    case cCmdUploadBox:
                    case cCmdUploadKu:
                    // Upload and delete tasks carry no data back; reaching here means the server
                    // reported no error.
                    case cCmdDeleteSvoz:            return null;

                    // Any other task is rejected even after an error-free exchange.
                    default: throw new MLException(MLExceptionType.Data_StructureMismatch, null);
                }
            }
            catch (Exception ex)
            {
                // When the server sent messages, every decoding failure is rewrapped as
                // Result_Deserialization, with the messages and the exception text joined by ",".
                // This includes an MLException such as Data_CountMismatch. Without messages, an
                // MLException passes through unchanged and others are wrapped.
                if (oSocketData.Messages?.Count > 0)
                    throw new MLException(MLExceptionType.Result_Deserialization, $"{oSocketData.Messages.JoinToString(",")},{ex.Message}");
                else if (ex is MLException)
                    throw;
                else
                    throw new MLException(MLExceptionType.Result_Deserialization, ex);
            }
        }

        #endregion //PRIVATE



        #region LOGIN

        /// <summary>
        /// Old-protocol login. It sends LOGIN and HESLO without authorisation numbers, reads the
        /// single USER element and fills the out values from its attributes. The method returns
        /// true only when STATUS is exactly "OK", and the out values are filled even when it
        /// returns false. It throws NotSupportedException when the new server is configured.
        /// </summary>
        [Obsolete]
        public bool CheckLogin(string ALogin, string APassword, out int ATechnik, out int AOpravnenka, out string AJmenoTechnika)
        {
            //### Kontrola, že se nejedná o dotaz na novou verzi protokolu (je zde jiný TASK pro login apod.)
            if (FConf.MLIsNewServer)
                throw new NotSupportedException("Tato metoda není podporována novou verzí serveru!");

            //### Výchozí hodnoty
            ATechnik = -1;
            AOpravnenka = -1;
            AJmenoTechnika = null;

            //### Sestavení dotazu sem
            Dictionary<string, string> oParams = new Dictionary<string, string>();
            oParams.Add(cNodeAttrLogin, ALogin);
            oParams.Add(cNodeAttrHeslo, APassword);


            //### Provedení dotazu
            XmlDocument oDoc = GetResponseOnline(cCmdLogin, oParams, false, cNodeDataRequest);


            //### Vysledek
            XmlNodeList oResult = oDoc.GetElementsByTagName("USER");
            // Exactly one USER element is required; none or several raise Data_StructureMismatch.
            if (oResult.Count != 1)
                throw new MLException(MLExceptionType.Data_StructureMismatch, null);

            // A missing or unparsable number gives -1.
            AOpravnenka = oResult[0].ParseAsInt(cNodeAttrOpravnenka, -1);
            ATechnik = oResult[0].ParseAsInt(cNodeAttrCisloTechnika, -1);
            AJmenoTechnika = oResult[0].ParseAsString("JMENO");

            // Compared without trimming or case change, unlike GetNodes.
            return (oResult[0].ParseAsString(cNodeResultStatus) == cNodeResultStateOk);
        }


        /// <summary>
        /// New-server login with PIN, LOGIN and HESLO as headers. LOGIN is not excluded by
        /// RequireLogin, so OPRAVNENKA and CISLO from the current FConf are sent as well. PIN is
        /// not added a second time because APinEnrypted stays null.
        /// </summary>
        [Obsolete("Zastarale synchronni metody, nejsou dale udrzovany - pouzijte asynchronni verzi!", false)]
        public MLPracovnik CheckLogin(string APIN, string ALogin, string APassword)
        {
            //### Kontrola, že se nejedná o dotaz na novou verzi protokolu (je zde jiný TASK pro login apod.)
            if (!FConf.MLIsNewServer)
                throw new NotSupportedException("Tato metoda není podporována starou verzí serveru!");


            //### Sestavení dotazu sem
            Dictionary<string, string> oParams = new Dictionary<string, string>();
            oParams.Add(cNodeAttrPin, APIN);
            oParams.Add(cNodeAttrLogin, ALogin);
            oParams.Add(cNodeAttrHeslo, APassword);


            //### Provedení dotazu
            return (MLPracovnik)GetResponseOnline_NewServer(cCmdLogin, oParams, null);
        }

        #endregion //LOGIN


        #region STAHOVÁNÍ LIST / STRUKTURY
        /// <summary>
        /// Stáhne místa svozu ve formátu JSON
        /// </summary>
        /// <returns></returns>
        [Obsolete("Zastarale synchronni metody, nejsou dale udrzovany - pouzijte asynchronni verzi!", false)]
        public List<MLSvozovaLinka> DownloadSvozoveLinky()
        {
            //### Kontrola, že se nejedná o dotaz na novou verzi protokolu (je zde jiný TASK pro linky místa svozu)
            if (!FConf.MLIsNewServer)
                throw new NotSupportedException("Tato metoda není podporována starou verzí serveru!");


            //### Provedení dotazu
            return (List<MLSvozovaLinka>)GetResponseOnline_NewServer(cCmdSvozoveLinky, null, null);
        }


        /// <summary>
        /// 1) Stáhne místa svozu ve formátu JSON
        /// </summary>
        /// <returns></returns>
        [Obsolete("Zastarale synchronni metody, nejsou dale udrzovany - pouzijte asynchronni verzi!", false)]
        public List<MLSvozoveMisto> DownloadSvozovaMistaJson()
        {
            //### Sestaveni dotazu
            Dictionary<string, string> oParams = new Dictionary<string, string>();
            // Only the old protocol uses this JSON flag; the new-server branch below sends no
            // headers at all.
            oParams.Add(cNodeAttrJson, "1");


            //### Kontrola, říká nová verze protokolu (je zde jiný TASK pro místa svozu)
            if (FConf.MLIsNewServer)
                return (List<MLSvozoveMisto>)GetResponseOnline_NewServer(cCmdSvozovaMista, null);


            //### Provedení dotazu
            XmlNode oNode = GetNode(GetResponseOnline(cCmdSvozovaMista, oParams, true, cNodeDataRequest), cNodeAttrJson);
            // In the old protocol, the JSON element holds the list as text and its POCET attribute
            // the expected count. Example: POCET="3" with a two-item array raises
            // Data_CountMismatch. A missing POCET gives -1, which no list count can equal.
            int iPocet = oNode.ParseAsInt(cNodeAttrPocet, -1);
            List<MLSvozoveMisto> oList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<MLSvozoveMisto>>(oNode.InnerText);
            if (oList.Count != iPocet)
                throw new MLException(MLExceptionType.Data_CountMismatch, null);
            return oList;
        }

        /// <summary>
        /// New server only. The MISTO header carries the place code whose boxes are returned.
        /// </summary>
        [Obsolete("Zastarale synchronni metody, nejsou dale udrzovany - pouzijte asynchronni verzi!", false)]
        public List<MLBox> DownloadBoxyJson(string AKodMista)
        {
            //### Kontrola, že se nejedná o dotaz na poslední verzi protokolu (která má jiný TASK pro linky, místa i boxy svozu)
            if (!FConf.MLIsNewServer)
                throw new NotSupportedException("Tato metoda není podporována starou verzí serveru!");


            //### Příprava dotazu
            Dictionary<string, string> oParams = new Dictionary<string, string>();
            oParams.Add(cNodeAttrMisto, AKodMista);


            //### Provedení dotazu
            return (List<MLBox>)GetResponseOnline_NewServer(cCmdSvozoveBoxy, oParams, null);
        }


        /// <summary>
        /// KozyOvce adds KOZY=1; Kravy sends no KOZY key.
        /// </summary>
        [Obsolete("Zastarale synchronni metody, nejsou dale udrzovany - pouzijte asynchronni verzi!", false)]
        public List<MLStaj> DownloadStajeJson(MLTypZvirat ATypZvirat = MLTypZvirat.Kravy)
        {
            //### Příprava parametrů dotazu
            Dictionary<string, string> oParams = new Dictionary<string, string>();
            if (ATypZvirat == MLTypZvirat.KozyOvce)
                oParams.Add(cNodeAttrKozyOvce, "1");


            //### Kontrola, že se nejedná o dotaz na poslední verzi protokolu (která nemá parametr JSON pro vraceni dat v json, je automaticky)
            if (FConf.MLIsNewServer)
                return (List<MLStaj>)GetResponseOnline_NewServer(cCmdStaje, oParams);


            //### Příprava parametrů dotazu dle verze protokulu
            oParams.Add(cNodeAttrJson, "1");


            //### Provedení dotazu
            XmlNode oNode = GetNode(GetResponseOnline(cCmdStaje, oParams, true, cNodeDataRequest), cNodeAttrJson);
            // Same JSON element and POCET check as DownloadSvozovaMistaJson.
            int iPocet = oNode.ParseAsInt(cNodeAttrPocet, -1);
            List<MLStaj> oList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<MLStaj>>(oNode.InnerText);

            if (oList.Count != iPocet)
                throw new MLException(MLExceptionType.Data_CountMismatch, null);

            return oList;
        }


        /// <summary>
        /// Stáhne data o kravách/kozách ve formátu JSON
        /// </summary>
        /// <returns></returns>
        [Obsolete("Zastarale synchronni metody, nejsou dale udrzovany - pouzijte asynchronni verzi!", false)]
        public List<MLKrava> DownloadKravyJson(string AStaj, MLTypZvirat ATypZvirat = MLTypZvirat.Kravy)
        {
            //### Odeslání základního dotazu
            Dictionary<string, string> oParams = new Dictionary<string, string>();
            // A null stable code is sent with "" as the default.
            oParams.Add(cNodeAttrStaj, AStaj.ToStringDef(""));
            if (ATypZvirat == MLTypZvirat.KozyOvce)
                oParams.Add(cNodeAttrKozyOvce, "1");


            //### Kontrola, že se nejedná o dotaz na poslední verzi protokolu (která nemá parametr JSON pro vraceni dat v json, je automaticky)
            if (FConf.MLIsNewServer)
                return (List<MLKrava>)GetResponseOnline_NewServer(cCmdZvirata, oParams);


            //### Příprava parametrů dotazu dle verze protokulu
            oParams.Add(cNodeAttrJson, "1");


            //### Provedení dotazu
            XmlNodeList oData = GetResponseOnline("KRAVY", oParams, true, cNodeDataRequest).GetElementsByTagName("INFO");
            // The old protocol names this task KRAVY and reads the JSON from an INFO element
            // directly. GetNodes' ERROR and STATUS checks and the POCET comparison therefore do
            // not take part here.
            if (oData.Count != 1)
                throw new MLException(MLExceptionType.Data_StructureMismatch, null);

            string sJson = oData[0].InnerText;
            if (sJson == null)
                throw new MLException(MLExceptionType.Data_Empty, null);


            return JsonConvert.DeserializeObject<List<MLKrava>>(sJson);
        }


        /// <summary>
        /// Stáhne seznam parametrů ve formátu JSON
        /// </summary>
        /// <returns></returns>
        [Obsolete("Zastarale synchronni metody, nejsou dale udrzovany - pouzijte asynchronni verzi!", false)]
        public List<MLParametr> DownloadParametryJson()
        {
            //### Sestavení dotazu sem
            Dictionary<string, string> oParams = new Dictionary<string, string>();
            // Only the old branch sends this flag; the new branch passes no headers, and PARAMETRY
            // needs no login.
            oParams.Add(cNodeAttrJson, "1");


            //### Kontrola, že se nejedná o dotaz na poslední verzi protokolu (která nemá parametr JSON pro vraceni dat v json, je automaticky)
            if (FConf.MLIsNewServer)
                return (List<MLParametr>)GetResponseOnline_NewServer(cCmdParametry);


            //### Provedení dotazu
            XmlNode oNode = GetNode(GetResponseOnline(cCmdParametry, oParams, true, cNodeDataRequest), cNodeAttrJson);
            // Same POCET comparison as the other old-protocol lists.
            int iPocet = oNode.ParseAsInt(cNodeAttrPocet, -1);
            List<MLParametr> oList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<MLParametr>>(oNode.InnerText);
            if (oList.Count != iPocet)
                throw new MLException(MLExceptionType.Data_CountMismatch, null);
            return oList;
        }


        #endregion //STAHOVÁNÍ


        #region UPLOAD/DOWNLOAD DAT

        /// <summary>
        /// New server only. ID_PRACOVNIKA is sent when a worker id is given, and AForceLogin is set
        /// when it is not. UPLOAD_BOX already requires login under RequireLogin, so authorisation
        /// headers go with the request either way.
        /// </summary>
        [Obsolete("Zastarale synchronni metody, nejsou dale udrzovany - pouzijte asynchronni verzi!", false)]
        public void SendSvozData(List<MLSvozPozadavek> APozadavky, int? AIdPracovnikaSvozu)
        {
            //### Kontrola, že se nejedná o dotaz na novou verzi protokolu
            if (!FConf.MLIsNewServer)
                throw new NotSupportedException("Tato metoda není podporována starou verzí serveru!");


            //### Provedení dotazu
            Dictionary<string, string> oHeaders = new Dictionary<string, string>();
            // The header is left out entirely for a null id rather than sent empty.
            if (AIdPracovnikaSvozu != null)
                oHeaders.Add(MLComm.cNodeAttrIdPracovnika, AIdPracovnikaSvozu.ToString());

            // The payload is the request list as JSON, and the result is discarded: success means
            // no exception.
            GetResponseOnline_NewServer(cCmdUploadBox, oHeaders, JsonConvert.SerializeObject(APozadavky), null, (AIdPracovnikaSvozu == null)).ToStringDef("");
        }


        /// <summary>
        /// New server only. Kravy raises NotSupportedException, so only the other animal types are
        /// sent. The headers go into a fresh dictionary, and the rows travel as the JSON payload.
        /// </summary>
        [Obsolete("Zastarale synchronni metody, nejsou dale udrzovany - pouzijte asynchronni verzi!", false)]
        public void SendKUData(string AStaj, DateTime ADatumKontroly, int? ADenniDoba, int? AInterval, bool AHzop, bool AObojky, string ABedny, List<MLSberData> ADataPolozky, MLTypZvirat ATypZvirat = MLTypZvirat.Kravy)
        {
            //### Kontrola, že se nejedná o dotaz na novou verzi protokolu
            if (!FConf.MLIsNewServer)
                throw new NotSupportedException("Tato metoda není podporována starou verzí serveru!");


            //### Nemůžeme odesílat data pro skot (to není zde řešeno)
            if (ATypZvirat == MLTypZvirat.Kravy)
                throw new NotSupportedException("Tato metoda nepodporuje skot, použijte novou asynchronní metodu!");


            //### Dodatečné HTTP hlavičky
            Dictionary<string, string> oHeaders = new Dictionary<string, string>();
            // STAJ and BEDNY are sent as given.
            oHeaders.Add(cNodeAttrStaj, AStaj);
            oHeaders.Add(cNodeAttrDatumKontroly, ADatumKontroly.ToDateMSSQL());
            oHeaders.Add(cNodeAttrDenniDoba, ADenniDoba.ToStringDef("0"));    // do struktury muzu posilat, priprave v dokumentaci pro pripad ze by nektere ridici system dodavali - ale atribut se nevyhodnocuje !!!
            oHeaders.Add(cNodeAttrInterval, AInterval.ToStringDef("0"));      // do struktury muzu posilat, priprave v dokumentaci pro pripad ze by nektere ridici system dodavali - ale atribut se nevyhodnocuje !!!
            oHeaders.Add(cNodeAttrBedny, ABedny);
            // KOZY=1 marks goat and sheep data.
            if(ATypZvirat == MLTypZvirat.KozyOvce)
                oHeaders.Add(cNodeAttrKozyOvce, "1");


            //### Provedení dotazu
            GetResponseOnline_NewServer(cCmdUploadKu, oHeaders, JsonConvert.SerializeObject(ADataPolozky), null);
        }


        /// <summary>
        /// Stáhne datum poslední kontroly pro kterou se data na webu nacházejí
        /// </summary>
        /// <param name="AStaj"></param>
        /// <param name="ADatumKontroly"></param>
        /// <returns></returns>
        [Obsolete("Zastarale synchronni metody, nejsou dale udrzovany - pouzijte asynchronni verzi!", false)]
        public List<DateTime> DownloadKUList(string AStaj, MLTypZvirat ATypZvirat = MLTypZvirat.Kravy)
        {
            //### Kontrola, že se nejedná o dotaz na novou verzi protokolu
            if (!FConf.MLIsNewServer)
                throw new NotSupportedException("Tato metoda není podporována starou verzí serveru!");


            //### Dodatečné HTTP hlavičky
            Dictionary<string, string> oHeaders = new Dictionary<string, string>();
            // Headers only, with no payload; the reply is a DateTime list checked against POCET.
            oHeaders.Add(cNodeAttrStaj, AStaj.ToStringDef(""));
            if (ATypZvirat == MLTypZvirat.KozyOvce)
                oHeaders.Add(cNodeAttrKozyOvce, "1");


            //### Provedení dotazu
            return (List<DateTime>)GetResponseOnline_NewServer(cCmdKuOldList, oHeaders, null);
        }

        /// <summary>
        /// Returns the rows for one control date and passes the reply's attributes out through
        /// AHlavickaData. Both come from the tuple built in GetResponseOnline_NewServer.
        /// </summary>
        [Obsolete("Zastarale synchronni metody, nejsou dale udrzovany - pouzijte asynchronni verzi!", false)]
        public List<MLSberData> DownloadKU(out Dictionary<string, string> AHlavickaData, string AStaj, DateTime ADatumKontroly, MLTypZvirat ATypZvirat = MLTypZvirat.Kravy)
        {
            //### Kontrola, že se nejedná o dotaz na novou verzi protokolu
            if (!FConf.MLIsNewServer)
                throw new NotSupportedException("Tato metoda není podporována starou verzí serveru!");


            //### Dodatečné HTTP hlavičky
            Dictionary<string, string> oHeadersIn = new Dictionary<string, string>();
            // A null stable is sent with "" as the default.
            oHeadersIn.Add(cNodeAttrStaj, AStaj.ToStringDef(""));
            oHeadersIn.Add(cNodeAttrDatumKontroly, ADatumKontroly.ToDateMSSQL());
            if (ATypZvirat == MLTypZvirat.KozyOvce)
                oHeadersIn.Add(cNodeAttrKozyOvce, "1");


            //### Provedení dotazu
            var oResult = (Tuple<Dictionary<string, string>, List<MLSberData>>)GetResponseOnline_NewServer(cCmdKuOldData, oHeadersIn, null);

            // Item1 holds the attributes of the reply, not the request headers.
            AHlavickaData = oResult.Item1;
            return oResult.Item2;
        }


        /// <summary>
        /// KU_RESULTS is excluded by RequireLogin, so the new route sends GUID, OCISTENA_DATA and
        /// KOZY without authorisation numbers. The old route adds them because ASendAuth is true.
        /// </summary>
        [Obsolete("Zastarale synchronni metody, nejsou dale udrzovany - pouzijte asynchronni verzi!", false)]
        public DataTable DownloadResults(string AGuid, bool AOcistenaData, MLTypZvirat ATypZvirat = MLTypZvirat.Kravy)
        {
            //### Odeslání základního dotazu
            Dictionary<string, string> oParams = new Dictionary<string, string>();
            // A null GUID is sent with "" as the default.
            oParams.Add(cNodeAttrSberGuid, AGuid.ToStringDef(""));
            // The cleaned-data flag is sent as "1" or "0".
            oParams.Add(cNodeAttrKuResultOcistenaData, (AOcistenaData ? "1" : "0"));
            if (ATypZvirat == MLTypZvirat.KozyOvce)
                oParams.Add(cNodeAttrKozyOvce, "1");


            //### Kontrola, že se nejedná o dotaz na poslední verzi protokolu (která nemá parametr JSON pro vraceni dat v json, je automaticky)
            if (FConf.MLIsNewServer)
                return (DataTable)GetResponseOnline_NewServer(cCmdKuResults, oParams);


            //### Provedení dotazu
            try
            {
                // Old route: GetNodes checks the reply first, then the DATA element's text is the
                // payload.
                string sPayload = GetPayload(GetResponseOnline(cCmdKuResults, oParams, true, cNodeDataRequest), cNodeDataOther);

                // The decompressed text is the XML of a DataTable, read here with XmlSerializer.
                // The new route uses TorteFen.Tools.DeserializeXmlString for the same step.
                using (StringReader oStream = new StringReader(sPayload.DecompressFromBase64()))
                    return (DataTable)new XmlSerializer(typeof(DataTable))
                        .Deserialize(oStream);
            }
            catch (Exception e)
            {
                // Every old-route failure becomes Result_Deserialization here, including server
                // errors and NODATA raised by GetNodes.
                throw new MLException(MLExceptionType.Result_Deserialization, e);
            }
        }

        #endregion //UPLOAD/DOWNLOAD DAT

        #region SVOZY

        /// <summary>
        /// LINKA is always sent, with "" as the default for null. ID_PRACOVNIKA is sent only with a
        /// worker id, and DATE only when ADatum differs from default(DateTime). Leaving the
        /// defaults therefore sends no worker or date filter.
        /// </summary>
        [Obsolete("Zastarale synchronni metody, nejsou dale udrzovany - pouzijte asynchronni verzi!", false)]
        public List<MLSvozData> DownloadPozadavkyNaSvoz(string AKodLinky, int? AIdPracovnikaSvozu = null, DateTime ADatum = default(DateTime))
        {
            //### Kontrola, že se nejedná o dotaz na poslední verzi protokolu (která má jiný http dotaz pro stažení požadavků bez filtrů i s filtry)
            if (!FConf.MLIsNewServer)
                throw new NotSupportedException("Tato metoda není podporována starou verzí serveru!");


            //### Dodatečné HTTP hlavičky
            Dictionary<string, string> oHeaders = new Dictionary<string, string>();
            oHeaders.Add(cNodeAttrLinka, AKodLinky.ToStringDef(""));
            // A null id leaves the header out rather than sending it empty.
            if (AIdPracovnikaSvozu != null)
                oHeaders.Add(cNodeAttrIdPracovnika, AIdPracovnikaSvozu.ToString());
            // default(DateTime) means no date filter.
            if (ADatum != default(DateTime))
                oHeaders.Add(cNodeAttrDatum, ADatum.ToDateMSSQL());


            //### Provedení dotazu
            return (List<MLSvozData>)GetResponseOnline_NewServer(cCmdPozadavkyNaSvoz, oHeaders, null);
        }

        /// <summary>
        /// Stáhne POŽADAVKY na svoz ze serveru bez filtru, jen na požadavky od teď a dál
        /// </summary>
        /// <returns></returns>
        [Obsolete("Zastarale synchronni metody, nejsou dale udrzovany - pouzijte asynchronni verzi!", false)]
        public List<MLSvozData> DownloadPozadavkyNaSvoz()
        {
            //### Kontrola, že se nejedná o dotaz na poslední verzi protokolu (která má jiný http dotaz pro stažení požadavků bez filtrů i s filtry)
            if (!FConf.MLIsNewServer)
                throw new NotSupportedException("Tato metoda není podporována starou verzí serveru!");


            //### Provedení dotazu
            return (List<MLSvozData>)GetResponseOnline_NewServer(cCmdPozadavkyNaSvoz, null, null);
        }


        /// <summary>
        /// Deletes by the place number and requested date of a downloaded item.
        /// </summary>
        [Obsolete("Zastarale synchronni metody, nejsou dale udrzovany - pouzijte asynchronni verzi!", false)]
        public void DeletePozadavekNaSvoz(MLSvozData AData) => DeletePozadavekNaSvoz(AData.CisloMista, AData.PozadovaneDatum);

        /// <summary>
        /// A request without a date is sent with DateTime.MinValue as its date.
        /// </summary>
        [Obsolete("Zastarale synchronni metody, nejsou dale udrzovany - pouzijte asynchronni verzi!", false)]
        public void DeletePozadavekNaSvoz(MLSvozPozadavek APozadavek) => DeletePozadavekNaSvoz(APozadavek.CisloMista, APozadavek.PozadovaneDatum ?? DateTime.MinValue);

        /// <summary>
        /// Provede smazani již uloženého svozu pro místo těmto datem !!!
        /// </summary>
        /// <param name="ADatum"></param>
        [Obsolete("Zastarale synchronni metody, nejsou dale udrzovany - pouzijte asynchronni verzi!", false)]
        public void DeletePozadavekNaSvoz(string AMisto, DateTime ADatum)
        {
            //### Kontrola, že se nejedná o dotaz na poslední verzi protokolu (která má jiný http dotaz pro stažení požadavků bez filtrů i s filtry)
            if (!FConf.MLIsNewServer)
                throw new NotSupportedException("Tato metoda není podporována starou verzí serveru!");


            //### Dodatečné HTTP hlavičky
            Dictionary<string, string> oHeaders = new Dictionary<string, string>();
            // MISTO and DATE together select what the server deletes; DELETE_SVOZ requires login.
            oHeaders.Add(cNodeAttrMisto, AMisto.ToStringDef(""));
            oHeaders.Add(cNodeAttrDatum, ADatum.ToDateMSSQL());


            //### Provedení dotazu
            GetResponseOnline_NewServer(cCmdDeleteSvoz, oHeaders, null);
        }

        #endregion //SVOZY

        /// <summary>
        /// Decodes the payload as a JSON list and requires its length to equal the reply's POCET
        /// attribute. A null list counts as 0, so a "null" payload with POCET 0 passes and returns
        /// null. When POCET cannot be parsed, the default -1 matches no count. Example: three items
        /// with POCET "3" pass, while POCET "4" raises Data_CountMismatch.
        /// </summary>
        private List<T> DeserializeAndCheckList<T>(alnenexSocketData ASocketData)
        {
            List<T> oList = JsonConvert.DeserializeObject<List<T>>(ASocketData.Payload);
            // Used for every list task and also for the three-slot KOOP download.
            if ((oList?.Count ?? 0) != ASocketData.GetKnownAttribute(cNodeAttrPocet).ParseAsInt(-1))
                throw new MLException(MLExceptionType.Data_CountMismatch, null);

            return oList;
        }

        #region ASYNC

        /// <summary>
        /// Single gateway for every async call. It refuses the old server and fills headers, then
        /// sends through alnenexSocketConnection and maps error states to MLException. Warnings and
        /// the APK version are forwarded through callbacks, and the reply is converted by task. The
        /// caller's AHeraderData is changed in place, which matters where one dictionary is reused,
        /// as in SendKUDataAsync.
        /// </summary>
        private async Task<object> GetResponseOnlineAsync(
            string ATask,
            Dictionary<string, string> AHeraderData = null,
            MLTypZvirat ATypZvirat = MLTypZvirat.Kravy,
            string APayload = null,
            string APinEnrypted = null,
            bool AForceLogin = false,
            bool AForceCompression = false,
            MLResponseCallback ACallback = null)
        {
            // zaslani pozadavku na server a jeho vyhodnoceni
            if (!FConf.MLIsNewServer)
                throw new NotSupportedException("Tato metoda není podporována starou verzí serveru!");

            //### Deklarace HTTP hlavicky
            if (AHeraderData == null)
                AHeraderData = new Dictionary<string, string>();

            //## Obsluha callbacku, předání info o nové verzi
            void __responseCallback(MLResponseCallbackType AType, object AValue)
            {
                // The caller's callback runs first and outside the try, so an exception it throws
                // is not swallowed here. Only the version notice below is shielded.
                ACallback?.Invoke(AType, AValue);

                //Oznámení o nové verzi
                try
                {
                    // Only a LastApkSkotVer value that System.Version can parse reaches
                    // FNewVerCallback. A value like "abc" throws in the Version constructor and is
                    // ignored, as is any exception from FNewVerCallback itself.
                    if (AType == MLResponseCallbackType.LastApkSkotVer && AValue != null)
                        FNewVerCallback?.Invoke(new Version(AValue.ToString()));
                }
                catch (Exception) { }
            }

            //Odlišení dat od ostatních, dle dotazu
            void __setHeaderValue(string AKey, string AData)
            {
                // Overwrites instead of calling Add. Keys already present, whether from the caller
                // or from an earlier request on the same dictionary, therefore do not throw.
                if (AHeraderData.ContainsKey(AKey))
                    AHeraderData[AKey] = AData;
                else
                    AHeraderData.Add(AKey, AData);
            }

            //ZdrojDat (Box, Pruzkum, Skot)
            if (ZdrojDat != null)
                __setHeaderValue(cNodeAttrZdrojDat, ZdrojDat);

            //Skot nebo koza
            if (ATypZvirat == MLTypZvirat.KozyOvce)
                __setHeaderValue(cNodeAttrKozyOvce, "1");


            //Přihlášení
            if (RequireLogin(ATask) || AForceLogin)
            {
                //PIN (je-li, když je zadaný jen v apině a na webu nebyl nastaven v profilu uživatele, adresář se nevytvoří, logy se nevytvoří, p+řípadně noví uživatelé se nevytvoří na serveru)
                if (APinEnrypted.ToStringDef("") != "")
                    __setHeaderValue(cNodeAttrPin, APinEnrypted);

                //OPRAVNENKA (TECHNIK)
                __setHeaderValue(cNodeAttrOpravnenka, FConf.MLOpravnenka.ToString());
                // The authorisation numbers come from the current FConf. The PIN is added only
                // when a non-empty one is passed.
                __setHeaderValue(cNodeAttrCisloTechnika, FConf.MLTechnik.ToString());
            }

            //### Provedení požadavku
            //## Připojení
            alnenexSocketConnection oClient = alnenexSocketConnection.CreateClient(FConf.MLServer, FConf.MLPort, FConf.MLServerVersion);


            //## Požadavek
            alnenexSocketData oSocketData = await oClient.GetResponseAsync(ATask, AHeraderData, APayload, AForceCompression, (AResType, AResValue) => __responseCallback((MLResponseCallbackType)AResType, AResValue));
            // Same code mapping as the synchronous route: below 0 gives Comm_General, 21 gives
            // Result_NoData, and other codes give Comm_StatusError.
            if (oSocketData.DataState == SocketDataState.Error)
            {
                if (oSocketData.ErrorCode < 0)
                    throw new MLException(MLExceptionType.Comm_General, oSocketData.Messages.ToArray().JoinToString(";"));
                else if (oSocketData.ErrorCode == 21)
                    throw new MLException(MLExceptionType.Result_NoData, oSocketData.Messages.ToArray().JoinToString(";"));
                else
                    throw new MLException(MLExceptionType.Comm_StatusError, oSocketData.Messages.ToArray().JoinToString(";"));
            }
            else if (oSocketData.DataState == SocketDataState.Warning)
            {
                // Warnings are both logged and handed to the callback as the Messages collection
                // itself.
                LogWarn("GetResponseOnlineAsync", oSocketData.Messages.ToArray().JoinToString(";"));
                __responseCallback(MLResponseCallbackType.WarnMessages, oSocketData.Messages);
            }


            //Zjistění verze APK SKOT, pokud je uvedena
            if (oSocketData.HasAttribute(cNodeAttrApkSkotVerze))
                __responseCallback(MLResponseCallbackType.LastApkSkotVer, oSocketData.GetKnownAttribute(cNodeAttrApkSkotVerze));

            //### Zpracování výsledku
            //dle typu pozadavku pretypuji na objekty
            //v případě vrácených dat se očekávají POCET polozek, jinak se vyhodi vyjimka
            try
            {
                //OK, potvrzuji že data přišla
                switch (ATask)
                {
                    // PING's payload is parsed as a flag, with the listed texts read as true and
                    // false as the default.
                    case cCmdPing:                  return oSocketData.Payload.ParseAsBool(false, "1;true;t;yes;y;ano;a");
                    // APK data is returned as the raw bytes of the reply, not as decoded text.
                    case cCmdSkotApkData:           return oSocketData.RawData;
                    // The async login also goes without a POCET check.
                    case cCmdLogin:                 return JsonConvert.DeserializeObject<MLPracovnik>(oSocketData.Payload);
                    case cCmdSvozoveLinky:          return DeserializeAndCheckList<MLSvozovaLinka>(oSocketData);
                    case cCmdSvozovaMista:          return DeserializeAndCheckList<MLSvozoveMisto>(oSocketData);
                    case cCmdSvozoveBoxy:           return DeserializeAndCheckList<MLBox>(oSocketData);
                    case cCmdStaje:                 return DeserializeAndCheckList<MLStaj>(oSocketData);
                    case cCmdZvirata:               return DeserializeAndCheckList<MLKrava>(oSocketData);
                    case cCmdHzop:                  return DeserializeAndCheckList<MLHzop>(oSocketData);
                    case cCmdParametry:             return DeserializeAndCheckList<MLParametr>(oSocketData);
                    // KOOP replies are returned whole, so __Koop can read both payload and
                    // attributes.
                    case cCmdKoop:                  return oSocketData;
                    case cCmdKuOldList:             return DeserializeAndCheckList<DateTime>(oSocketData);
                    case cCmdKuOldData:             return new Tuple<Dictionary<string, string>, List<MLSberData>>(oSocketData.Attributes, DeserializeAndCheckList<MLSberData>(oSocketData));
                    // Results are decompressed from base64 and read as DataTable XML, with no
                    // POCET check.
                    case cCmdKuResults:             return TorteFen.Tools.DeserializeXmlString<DataTable>(oSocketData.Payload.DecompressFromBase64());
                    // HELP returns the payload text unchanged; Help_List decodes it further.
                    case cCmdHelp:                  return oSocketData.Payload;
                    case cCmdPozadavkyNaSvoz:       return DeserializeAndCheckList<MLSvozData>(oSocketData);
                    case cCmdUploadBox:
                    case cCmdUploadObo:
                    case cCmdUploadHzop:
                    case cCmdUploadKu:
                    // Upload and delete tasks return null once the server has reported no error.
                    case cCmdDeleteSvoz:            return null;

                    // A task missing from this switch is rejected even after a successful
                    // exchange.
                    default: throw new MLException(MLExceptionType.Data_StructureMismatch, null);
                }
            }
            catch (Exception ex)
            {
                // Same rewrapping as the synchronous route. With server messages, every failure
                // becomes Result_Deserialization; without them, an MLException passes through
                // unchanged.
                if (oSocketData.Messages?.Count > 0)
                    throw new MLException(MLExceptionType.Result_Deserialization, $"{oSocketData.Messages.JoinToString(",")},{ex.Message}");
                else if (ex is MLException)
                    throw;
                else
                    throw new MLException(MLExceptionType.Result_Deserialization, ex);
            }
        }



        //##### PING / APK

        public async Task<Tuple<double, bool>> Ping(bool ACatchExceptions = true, MLResponseCallback AResponseCallback = null)
        {
            // Times one PING round trip with DateTime.Now. Example: a reply after 120 ms that
            // parses as true gives (120.0, true), and a false flag still yields a tuple. Any
            // failure returns null when ACatchExceptions is true and is rethrown unchanged
            // otherwise.
            try
            {
                DateTime oStart = DateTime.Now;
                bool bResult = (bool)await GetResponseOnlineAsync(cCmdPing, ACallback: AResponseCallback);
                // The elapsed milliseconds include connecting, sending, waiting and decoding.
                return new Tuple<double, bool>((DateTime.Now - oStart).TotalMilliseconds, bResult);
            }
            catch (Exception)
            {
                // With catching on, a caller cannot tell a failed ping from others except by the
                // null result.
                if (ACatchExceptions)
                    return null;

                throw;
            }
        }

        /// <summary>
        /// SKOTAPK_DATA is not excluded by RequireLogin, so authorisation headers are sent with it.
        /// </summary>
        public async Task<byte[]> GetSkotApkData(MLResponseCallback AResponseCallback = null) => (byte[])await GetResponseOnlineAsync(cCmdSkotApkData, ACallback: AResponseCallback);



        //##### PŘIHLÁŠENÍ

        public async Task<MLPracovnik> CheckLoginAsync(string APIN, string ALogin, string APassword, MLResponseCallback AResponseCallback = null)
        {
            //### Sestavení dotazu sem
            Dictionary<string, string> oHeaderData = new Dictionary<string, string>();
            // The PIN goes as an ordinary header. LOGIN also gets OPRAVNENKA and CISLO from the
            // current FConf because RequireLogin does not exclude it.
            oHeaderData.Add(cNodeAttrPin, APIN);
            oHeaderData.Add(cNodeAttrLogin, ALogin);
            oHeaderData.Add(cNodeAttrHeslo, APassword);


            //### Provedení dotazu
            return (MLPracovnik)await GetResponseOnlineAsync(cCmdLogin, oHeaderData, ACallback: AResponseCallback);
        }



        //##### STAHOVÁNÍ / STRUKTUR / NÁBORŮ

        public async Task<List<MLSvozovaLinka>> DownloadSvozoveLinkyAsync(MLResponseCallback AResponseCallback = null) => (List<MLSvozovaLinka>)await GetResponseOnlineAsync(cCmdSvozoveLinky, ACallback: AResponseCallback);
        /// <summary>
        /// SVOZOVE_LINKY and SVOZOVA_MISTA are excluded by RequireLogin, so these downloads send no
        /// authorisation numbers.
        /// </summary>
        public async Task<List<MLSvozoveMisto>> DownloadSvozovaMistaAsync(MLResponseCallback AResponseCallback = null) => (List<MLSvozoveMisto>)await GetResponseOnlineAsync(cCmdSvozovaMista, ACallback: AResponseCallback);
        /// <summary>
        /// SVOZOVE_BOXY is excluded by RequireLogin as well; only MISTO and the core's own keys are
        /// sent.
        /// </summary>
        public async Task<List<MLBox>> DownloadBoxyAsync(string AKodMista, MLResponseCallback AResponseCallback = null)
        {
            //### Příprava dotazu
            Dictionary<string, string> oHeaderData = new Dictionary<string, string>();
            oHeaderData.Add(cNodeAttrMisto, AKodMista);


            //### Provedení dotazu
            return (List<MLBox>)await GetResponseOnlineAsync(cCmdSvozoveBoxy, oHeaderData, ACallback: AResponseCallback);
        }
        /// <summary>
        /// Sends no headers of its own; the async core adds KOZY for goats and sheep.
        /// </summary>
        public async Task<List<MLStaj>> DownloadStajeAsync(MLTypZvirat ATypZvirat, MLResponseCallback AResponseCallback = null) => (List<MLStaj>)await GetResponseOnlineAsync(cCmdStaje, ATypZvirat: ATypZvirat, ACallback: AResponseCallback);
        /// <summary>
        /// Returns the animals of one stable as a list checked against POCET. A null stable is sent
        /// with "" as the default.
        /// </summary>
        public async Task<List<MLKrava>> DownloadZvirataAsync(string AStaj, MLTypZvirat ATypZvirat, MLResponseCallback AResponseCallback = null)
        {
            //### Příprava parametrů dotazu
            Dictionary<string, string> oHeaderData = new Dictionary<string, string>();
            oHeaderData.Add(cNodeAttrStaj, AStaj.ToStringDef(""));


            //### Provedení dotazu
            return (List<MLKrava>)await GetResponseOnlineAsync(cCmdZvirata, oHeaderData, ATypZvirat:ATypZvirat, ACallback: AResponseCallback);
        }
        /// <summary>
        /// Uses the same STAJ header as the animal download; the reply is an MLHzop list checked
        /// against POCET.
        /// </summary>
        public async Task<List<MLHzop>> DownloadHzopAsync(string AStaj, MLTypZvirat ATypZvirat, MLResponseCallback AResponseCallback = null)
        {
            //### Příprava parametrů dotazu
            Dictionary<string, string> oHeaderData = new Dictionary<string, string>();
            oHeaderData.Add(cNodeAttrStaj, AStaj.ToStringDef(""));


            //### Provedení dotazu
            return (List<MLHzop>)await GetResponseOnlineAsync(cCmdHzop, oHeaderData, ATypZvirat: ATypZvirat, ACallback: AResponseCallback);
        }
        /// <summary>
        /// PARAMETRY needs no login, so only the core's own keys are sent.
        /// </summary>
        public async Task<List<MLParametr>> DownloadParametryAsync(MLResponseCallback AResponseCallback = null) => (List<MLParametr>)await GetResponseOnlineAsync(cCmdParametry, ACallback: AResponseCallback);


        //##### UPLOAD / DOWNLOAD

        public async Task SendSvozDataAsync(List<MLSvozPozadavek> APozadavky, int? AIdPracovnikaSvozu = null, MLResponseCallback AResponseCallback = null)
        {
            //### Provedení dotazu
            Dictionary<string, string> oHeaders = new Dictionary<string, string>();
            // Without a worker id the request is marked AForceLogin. UPLOAD_BOX needs login
            // anyway, so authorisation headers are sent in both cases.
            if (AIdPracovnikaSvozu != null)
                oHeaders.Add(cNodeAttrIdPracovnika, AIdPracovnikaSvozu.ToString());

            await GetResponseOnlineAsync(cCmdUploadBox, oHeaders, APayload: JsonConvert.SerializeObject(APozadavky), AForceLogin: (AIdPracovnikaSvozu == null), ACallback: AResponseCallback);
        }
        /// <summary>
        /// Sends up to three requests in a fixed order on one header dictionary. Collars
        /// (UPLOAD_OBO) and HZOP go only when their lists are non-empty, then the control data goes
        /// with UPLOAD_KU. A failure stops the sequence, so nothing after a throwing upload is
        /// sent. Only the last request receives AResponseCallback.
        /// </summary>
        public async Task SendKUDataAsync(string AStaj, DateTime ADatumKontroly, int? ADenniDoba, int? AInterval, string ABedny, List<MLSberData> ADataKu, MLTypZvirat ATypZvirat, List<MLHzop> ADataHzop = null, List<MLKrava> ADataObojky = null, MLResponseCallback AResponseCallback = null)
        {
            //HLAVICKA
            Dictionary<string, string> oHlavicka = new Dictionary<string, string>();
            // Shared by all three requests. The async core adds ZDROJ_DAT, KOZY and the
            // authorisation keys by overwriting, so reusing the dictionary does not collide.
            oHlavicka.Add(cNodeAttrStaj, AStaj);


            //OBOJKY
            if (ADataObojky?.Count > 0)
                await GetResponseOnlineAsync(cCmdUploadObo, oHlavicka, ATypZvirat: ATypZvirat, APayload: JsonConvert.SerializeObject(ADataObojky));


            //HZOP
            if (ADataHzop?.Count > 0)
                await GetResponseOnlineAsync(cCmdUploadHzop, oHlavicka, ATypZvirat: ATypZvirat, APayload: JsonConvert.SerializeObject(ADataHzop));


            //KU
            oHlavicka.Add(cNodeAttrDatumKontroly, ADatumKontroly.ToDateMSSQL());
            // These KU-only keys are added after the first two requests. Collars and HZOP
            // therefore travel with STAJ and the core's keys alone.
            oHlavicka.Add(cNodeAttrDenniDoba, ADenniDoba.ToStringDef("0"));    // do struktury muzu posilat, priprave v dokumentaci pro pripad ze by nektere ridici system dodavali - ale atribut se nevyhodnocuje !!!
            oHlavicka.Add(cNodeAttrInterval, AInterval.ToStringDef("0"));      // do struktury muzu posilat, priprave v dokumentaci pro pripad ze by nektere ridici system dodavali - ale atribut se nevyhodnocuje !!!
            // "1" when HZOP rows were uploaded above, else "0"; two HZOP rows give JEHZOP=1.
            oHlavicka.Add(cNodeAttrHzop, ((ADataHzop?.Count ?? 0) > 0 ? "1" : "0"));
            oHlavicka.Add(cNodeAttrBedny, ABedny);
            // The KU rows travel as the JSON payload, and success is the absence of an exception.
            await GetResponseOnlineAsync(cCmdUploadKu, oHlavicka, ATypZvirat: ATypZvirat, APayload: JsonConvert.SerializeObject(ADataKu), ACallback: AResponseCallback);
        }
        /// <summary>
        /// Headers only; the reply is a DateTime list checked against POCET.
        /// </summary>
        public async Task<List<DateTime>> DownloadKUListAsync(string AStaj, MLTypZvirat ATypZvirat, MLResponseCallback AResponseCallback = null)
        {
            //### Dodatečné HTTP hlavičky
            Dictionary<string, string> oHeaders = new Dictionary<string, string>();
            oHeaders.Add(cNodeAttrStaj, AStaj.ToStringDef(""));


            //### Provedení dotazu
            return (List<DateTime>)await GetResponseOnlineAsync(cCmdKuOldList, oHeaders, ATypZvirat: ATypZvirat, ACallback: AResponseCallback);
        }
        /// <summary>
        /// Returns the reply's attributes together with the rows, as the async core builds them for
        /// DOWNLOAD_KU.
        /// </summary>
        public async Task<Tuple<Dictionary<string, string>, List<MLSberData>>> DownloadKUAsync(string AStaj, DateTime ADatumKontroly, MLTypZvirat ATypZvirat, MLResponseCallback AResponseCallback = null)
        {
            //### Dodatečné HTTP hlavičky
            Dictionary<string, string> oHeaders = new Dictionary<string, string>
            {
                { cNodeAttrStaj, AStaj.ToStringDef("") },
                { cNodeAttrDatumKontroly, ADatumKontroly.ToDateMSSQL() }
            };

            //### Provedení dotazu
            return (Tuple<Dictionary<string, string>, List<MLSberData>>)await GetResponseOnlineAsync(cCmdKuOldData, oHeaders, ATypZvirat: ATypZvirat, ACallback: AResponseCallback);
        }



        //##### SVOZY

        public async Task<List<MLSvozData>> DownloadPozadavkyNaSvozAsync(string AKodLinky, int? AIdPracovnikaSvozu = null, DateTime ADatum = default(DateTime), MLResponseCallback AResponseCallback = null)
        {
            //### Dodatečné HTTP hlavičky
            Dictionary<string, string> oHeaders = new Dictionary<string, string>();
            // LINKA is always sent, while worker id and date are optional as in
            // DownloadPozadavkyNaSvoz.
            oHeaders.Add(cNodeAttrLinka, AKodLinky.ToStringDef(""));
            if (AIdPracovnikaSvozu != null)
                oHeaders.Add(cNodeAttrIdPracovnika, AIdPracovnikaSvozu.ToString());
            // default(DateTime) means no date filter.
            if (ADatum != default(DateTime))
                oHeaders.Add(cNodeAttrDatum, ADatum.ToDateMSSQL());


            //### Provedení dotazu
            return (List<MLSvozData>)await GetResponseOnlineAsync(cCmdPozadavkyNaSvoz, oHeaders, ACallback: AResponseCallback);
        }
        /// <summary>
        /// Sends no headers, so there is no line, worker or date filter.
        /// </summary>
        public async Task<List<MLSvozData>> DownloadPozadavkyNaSvozAsync(MLResponseCallback AResponseCallback = null) => (List<MLSvozData>)await GetResponseOnlineAsync(cCmdPozadavkyNaSvoz, ACallback: AResponseCallback);
        /// <summary>
        /// Deletes by the place number and requested date of a downloaded item.
        /// </summary>
        public Task DeletePozadavekNaSvozAsync(MLSvozData AData, MLResponseCallback AResponseCallback = null) => DeletePozadavekNaSvozAsync(AData.CisloMista, AData.PozadovaneDatum, AResponseCallback);
        /// <summary>
        /// A missing date is sent as DateTime.MinValue.
        /// </summary>
        public Task DeletePozadavekNaSvozAsync(MLSvozPozadavek APozadavek, MLResponseCallback AResponseCallback = null) => DeletePozadavekNaSvozAsync(APozadavek.CisloMista, APozadavek.PozadovaneDatum ?? DateTime.MinValue, AResponseCallback);
        public async Task DeletePozadavekNaSvozAsync(string AMisto, DateTime ADatum, MLResponseCallback AResponseCallback = null)
        {
            //### Dodatečné HTTP hlavičky
            Dictionary<string, string> oHeaders = new Dictionary<string, string>();
            // MISTO and DATE together select what is deleted.
            oHeaders.Add(cNodeAttrMisto, AMisto.ToStringDef(""));
            oHeaders.Add(cNodeAttrDatum, ADatum.ToDateMSSQL());


            //### Provedení dotazu
            await GetResponseOnlineAsync(cCmdDeleteSvoz, oHeaders, ACallback: AResponseCallback);
        }



        //##### NÁPOVĚDA

        private Task<object> __Help(DataType AType, string AFilename = null, string AData = null, MLResponseCallback AResponseCallback = null)
        {
            //### Sestavení dotazu sem
            Dictionary<string, string> oHeaderData = new Dictionary<string, string>
            {
                { cNodeAttrDataType, ((int)AType).ToString() }
            };

            //Současně s požadavkem odesílám info souboru
            if (AType != DataType.List)
                oHeaderData.Add(cNodeAttrHelpFile, AFilename);

            //### Provedení dotazu
            return GetResponseOnlineAsync(cCmdHelp, oHeaderData, APayload: AData, ACallback: AResponseCallback);
        }


        /// <summary>
        /// HELP requests go through __Help. TYPE carries the DataType number, and FILE carries the
        /// file name for every type but List. HELP is excluded by RequireLogin, so no authorisation
        /// numbers are sent. An upload sends AData as the payload.
        /// </summary>
        public async Task Help_SendRequest(string AData, string AFilemane, MLResponseCallback AResponseCallback = null) => await __Help(DataType.Upload, AFilemane, AData, AResponseCallback);

        /// <summary>
        /// The payload is decoded here as a JSON array of names, with no POCET check.
        /// </summary>
        public async Task<List<string>> Help_List() => JsonConvert.DeserializeObject<List<string>>((string)await __Help(DataType.List));

        /// <summary>
        /// Returns the payload text of the named file as received.
        /// </summary>
        public async Task<string> Help_Download(string AFileName, MLResponseCallback AResponseCallback = null) => (string)await __Help(DataType.Download, AFileName, AResponseCallback: AResponseCallback);

        /// <summary>
        /// The result is ignored; success means no exception.
        /// </summary>
        public async Task Help_Delete(string AFileName) => await __Help(DataType.Delete, AFileName);



        //##### KOOP

        private async Task<object> __Koop(DataType AType, string AStaj, string ABedny, List<MLSberData> AData, List<MLHzop> ADataHzop, List<MLPrepis> ADataPrepisy, MLTypZvirat ATypZvirat, MLResponseCallback AResponseCallback = null)
        {
            //### Sestavení dotazu sem
            Dictionary<string, string> oHeaderData = new Dictionary<string, string>
            {
                { cNodeAttrDataType, ((int)AType).ToString() },
                { cNodeAttrStaj, AStaj },
                { cNodeAttrDatumKontroly, DateTime.Now.ToDateTimeMSSQL() }
            };


            // __Koop sends TYPE, STAJ and DATUMKONTROLY, the last set to the current local date
            // and time. BEDNY is added only when non-empty, and compression is forced on every
            // KOOP request.
            if (ABedny.ToStringDef("") != "")
                oHeaderData.Add(cNodeAttrBedny, ABedny);


            //### Provedení dotazu
            string sPayload = null;
            // Only Upload builds a payload; List and Download send none.
            if (AType == DataType.Upload)
            {
                // The payload is always three slots: 0 for control data, 1 for HZOP and 2 for
                // MLPrepis. Each slot holds a serialized list or null when that list is null or
                // empty. Example: only two HZOP rows give [null,"[{...},{...}]",null].
                string[] oData = new string[3];
                if ((AData?.Count ?? 0) > 0)
                    oData[0] = JsonConvert.SerializeObject(AData);
                if ((ADataHzop?.Count ?? 0) > 0)
                    oData[1] = JsonConvert.SerializeObject(ADataHzop);
                if ((ADataPrepisy?.Count ?? 0) > 0)
                    oData[2] = JsonConvert.SerializeObject(ADataPrepisy);

                // Each list is already JSON text, so it ends up as a string inside the outer JSON
                // array.
                sPayload = JsonConvert.SerializeObject(oData);
            }


            // For KOOP the core returns the raw socket data, so both payload and attributes are
            // available below.
            alnenexSocketData oValue = (alnenexSocketData)await GetResponseOnlineAsync(cCmdKoop, oHeaderData, APayload: sPayload, ATypZvirat: ATypZvirat, AForceCompression: true, ACallback: AResponseCallback);


            //### Zpracování vraceneho Payload
            switch (AType)
            {
                // List: an MLKoop list checked against POCET.
                case DataType.List: return DeserializeAndCheckList<MLKoop>(oValue);
                case DataType.Download:
                    // Download: the payload is read as a string list checked against POCET, and
                    // then slots 0 to 2 are indexed.
                    List<string> oParse = DeserializeAndCheckList<string>(oValue);

                    // An empty or null slot leaves the matching list at its argument value, which
                    // is null when called from Koop_Prijmout.
                    if (oParse[0].ToStringDef("") != "")
                        AData = JsonConvert.DeserializeObject<List<MLSberData>>(oParse[0]);

                    if (oParse[1].ToStringDef("") != "")
                        ADataHzop = JsonConvert.DeserializeObject<List<MLHzop>>(oParse[1]);

                    if (oParse[2].ToStringDef("") != "")
                        ADataPrepisy = JsonConvert.DeserializeObject<List<MLPrepis>>(oParse[2]);

                    // BEDNY is read from the reply's attributes by indexer, so the reply is
                    // expected to carry it.
                    return new Tuple<string, List<MLSberData>, List<MLHzop>, List<MLPrepis>>(oValue.Attributes[cNodeAttrBedny], AData, ADataHzop, ADataPrepisy);
            }

            // Upload and Delete reach here and return null.
            return null;
        }

        /// <summary>
        /// Sends all three lists in one KOOP upload; null or empty lists become null slots.
        /// </summary>
        public async Task Koop_Odeslat(string AStaj, string ABedny, List<MLSberData> AData, List<MLHzop> ADataHzop, List<MLPrepis> ADataPrepisy, MLTypZvirat ATypZvirat, MLResponseCallback AResponseCallback = null) => await __Koop(DataType.Upload, AStaj, ABedny, AData, ADataHzop, ADataPrepisy, ATypZvirat, AResponseCallback);
        /// <summary>
        /// Returns BEDNY, control data, HZOP and MLPrepis lists for the stable, with null where a
        /// slot was empty.
        /// </summary>
        public async Task<Tuple<string, List<MLSberData>, List<MLHzop>, List<MLPrepis>>> Koop_Prijmout(string AStaj, MLTypZvirat ATypZvirat, MLResponseCallback AResponseCallback = null) => (Tuple<string, List<MLSberData>, List<MLHzop>, List<MLPrepis>>)await __Koop(DataType.Download, AStaj, null, null, null, null, ATypZvirat: ATypZvirat, AResponseCallback: AResponseCallback);
        /// <summary>
        /// Returns the KOOP entries for the stable, checked against POCET.
        /// </summary>
        public async Task<List<MLKoop>> Koop_Seznam(string AStaj, MLTypZvirat ATypZvirat, MLResponseCallback AResponseCallback = null) => (List<MLKoop>)await __Koop(DataType.List, AStaj, null, null, null, null, ATypZvirat, AResponseCallback);


        #endregion //ASYNC




    }
}
