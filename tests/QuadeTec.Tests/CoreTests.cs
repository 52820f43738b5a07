/*
 * Tests the core pieces against a local test application (cAplikace): the MLComm server calls, the
 * alnenex socket protocol on both the server and client side, the string and CSV extensions,
 * Tools, MyFuncs and the Logger. The MLComm tests work in sequence: download stables and cows,
 * send a check, then read it back, and check the error codes the server returns. The protocol
 * tests split a UTF-8 character across two TCP sends to check how data is rebuilt on the other
 * side. Tests that change process-wide state, such as the current culture, restore it in finally.
 */
using System.Data;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using AlnenexAddOns;
using ixvaRo;
using QuadeTec.Model;
using QuadeTecCommon;
using TorteFen;

namespace QuadeTec.Tests
{
    /// <summary> The core: the server protocol (MLComm, the alnenex connection), the shared tools and the SQLite database </summary>
    public class CoreTests
    {
        [Fact]
        public async Task MLComm_StahneStajeAZvirataStaje()
        {
            using var oApp = new cAplikace();
            var oComm = new MLComm(oApp.Nastaveni);

            // The stable list and the cow list for stable 123456789 come from the server that
            // cAplikace hosts; the asserts below expect that stable and exactly four cows.
            var aStaje = await oComm.DownloadStajeAsync(MLTypZvirat.Kravy);
            var aKravy = await oComm.DownloadZvirataAsync("123456789", MLTypZvirat.Kravy);

            Assert.Contains(aStaje, x => x.cislo == 123456789);
            Assert.Equal(4, aKravy.Count);
            Assert.Contains(aKravy, x => x.cislo == "CZ000412345911" && x.obojek == 1);
        }

        [Fact]
        public async Task MLComm_OdeslanaKontrolaSeVratiSHlavickou()
        {
            using var oApp = new cAplikace();
            var oComm = new MLComm(oApp.Nastaveni);
            var dDatum = new DateTime(2026, 12, 1);
            // One collection record for a single cow with a yield of 12.5; only the yield is
            // checked after the round trip.
            var aData = new List<MLSberData> { new("CZ000412345911", 1234, 12.5, 0, 0, null, dDatum, null, null, 1, null, null) };

            // The header values (time of day 2, interval 6, boxes) are sent as numbers and a
            // string, but they come back as XML attribute strings, so the asserts compare "2" and
            // "6".
            await oComm.SendKUDataAsync("123456789", dDatum, 2, 6, "B1234;B5678", aData, MLTypZvirat.Kravy);
            // After one send, the list must hold exactly the sent date. Item1 of the check holds
            // the header attributes and Item2 holds the records.
            var aSeznam = await oComm.DownloadKUListAsync("123456789", MLTypZvirat.Kravy);
            var oKontrola = await oComm.DownloadKUAsync("123456789", dDatum, MLTypZvirat.Kravy);

            Assert.Equal([dDatum], aSeznam);
            Assert.Equal("2", oKontrola.Item1[MLComm.cNodeAttrDenniDoba]);
            Assert.Equal("6", oKontrola.Item1[MLComm.cNodeAttrInterval]);
            Assert.Equal("B1234;B5678", oKontrola.Item1[MLComm.cNodeAttrBedny]);
            Assert.Equal(12.5, Assert.Single(oKontrola.Item2).nadoj);
        }

        [Fact]
        public async Task MLComm_ChybyServeru()
        {
            using var oApp = new cAplikace();
            var oComm = new MLComm(oApp.Nastaveni);

            // A fresh application has no checks yet, so listing them fails with Result_NoData. The
            // stable number "x" is refused with Comm_StatusError instead.
            var oNoData = await Assert.ThrowsAsync<MLException>(() => oComm.DownloadKUListAsync("123456789", MLTypZvirat.Kravy));
            var oOdmitnuto = await Assert.ThrowsAsync<MLException>(() => oComm.DownloadZvirataAsync("x", MLTypZvirat.Kravy));

            Assert.Equal(MLExceptionType.Result_NoData, oNoData.ErrCode);
            Assert.Equal(MLExceptionType.Comm_StatusError, oOdmitnuto.ErrCode);
        }

