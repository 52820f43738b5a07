/*
 * Carries request and response exchanges over TCP, using one connection per exchange, for both a
 * client and a server built from the same class. A client serializes an alnenexSocketData request
 * (XML, or a raw byte header plus bytes), sends it, reads until the server closes the socket, and
 * turns what arrived into response data. A server accepts connections on a TcpListener and gathers
 * each connection's bytes in its own connection object until the request is complete. It then
 * hands the request to the registered DataReceivedAsync and DataReceived handlers, sends their
 * response and closes the socket. Both sides detect the end of XML by the closing tag of
 * DocumentRootName and the end of raw data by the size declared in its header, so the two ends
 * must agree on that name.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using TorteFen;
using System.Threading.Tasks;

namespace ixvaRo
{
    /// <summary>
    /// Error raised for malformed raw-data headers; the server sends ErrCode to the client as the
    /// ERROR_CODE of its error response, and ErrCode defaults to -20 when none is given.
    /// </summary>
    public class alnenexSocketConnectionException : Exception
    {
        public int ErrCode { get; private set; }
        public alnenexSocketConnectionException(string AMessage, int AErrCode = -20, Exception AInnerException = null) : base(AMessage, AInnerException)
        {
            ErrCode = AErrCode;
        }
    }

    


    public class alnenexSocketConnection
    {
        /// <summary>
        /// Handler type for DataReceivedAsync: receives the parsed request and the prepared default
        /// response, and returns the response that will be sent in place of the default.
        /// </summary>
        public delegate Task<alnenexSocketData> AsyncDataReceivedEventHandler(alnenexSocketConnection ASender, alnenexSocketData AReceivedData, alnenexSocketData ASendResponseDefault);
        /// <summary>
        /// Handler type for DataReceived: edits or replaces the response through the ref parameter;
        /// when both events are set, it runs after the async one and sees its result.
        /// </summary>
        public delegate void DataReceivedEventHandler(alnenexSocketConnection ASender, alnenexSocketData AReceivedData, ref alnenexSocketData ASendResponse);

        private const int MAX_DATAPACK_SIZE = 262144;   // velikost bufferu pro příjem dat přes alnenex komunikaci v bytech
        private const int CONNECTION_TIMEOUT = 5000;    // timeout pro navázání nového spojení v ms
        private const int RECEIVE_TIMEOUT = 6000;       // timeout pro aktivní příjem dat v ms
        /// <summary>
        /// Number of consecutive empty or failed receives the client tolerates before giving up;
        /// the counter restarts whenever bytes arrive.
        /// </summary>
        private const int RECEIVE_RETRY_MAX = 5;

        /// <summary>
        /// Default name of the XML root element; DocumentRootName starts with this value.
        /// </summary>
        internal const String COMM_ELEMENTPACK_NAME = "alnenexData";
        /// <summary>
        /// Prefix of a raw-data header: it is followed by the byte count, then for requests a colon
        /// and a task name, then a '|' before the raw bytes.
        /// </summary>
        internal const String COMM_RAWDATA_HEADER = "alnenexRawData=";
        internal const String COMM_ATTRIBUTE_DATA_VER = "VERSION";
        internal const String COMM_ATTRIBUTE_DATALENGTH = "LENGTH";
        internal const String COMM_ATTRIBUTE_TASK = "TASK";
        internal const String COMM_ATTRIBUTE_COMPRESSION = "COMPRESSED";
        internal const String COMM_ATTRIBUTE_STATE = "STATE";
        internal const String COMM_ATTRIBUTE_NOTE = "NOTE";
        internal const String COMM_ATTRIBUTE_ERRCODE = "ERROR_CODE";
        internal const String CMD_PING = "SRV_PING";
        
        /// <summary>
        /// Guards StartServer and StopServer so that each acts only once per listening period.
        /// </summary>
        private bool FIsRunning = false;
        private TcpListener? FListener;
        private String FServerAddress = "";
        private int FServerPort;
        private string FDataVersion;
        private bool FIsServer;
        private Logger? FLogger = null;
        /// <summary>
        /// Root element name used both to write XML and to recognise a complete XML message by its
        /// closing tag; client and server must use the same value.
        /// </summary>
        public string DocumentRootName { get; set; } = COMM_ELEMENTPACK_NAME;

        /// <summary>
        /// Reachable only through CreateClient and CreateServer, which fix FIsServer; that flag
        /// decides whether StartServer does anything and how a version mismatch is reported.
        /// </summary>
        private alnenexSocketConnection(string AServerAddress, int AServerPort, string ADataVersion, bool AIsServer, Logger? ALogger)
        {
            FServerAddress = AServerAddress;
            FServerPort = AServerPort;
            FIsServer = AIsServer;
            FDataVersion = ADataVersion;
            FLogger = ALogger;
        }

        public static alnenexSocketConnection CreateClient(string AServerAddress, int AServerPort = 3901, string ADataVersion = "1.0", Logger? ALogger = null)
        {
            return new alnenexSocketConnection(AServerAddress, AServerPort, ADataVersion, false, ALogger);
        }

        /// <summary>
        /// Performs one whole exchange on a fresh socket: connect, send, read until the peer
        /// closes, then decode. When ARawData is given, it is sent as is and the other request
        /// arguments are ignored; otherwise a request is built from the task, settings, payload and
        /// raw payload. With ACatchExceptions, any failure becomes a Response carrying the
        /// exception text and error code -100 instead of being thrown.
        /// </summary>
        private alnenexSocketData GetResponse(String? ATask, Dictionary<string, string>? ASettings, String? APayload = null, byte[]? ARawPayload = null,
            bool ACatchExceptions = false, GetResponseCallback? AResponseCallback = null, byte[]? ARawData = null, bool AForceCompression = false)
        {
            // Reports progress to the optional callback and does nothing when there is none.
            void DoCallback(ResponseCallbackType AType, Object? AValue)
            {
                if (AResponseCallback != null) AResponseCallback(AType, AValue);
            }

            try
            {
                // Vytvoři nový Socket pro komunikaci a nastaví mu protokol pro TCP, IPv4
                using (Socket mySocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    // Vytvoří nové připojení - lze odchyatit nedostupnost serveru, nebo timeout.
                    mySocket.BeginConnect(FServerAddress, FServerPort, null, null).AsyncWaitHandle.WaitOne(CONNECTION_TIMEOUT);
                    // The connect wait ends after CONNECTION_TIMEOUT ms whether or not the
                    // connection succeeded, so an unfinished connection is turned into a
                    // SocketException here.
                    if (mySocket.Connected == false) throw new SocketException(10057);      // Neznámý timeout error

                    alnenexSocketData oSend = alnenexSocketData.DefaultData(SocketDataType.Request);


                    if (ARawData == null)
                    {
                        oSend.AddAttributes(ASettings!);
                        oSend.Task = ATask!;
                        // Compression is only ever switched on here, never explicitly off, so a
                        // COMPRESSED value that came in through ASettings survives when the flag
                        // is false.
                        if (AForceCompression)
                        {
                            oSend.IsCompressed = AForceCompression;
                        }
                        oSend.Payload = APayload;
                        // A non-null raw payload makes GetRawData send the raw header format and
                        // ignore Payload.
                        oSend.RawData = ARawPayload;
                    }

                    // Odešle zadání požadavku do výsledného pole bytů
                    mySocket.Send(ARawData ?? oSend.GetRawData(DocumentRootName, FDataVersion));

                    // Založí prázdnou proměnnou pro sestavení výstupního pole
                    string response = "";
                    // Stays null for XML responses; once a raw header is seen, it holds the whole
                    // declared payload and later chunks are copied straight into it.
                    byte[]? rawData = null;

                    byte[] receiveBuffer = new byte[MAX_DATAPACK_SIZE];
                    Decoder oDecoder = Encoding.UTF8.GetDecoder();  // znak rozdělený mezi dva příjmy se složí
                    // Counts receive attempts since the last chunk that carried bytes.
                    int iRetry = 0;
                    // iRawSizeDeclared is the size read from a raw header; iRawSizeCurrent counts
                    // payload bytes for raw responses and all received bytes for XML responses.
                    int iRawSizeDeclared = 0;
                    int iRawSizeCurrent = 0;
                    mySocket.ReceiveTimeout = RECEIVE_TIMEOUT;

                    // Opakovaná smyčka pro příjem a sestavení přijímaných dat
                    while (true)
                    {
                        try
                        {
                            iRetry++;
                            // Receive blocks for up to RECEIVE_TIMEOUT ms; a timeout raises a
                            // SocketException, which the catch below handles.
                            int bytesReceived = mySocket.Receive(receiveBuffer);
                            // Zero bytes means the server has shut down its side, and this is the
                            // only way the loop finishes; the message is accepted if the raw size
                            // has been reached or the text ends with the root closing tag.
                            if (bytesReceived == 0)
                            {
                                if ((iRawSizeDeclared > 0 && iRawSizeCurrent >= iRawSizeDeclared) || response.TrimEnd().EndsWith("</" + DocumentRootName + ">")) break;
                                
                                // This SocketException is caught by the handler of this same try,
                                // which rethrows it as error 10060 because iRetry has reached the
                                // limit; so five consecutive empty reads end the call.
                                if (iRetry >= RECEIVE_RETRY_MAX) throw new SocketException();
                                Thread.Sleep(200);
                            }
                            else
                            {
                                // Raw chunks are written at the current offset; iRawSizeCurrent
                                // already includes the payload bytes copied from the header chunk.
                                if (rawData != null)
                                {
                                    // POUZE RAW DATA
                                    Array.Copy(receiveBuffer, 0, rawData, iRawSizeCurrent, bytesReceived);
                                }
                                else
                                {
                                    // GetMaxCharCount sizes a buffer large enough for any
                                    // decoding; only the count returned by GetChars is used, and
                                    // the bytes of an incomplete character wait in the decoder for
                                    // the next chunk.
                                    char[] aZnaky = new char[Encoding.UTF8.GetMaxCharCount(bytesReceived)];
                                    String sRes = new String(aZnaky, 0, oDecoder.GetChars(receiveBuffer, 0, bytesReceived, aZnaky, 0));

                                    // Only the first chunk is inspected to tell the kind of
                                    // response, because response is still empty at that point.
                                    if (response.ToStringDef("") == "")
                                    {
                                        if (sRes.StartsWith(COMM_RAWDATA_HEADER))
                                        {
                                            // The header ends at the first '|'. This index counts
                                            // characters, so the header's byte length is
                                            // recomputed before any bytes are copied. Example: the
                                            // header alnenexRawData=1000 is 19 bytes, so the
                                            // payload starts at byte 20 and a 4096-byte first
                                            // chunk yields 4076 payload bytes. The header chunk
                                            // adds nothing to the text response.
                                            int iRawHdrLen = sRes.IndexOf("|");
                                            string sHdr = sRes.Substring(0, iRawHdrLen);
                                            iRawSizeDeclared = sHdr.Substring(COMM_RAWDATA_HEADER.Length).ParseAsInt(-1);
                                            if (iRawSizeDeclared <= 0)
                                            {
                                                throw new alnenexSocketConnectionException("Chybná struktura RAW dat - odpověď neobsahuje velikost dat!", -18);
                                            }
                                            sRes = "";
                                            iRawHdrLen = Encoding.UTF8.GetBytes(sHdr).Length;
                                            bytesReceived = bytesReceived - iRawHdrLen - 1;

                                            rawData = new byte[iRawSizeDeclared];
                                            Array.Copy(receiveBuffer, iRawHdrLen + 1, rawData, 0, bytesReceived);
                                            DoCallback(ResponseCallbackType.PayloadTotalLength, iRawSizeDeclared);
                                        }
                                        else
                                        if (sRes.Contains(COMM_ATTRIBUTE_DATALENGTH))
                                        {
                                            // For XML, LENGTH is read only for the progress
                                            // callback. The search skips the name plus '="' and
                                            // takes the digits up to the next quote, so
                                            // LENGTH="5000" reports 5000. That number counts
                                            // encoded payload characters, not bytes, and parse
                                            // failures here are ignored.
                                            try
                                            {
                                                string sDataSize = sRes.Substring(sRes.IndexOf(COMM_ATTRIBUTE_DATALENGTH) + COMM_ATTRIBUTE_DATALENGTH.Length + 2);
                                                sDataSize = sDataSize.Substring(0, sDataSize.IndexOf("\""));
                                                long iDataSize = sDataSize.ParseAsLong(0);
                                                DoCallback(ResponseCallbackType.PayloadTotalLength, iDataSize);
                                            }
                                            catch{}
                                        }
                                    }

                                    response += sRes;
                                    
                                }

                                // Vypočte celkový počet přijatých bytů
                                iRawSizeCurrent += bytesReceived;
                                DoCallback(ResponseCallbackType.PayloadCurrentSize, iRawSizeCurrent);
                                
                                // A chunk that carries data resets the failure count, so the limit
                                // applies only to consecutive failures.
                                iRetry = 0;
                            }

                        }
                        catch (SocketException)
                        {
                            // Timeouts and socket errors are retried after 200 ms until
                            // RECEIVE_RETRY_MAX consecutive failures, and then surface as error
                            // 10060.
                            if (iRetry >= RECEIVE_RETRY_MAX) throw new SocketException(10060);
                            Thread.Sleep(200);
                        }
                    }

                    DoCallback(ResponseCallbackType.PayloadDownloadFinished, null);

                    alnenexSocketData oRes;
                    if (rawData != null)
                    {
                        oRes = alnenexSocketData.DefaultData(SocketDataType.Response);
                        oRes.RawData = rawData;
                        // A raw response is Ok only when exactly the declared count arrived;
                        // otherwise it keeps the Error state from DefaultData and gains a size
                        // message.
                        if (iRawSizeCurrent != iRawSizeDeclared)
                        {
                            oRes.Messages.Add($"Velikost stažených dat ({oRes.RawDataSize.FormatFileSize()} neodpovídá deklarované velikosti({iRawSizeDeclared.FormatFileSize()})!)");
                        }else
                        {
                            oRes.DataState = SocketDataState.Ok;
                        }
                    }else
                    {
                       // The XML is parsed into response data; parse problems come back inside
                       // that data (Error state, messages, negative code) rather than as
                       // exceptions.
                       oRes = alnenexSocketData.ConvertXmlToData(SocketDataType.Response, response, DocumentRootName, FDataVersion, FIsServer, FLogger); 
                    }
                    
                    return oRes;
                }
            }
            catch (Exception ex)
            { 
                if (ACatchExceptions)
                    return alnenexSocketData.DefaultData(SocketDataType.Response, ex,-100);
                else
                    throw;
            }
        }


        // Metoda pro potřeby testování
        internal alnenexSocketData GetResponseForTesting(byte[] ARawDataCommand, GetResponseCallback? AResponseCallback = null)
        {
            // Sends the given bytes unchanged, so tests can feed arbitrary requests.
            return GetResponse(null, null, null, null, false, AResponseCallback, ARawDataCommand);
        }
        /// <summary>
        ///
        /// Synchronní metoda pro odeslání požadavku se standardním dokumentem obsahujícím REQUEST. A přijetí návratové
        /// hodnoty z takových požadavků.
        /// Metoda stojí na RAW datech a postupně skládá návratovou zprávu z received bufferu.
        ///
        /// </summary>
        /// <param name="AResponseCallback">(Nepovinný) Callback umožňuje zpětně ovlivňovat vzhled programu
        /// při stahování velkého množství dat</param>
        /// <returns>Vrací přijatou zprávu</returns>

        [Obsolete("Pouzivejte metodu 'GetResponseAsync'!")]
        public alnenexSocketData GetResponse(String ATask, Dictionary<string, string> ASettings, String? APayload = null, GetResponseCallback AResponseCallback = null)
        {
            return GetResponse(ATask, ASettings, APayload, null, false, AResponseCallback);
        }
        /// <summary>
        /// Synchronní metoda pro odeslání požadavku, vše shodné s GetResponse(). Tato metoda ale na rozdíl od GetResponse
        ///  vrací v případě výjimky výchozí chybová data
        ///
        /// </summary>
        /// <param name="AResponseCallback">(Nepovinný) Callback umožňuje zpětně ovlivňovat vzhled programu
        /// při stahování velkého množství dat</param>
        /// <returns>Vrací přijatou zprávu nebo výchozí chybová data</returns>
        [Obsolete("Pouzivejte metodu 'GetResponseAsync'!")]
        public alnenexSocketData TryGetResponse(String ATask, Dictionary<string, string> ASettings, String? APayload = null, GetResponseCallback AResponseCallback = null)
        {
            return GetResponse(ATask, ASettings, APayload, null, true, AResponseCallback);
        }

        /// <summary>
        /// Runs the blocking exchange on a thread-pool thread and exposes it as a task; exceptions
        /// from GetResponse fault the task instead of being caught.
        /// </summary>
        public Task<alnenexSocketData> GetResponseAsync(String ATask, Dictionary<string, string> ASettings, String? APayload = null,
            bool AForceCompression = false, GetResponseCallback? AResponseCallback = null)
        {
            TaskCompletionSource<alnenexSocketData> tcs = new TaskCompletionSource<alnenexSocketData>();
            ThreadPool.QueueUserWorkItem((object x) =>
            {
                try
                {
                    tcs.SetResult(GetResponse(ATask, ASettings, APayload, null, false, AResponseCallback, null, AForceCompression));
                }
                catch (Exception exc)
                {
                    tcs.SetException(exc);
                }
            });
            return tcs.Task;
        }

        /// <summary>
        /// Sends ARawPayload in the raw format, with ATask as the header's task name and no
        /// settings or text payload.
        /// </summary>
        public Task<alnenexSocketData> GetResponseAsync(String ATask, byte[] ARawPayload, bool AForceCompression = false, GetResponseCallback? AResponseCallback = null)
        {
            TaskCompletionSource<alnenexSocketData> tcs = new TaskCompletionSource<alnenexSocketData>();
            ThreadPool.QueueUserWorkItem((object x) =>
            {
                try
                {
                    tcs.SetResult(GetResponse(ATask, null, null, ARawPayload, false, AResponseCallback, null, AForceCompression));
                }
                catch (Exception exc)
                {
                    tcs.SetException(exc);
                }
            });
            return tcs.Task;
        }

        /// <summary>
        /// Sends SRV_PING, which the server answers with payload "1" without calling its handlers,
        /// though only when at least one handler is registered. The result is true only for a
        /// non-Error state and a payload that parses as true; failures give false unless
        /// ACatchExceptions is false.
        /// </summary>
        public async Task<bool> Ping(bool ACatchExceptions = true)
        {
            try
            {
                alnenexSocketData oResp = await GetResponseAsync(CMD_PING, ASettings: null);
                return oResp.DataState != SocketDataState.Error && oResp.Payload.ParseAsBool(false);
            }
            catch
            {
                if (ACatchExceptions)
                    return false;
                else
                    throw;
            }
        }

        // Události pro příjem dat
        public event AsyncDataReceivedEventHandler DataReceivedAsync;
        /// <summary>
        /// Request handlers on a server; OnDataReceived sets their order. When neither is set,
        /// every request, including a ping, gets an error response.
        /// </summary>
        public event DataReceivedEventHandler DataReceived;

        /// <summary>
        /// "*" listens on all IPv4 interfaces; any other value must parse as an IP address.
        /// </summary>
        public static alnenexSocketConnection CreateServer(string AServerAddress = "*", int AServerPort = 3901, string ADataVersion = "1.0", Logger? ALogger = null)
        {
            return new alnenexSocketConnection(AServerAddress, AServerPort, ADataVersion, true, ALogger);
        }
        
       
        /// <summary>
        ///
        /// Metoda pro započetí nasloucchání na uvedeném socketu
        ///
        /// </summary>
        public void StartServer()
        {
            // Calls on a client, or on a server that is already running, do nothing.
            if (FIsServer && !FIsRunning)
            {
                try
                {
                    FListener = new TcpListener(FServerAddress == "*" ? IPAddress.Any : IPAddress.Parse(FServerAddress), FServerPort);
                    // Allows the port to be shared with other sockets.
                    FListener.ExclusiveAddressUse = false;
                    FListener.Start();
                    // The first accept is armed before FIsRunning is set; binding errors propagate
                    // to the caller.
                    OpenSocket();
                    FIsRunning = true;
                }
                catch
                {
                    // obsazený port nebo chybná adresa: volající se to dozví
                    throw;
                }
            }
        }
        

        /// <summary>
        ///
        /// Metoda pro zastavení nasloucháni na socketu
        ///
        /// </summary>
        public void StopServer()
        {
            if (FIsServer && FIsRunning)
            {
                try
                {
                    // Once FListener is null, OpenSocket no longer re-arms accepts.
                    FListener?.Stop();
                    FListener = null;
                    FIsRunning = false;
                }
                catch {}
                
            }
        }

        
        private void OpenSocket()
        {
            // Starts one asynchronous accept; AcceptConnectionAndReroute arms the next one, so
            // accepts continue one after another while listening.
            if(FListener != null) FListener.BeginAcceptSocket(AcceptConnectionAndReroute, FListener);
        }

        /// <summary>
        /// Runs for each accepted connection. A failed EndAcceptSocket leaves Socket null, which
        /// StartReceivingSafe skips. The finally block re-arms the listener before reading, so new
        /// clients are accepted while this one is served.
        /// </summary>
        private void AcceptConnectionAndReroute(IAsyncResult result)
        {
            alnenexConnectionObject connection = new alnenexConnectionObject();
            try
            {
                connection.Socket = FListener?.EndAcceptSocket(result);
            }
            catch {}
            finally
            {
                OpenSocket();
                StartReceivingSafe(connection);
            }
        }

        /// <summary>
        /// Starts reading into the connection's own buffer; if the read cannot start, the failure
        /// is ignored and the connection is left unread.
        /// </summary>
        private void StartReceivingSafe(alnenexConnectionObject AObj)
        {
            try
            {
                AObj.Socket?.BeginReceive(AObj.DataBuffer, 0, MAX_DATAPACK_SIZE, SocketFlags.None, ReceiveData, AObj);
            }
            catch {}
        }
        
        /// <summary>
        /// Callback for each received chunk: it either waits for more or, when the request is
        /// complete, answers it. It is async void, so all failures are handled inside its own
        /// catch.
        /// </summary>
        private async void ReceiveData(IAsyncResult result)
        {
            alnenexConnectionObject connection = (alnenexConnectionObject)result.AsyncState;
            try
            {
                int length = connection.Socket.EndReceive(result);

                // The client closed before the request was complete, so the socket is closed
                // without a response.
                if (length == 0)
                {
                    connection.Socket.Close();
                    return;
                }
                
                byte[] data = new byte[length];
                Array.Copy(connection.DataBuffer, 0, data, 0, length);

                

                bool bDataComplete = false;

                // The first chunk decides the format for the whole connection.
                if (connection.IsRawData == null)
                {
                    string sReceived = Encoding.UTF8.GetString(connection.DataBuffer, 0, length);

                    connection.IsRawData = sReceived.ToStringDef("").StartsWith(COMM_RAWDATA_HEADER);

                    if (connection.IsRawData.Value)
                    {
                        // Expected header form: alnenexRawData=<size>:<name>|.
                        if (!sReceived.Contains("|")) throw new alnenexSocketConnectionException("Chybná struktura RAW dat - hlavička dat nenalezena!", -18);
                        
                        int iRawHdrLen = sReceived.IndexOf("|");
                        string sHdr = sReceived.Substring(0, iRawHdrLen);
                        // Adding ':' lets a header without a name still split into two parts.
                        // Example: alnenexRawData=1000:upload| gives size 1000 and name upload,
                        // while alnenexRawData=1000| gives size 1000 and an empty name.
                        if (!sHdr.Contains(":")) sHdr += ":";
                        string[] aHdrParts = sHdr.Substring(COMM_RAWDATA_HEADER.Length).Split(':');
                        connection.RawDataSize = aHdrParts[0].ParseAsInt(-1);
                        connection.RawDataName = aHdrParts[1];

                        if (connection.RawDataSize <= 0) throw new alnenexSocketConnectionException("Chybná struktura RAW dat - neznámá nebo nulová velikost dat!", -18);

                        // The header length is recomputed in bytes so the payload copy starts
                        // right after the '|', even when the name contains multi-byte characters.
                        iRawHdrLen = Encoding.UTF8.GetBytes(sHdr).Length;
                        length = length - iRawHdrLen - 1;

                        data = new byte[length];
                        Array.Copy(connection.DataBuffer, iRawHdrLen + 1, data, 0, length);
                    }
                }

                if (connection.IsRawData.Value)
                {
                    connection.RawData.AddRange(data);
                    // Raw requests complete by declared size; receiving more bytes than declared
                    // also counts as complete, and OnDataReceived flags the mismatch.
                    bDataComplete = connection.RawData.Count >= connection.RawDataSize;
                }
                else
                {
                    char[] aZnaky = new char[Encoding.UTF8.GetMaxCharCount(length)];
                    // The connection's decoder carries split multi-byte characters across chunks;
                    // carriage returns are dropped before the end-tag test.
                    connection.Data.Append(new String(aZnaky, 0, connection.Decoder.GetChars(connection.DataBuffer, 0, length, aZnaky, 0)).Replace("\r", ""));
                    // Completion is judged on all the text received so far, so the closing root
                    // tag may span chunks.
                    bDataComplete = connection.Data.ToString().TrimEnd().EndsWith("</" + DocumentRootName + ">");
                }

                if (bDataComplete)
                {
                    await OnDataReceived(connection);
                }
                else
                {
                    StartReceivingSafe(connection);
                }
            }
            catch (Exception ex)
            {
                // klient dostane chybovou odpověď a spojení se uzavře
                try
                {
                    // The error response carries the exception's ErrCode (-18 for bad raw headers)
                    // or -20; a failed send is ignored, and the socket is closed either way.
                    connection.Socket?.Send(alnenexSocketData.DefaultData(SocketDataType.Response, ex, (ex as alnenexSocketConnectionException)?.ErrCode ?? -20).GetRawData(DocumentRootName, FDataVersion));
                }
                catch {}
                connection.Socket?.Close();
            }
        }

        /// <summary>
        /// Turns a complete request into data, lets the handlers build the response, sends it and
        /// closes the connection. Exceptions raised while sending escape to the catch in
        /// ReceiveData.
        /// </summary>
        private async Task OnDataReceived(alnenexConnectionObject ADataObject)
        {
            // Both values start from DefaultData, so they are in Error state until something sets
            // otherwise.
            alnenexSocketData oResponse = alnenexSocketData.DefaultData(SocketDataType.Response);
            alnenexSocketData oRequest = alnenexSocketData.DefaultData(SocketDataType.Request);
            
            if (!ADataObject.IsRawData.Value)
            {
                oRequest = alnenexSocketData.ConvertXmlToData(SocketDataType.Request, ADataObject.Data.ToString(), DocumentRootName, FDataVersion, FIsServer, FLogger);
                // The response takes the request's compression flag, state and messages, so a
                // request that failed to parse is answered with its parse messages and Error
                // state.
                oResponse.IsCompressed = oRequest.IsCompressed;
            
                oResponse.DataState = oRequest.DataState;
                oResponse.Messages.AddRange(oRequest.Messages); 
            }else
            {
                // For raw requests, the name from the header goes on the response's TASK attribute
                // and the request's Task stays unset. So raw requests never match the ping, and
                // the response keeps its Error state unless a handler changes it.
                oRequest.RawData = ADataObject.RawData.ToArray();
                oResponse.AddAttribute(COMM_ATTRIBUTE_TASK, ADataObject.RawDataName);
                oRequest.DataState = SocketDataState.Ok;
                // A mismatch can only mean more bytes than declared, because the request is
                // handled as soon as the count reaches the size.
                if (ADataObject.RawData.Count != ADataObject.RawDataSize)
                {
                    oRequest.DataState = SocketDataState.Warning;
                    oRequest.Messages.Add($"Přijatá velikost dat ({ADataObject.RawData.Count}) neodpovídá deklarované ({ADataObject.RawDataSize})!");
                }
            }


            try
            {
                if (DataReceivedAsync == null && DataReceived == null)
                {
                    oResponse.Messages.Add("Interní chyba serveru - chybí metoda zpracování požadavků!");
                    oResponse.DataState = SocketDataState.Error;
                    // Keeps an existing code, and otherwise uses -1.
                    if (oResponse.ErrorCode == 0) { oResponse.ErrorCode = -1; }
                }else
                {
                    // Requests in Error state skip the handlers and are answered with the state
                    // and messages copied above.
                    if (oRequest.DataState != SocketDataState.Error)
                    {
                        if (oRequest.Task == CMD_PING)
                        {
                            oResponse.Payload = "1";
                        }else
                        { 
                        
                            // The value returned by the async handler replaces the response; the
                            // sync handler then sees that value and may change it.
                            if (DataReceivedAsync != null) oResponse = await DataReceivedAsync(this, oRequest, oResponse);
                            DataReceived?.Invoke(this, oRequest, ref oResponse);
                        }
                    }
                }
                
            }
            catch (Exception ex)
            {
                // A handler exception discards any raw response, so the error goes out as XML with
                // code 1 and the exception message.
                oResponse.RawData = null;
                oResponse.Messages.Add(ex.Message);
                oResponse.DataState = SocketDataState.Error;
                oResponse.ErrorCode = 1;
            }

            // The client reads until this side closes, so the Shutdown and Close below are what
            // end its receive loop.
            ADataObject.Socket.Send(oResponse.GetRawData(DocumentRootName, FDataVersion));

            try
            {
                ADataObject.Socket.Shutdown(SocketShutdown.Both);
            }
            finally
            {
                ADataObject.Socket.Close();
            }
        }

        /// <summary>
        /// Per-connection read state. Data and RawData are created on first use, and IsRawData
        /// stays null until the first chunk is seen.
        /// </summary>
        private class alnenexConnectionObject
        {
            public Socket Socket;
            private StringBuilder? FData;
            private List<byte>? FRawData;
            /// <summary>
            /// One buffer of MAX_DATAPACK_SIZE bytes per connection, reused for every chunk.
            /// </summary>
            public byte[] DataBuffer = new byte[MAX_DATAPACK_SIZE];
            public Decoder Decoder = Encoding.UTF8.GetDecoder();
            public StringBuilder Data { get { return FData ??= new StringBuilder(); } }
            public List<byte> RawData { get { return FRawData ??= new List<byte>(); } }
            public bool? IsRawData{get;set;}
            public int RawDataSize{get;set;}
            public string? RawDataName{get;set;}
        }
        
    }
}