        /// <summary> Sends ABytes in two parts cut at AStrih, as a slow network delivers them </summary>
        static void PoslatPoCastech(Socket ASocket, byte[] ABytes, int AStrih)
        {
            // NoDelay turns off Nagle batching, so the first fragment leaves at once. The 300 ms
            // pause lets the receiver read it on its own before the rest arrives.
            ASocket.NoDelay = true;
            ASocket.Send(ABytes, 0, AStrih, SocketFlags.None);
            Thread.Sleep(300);
            ASocket.Send(ABytes, AStrih, ABytes.Length - AStrih, SocketFlags.None);
        }

        [Fact]
        public void Protokol_ServerSlozZnakRozdelenyMeziPrijmy()
        {
            using var oApp = new cAplikace();
            byte[] aPozadavek = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><alnenexData VERSION=\"1.1\">"
                + "<REQUEST TASK=\"HELP\" TYPE=\"1\" FILE=\"Nápověda.txt\" LENGTH=\"8\">YWhvag==</REQUEST></alnenexData>");
            using var oSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            oSocket.Connect(IPAddress.Loopback, oApp.Port);

            // The cut falls just after the first 0xC3 byte. That is a UTF-8 lead byte from the
            // file name, so one character is split between two receives.
            PoslatPoCastech(oSocket, aPozadavek, Array.IndexOf(aPozadavek, (byte)0xC3) + 1);
            // Waiting for the reply ensures the server has handled the request before the help
            // folder is checked.
            oSocket.Receive(new byte[65536]);

            // The folder must hold exactly one file with the name unchanged. A decoder that turned
            // the split bytes into replacement characters would produce a different name.
            Assert.Equal(["Nápověda.txt"], Directory.GetFiles(Path.Combine(oApp.ServerDir, "help")).Select(Path.GetFileName));
        }

        [Fact]
        public async Task Protokol_KlientSlozZnakRozdelenyMeziPrijmy()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
            var oListener = new TcpListener(IPAddress.Loopback, 0);
            oListener.Start();
            byte[] aOdpoved = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><alnenexData VERSION=\"1.1\">"
                + "<RESPONSE STATE=\"ERROR\" ERROR_CODE=\"21\" NOTE=\"Žádná data\" /></alnenexData>");
            // The fake server reads the client request once, then sends the error response cut
            // just after the first 0xC5 lead byte of the note.
            var tServer = Task.Run(() =>
            {
                using Socket oSocket = oListener.AcceptSocket();
                oSocket.Receive(new byte[65536]);
                PoslatPoCastech(oSocket, aOdpoved, Array.IndexOf(aOdpoved, (byte)0xC5) + 1);
            });

            var oOdpoved = await alnenexSocketConnection.CreateClient("127.0.0.1", ((IPEndPoint)oListener.LocalEndpoint).Port, "1.1").GetResponseAsync("STAJE", ASettings: null);
            await tServer;
            oListener.Stop();

            // The note text must arrive whole in Messages, even though it was split across two
            // receives on the client.
            Assert.Contains("Žádná data", oOdpoved.Messages);
        }

        [Fact]
        public async Task Protokol_ChybnaHlavickaDostaneChybovouOdpoved()
        {
            using var oApp = new cAplikace();

            // HELP with an empty payload is answered with an error state and code -18, not with a
            // dropped connection.
            var oOdpoved = await alnenexSocketConnection.CreateClient("127.0.0.1", oApp.Port, "1.1").GetResponseAsync("HELP", Array.Empty<byte>());

            Assert.Equal((SocketDataState.Error, -18), (oOdpoved.DataState, oOdpoved.ErrorCode));
        }

        [Fact]
        public void Protokol_ObsazenyPortServerOhlasi()
        {
            // Another listener holds the port, so StartServer on the same port must throw.
            // ThrowsAny also accepts subclasses of SocketException.
            var oJinyProgram = new TcpListener(IPAddress.Loopback, 0);
            oJinyProgram.Start();
            try { Assert.ThrowsAny<SocketException>(() => alnenexSocketConnection.CreateServer("127.0.0.1", ((IPEndPoint)oJinyProgram.LocalEndpoint).Port, "1.1").StartServer()); }
            finally { oJinyProgram.Stop(); }
        }

        [Fact]
        public void Rozsireni_PrazdnaHodnotaVratiVychoziBool() => Assert.True("".ParseAsBool(true));

        [Fact]
        public void Rozsireni_DesetinnaTeckaVAnglickemProstredi()
        {
            var oKultura = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("en-US");
            // With en-US as the current culture, "12.5" must still parse as 12.5. The finally
            // block restores the culture so later tests are not affected.
            try { Assert.Equal(12.5, "12.5".ParseAsDouble()); }
            finally { CultureInfo.CurrentCulture = oKultura; }
        }

        /// <summary>
        /// The "." must be treated as a literal dot. If it were read as a pattern that matches any
        /// character, every character would be replaced, not only the one dot.
        /// </summary>
        [Fact]
        public void Rozsireni_NahradaBezVzoru() => Assert.Equal("1,5 (kg)", "1.5 (kg)".ReplaceCaseInsensitive(".", ","));

        [Fact]
        public void Rozsireni_CsvUvozovkaVHodnote()
        {
            var oTabulka = new DataTable();
            oTabulka.Columns.Add("Poznamka", typeof(string));
            oTabulka.Rows.Add("řekl \"ne\"");

            // IfRequired quoting is used and the header row is turned off, so the output is just
            // the single data row.
            string sCsv = oTabulka.ExportToCSV(new CSVExportSettings { QuottingBehavior = CSVExportValueQuotting.IfRequired, AddRowHeader = false });

            // The value contains quotes, so it is wrapped in quotes, each inner quote is doubled,
            // and the row ends with Environment.NewLine.
            Assert.Equal("\"řekl \"\"ne\"\"\"" + Environment.NewLine, sCsv);
        }

        [Fact]
        public void Tools_DecimalADatumSeObnovi()
        {
            var oPuvodni = new cHodnoty { Cena = 12.5m, Datum = new DateTime(2026, 12, 1, 6, 30, 0) };
            var oObnoveny = new cHodnoty();

            // A GetProperties then SetProperties round trip must keep a decimal and a nullable
            // DateTime, including its time of day.
            Tools.SetProperties(oObnoveny, Tools.GetProperties(oPuvodni));

            Assert.Equal((12.5m, oPuvodni.Datum), (oObnoveny.Cena, oObnoveny.Datum));
        }

        class cHodnoty { public decimal Cena { get; set; } public DateTime? Datum { get; set; } }

        [Fact]
        public void MyFuncs_XmlBezZnackyPoradiBajtu()
        {
            var oDoc = new XmlDocument();
            oDoc.LoadXml("<Nastaveni><_Heslo>x</_Heslo></Nastaveni>");

            // The ordinal check fails if anything, such as a UTF-8 byte order mark character,
            // comes before "<?xml".
            Assert.StartsWith("<?xml", MyFuncs.SerializeToXmlString(oDoc, Encoding.UTF8), StringComparison.Ordinal);
        }

        [Fact]
        public void Logger_ZapisZeViceVlaken()
        {
            string sZnacka = Guid.NewGuid().ToString();
            // Counts the lines in every .log file that end with this run's unique marker, so lines
            // from other runs are not counted.
            int Pocet() => Directory.GetFiles(Logger.logDir, "*.log").Sum(x => File.ReadLines(x).Count(l => l.EndsWith(sZnacka)));
            using var oLog = new Logger();

            // Four parallel workers each write 3000 entries, so 12000 lines are expected.
            Parallel.For(0, 4, i => { for (int j = 0; j < 3000; j++) oLog.logEvent(0, "INFO", "Test", sZnacka); });
            // Polls every 100 ms for up to about 60 seconds, so entries that reach the file later
            // are still counted.
            for (int i = 0; i < 600 && Pocet() < 12000; i++) Thread.Sleep(100);

            Assert.Equal(12000, Pocet());
        }
    }
}
