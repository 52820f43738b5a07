// Stand-in for the QuadeTec server: the log-backup web endpoint that TorteFen.cBackup posts to
// (http://backup.example/backup.php). The app is run with http_proxy=http://127.0.0.1:PORT, so its
// HttpWebRequest sends "POST http://backup.example/backup.php HTTP/1.1" here as a proxy request.
// A plain HTTP/1.1 listener on its own port: one request per connection, answered and closed.
// cBackupData (JSON): Check=true asks which Files to Resend (those not kept yet or changed since);
// Check=false brings the files with FileContent, kept as DATA_DIR/backups/ICO/FileName.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuadeTec.Server
{
    public class cBackupServer
    {
        public const string cPath = "/backup.php";

        readonly TcpListener FListener;
        readonly string FDataDir;
        readonly object FZamek = new object();

        /// <summary>The port it listens on (the one to give as http_proxy).</summary>
        public int Port => ((IPEndPoint)FListener.LocalEndpoint).Port;

        /// <summary>Where the files it is sent are kept.</summary>
        public string BackupDir => Path.Combine(FDataDir, "backups");

        cBackupServer(TcpListener AListener, string ADataDir)
        {
            FListener = AListener;
            FDataDir = ADataDir;
        }

        public static cBackupServer Start(int APort, string ADataDir)
        {
            var oListener = new TcpListener(IPAddress.Loopback, APort);
            oListener.Start();
            var oServer = new cBackupServer(oListener, ADataDir);
            _ = oServer.Prijimat();
            return oServer;
        }

        public void Stop() => FListener.Stop();

        async Task Prijimat()
        {
            while (true)
            {
                TcpClient oKlient;
                try { oKlient = await FListener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }   // zastaveno
                _ = Task.Run(() => Obslouzit(oKlient));
            }
        }

        void Obslouzit(TcpClient AKlient)
        {
            using (AKlient)
            using (NetworkStream oStream = AKlient.GetStream())
            {
                try
                {
                    oStream.ReadTimeout = 30000;
                    // hlavička
                    var oHlavicka = new StringBuilder();
                    while (!oHlavicka.ToString().EndsWith("\r\n\r\n"))
                    {
                        int iByte = oStream.ReadByte();
                        if (iByte < 0) return;
                        oHlavicka.Append((char)iByte);
                    }
                    string[] aRadky = oHlavicka.ToString().Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
                    string[] aPozadavek = aRadky[0].Split(' ');
                    var oHeaders = aRadky.Skip(1).Where(x => x.Contains(':'))
                        .GroupBy(x => x.Substring(0, x.IndexOf(':')).Trim(), StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(x => x.Key, x => x.Last().Substring(x.Last().IndexOf(':') + 1).Trim(), StringComparer.OrdinalIgnoreCase);

                    if (oHeaders.TryGetValue("Expect", out string sExpect) && sExpect.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
                        Poslat(oStream, "HTTP/1.1 100 Continue\r\n\r\n");

                    // tělo
                    byte[] aTelo;
                    if (oHeaders.TryGetValue("Transfer-Encoding", out string sTe) && sTe.Contains("chunked", StringComparison.OrdinalIgnoreCase))
                    {
                        var oTelo = new MemoryStream();
                        while (true)
                        {
                            int iDelka = int.Parse(CistRadek(oStream).Split(';')[0].Trim(), NumberStyles.HexNumber);
                            if (iDelka == 0) { CistRadek(oStream); break; }
                            byte[] aCast = new byte[iDelka];
                            oStream.ReadExactly(aCast);
                            oTelo.Write(aCast);
                            CistRadek(oStream);
                        }
                        aTelo = oTelo.ToArray();
                    }
                    else
                    {
                        aTelo = new byte[oHeaders.TryGetValue("Content-Length", out string sDelka) ? int.Parse(sDelka) : 0];
                        oStream.ReadExactly(aTelo);
                    }

                    string sMetoda = aPozadavek[0], sCil = aPozadavek.Length > 1 ? aPozadavek[1] : "";
                    string sCesta = Uri.TryCreate(sCil, UriKind.Absolute, out Uri oUri) ? oUri.AbsolutePath : sCil.Split('?')[0];
                    Console.WriteLine($"backup: {sMetoda} {sCil} ({aTelo.Length} B)");

                    if (sMetoda != "POST" || sCesta != cPath)
                    {
                        Odpovedet(oStream, "404 Not Found", "{\"Error\":\"Neznámá adresa " + sCil.Replace("\"", "") + "\"}");
                        return;
                    }

                    string sOdpoved;
                    try
                    {
                        lock (FZamek)
                            sOdpoved = Zpracovat(Encoding.UTF8.GetString(aTelo));
                    }
                    catch (Exception ex)
                    {
                        Odpovedet(oStream, "400 Bad Request", new JObject { ["Error"] = ex.Message }.ToString(Formatting.None));
                        return;
                    }
                    Odpovedet(oStream, "200 OK", sOdpoved);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("backup: " + ex.Message);
                }
            }
        }

        // cBackupData: kontrola (Check) nebo soubory s obsahem
        string Zpracovat(string AJson)
        {
            JObject oData = JObject.Parse(AJson);
            string sDir = Path.Combine(BackupDir, Nazev((string)oData["ICO"], "_nezname"));
            JArray aFiles = oData["Files"] as JArray ?? new JArray();

            if ((bool?)oData["Check"] ?? true)
            {
                foreach (JToken oFile in aFiles)
                {
                    string sSoubor = Path.Combine(sDir, Nazev((string)oFile["FileName"], "_soubor"));
                    DateTime? dZmena = (DateTime?)oFile["DateChange"];
                    oFile["Resend"] = !File.Exists(sSoubor) || dZmena == null
                        || Math.Abs((File.GetLastWriteTimeUtc(sSoubor) - dZmena.Value.ToUniversalTime()).TotalSeconds) >= 1;
                    oFile["FileContent"] = null;
                }
                oData["Error"] = null;
                return oData.ToString(Formatting.None);
            }

            int iPocet = 0;
            foreach (JToken oFile in aFiles.Where(x => x["FileContent"]?.Type == JTokenType.String))
            {
                string sSoubor = Path.Combine(sDir, Nazev((string)oFile["FileName"], "_soubor"));
                Directory.CreateDirectory(sDir);
                File.WriteAllBytes(sSoubor, Convert.FromBase64String((string)oFile["FileContent"]));
                if ((DateTime?)oFile["DateChange"] is DateTime dZmena && dZmena > DateTime.MinValue)
                    File.SetLastWriteTimeUtc(sSoubor, dZmena.ToUniversalTime());
                iPocet++;
                Console.WriteLine($"backup: uloženo {sSoubor}");
            }
            return new JObject { ["ICO"] = oData["ICO"], ["Program"] = oData["Program"], ["Files"] = new JArray(), ["Check"] = false, ["Error"] = iPocet > 0 ? null : "Nebyly přijaty žádné soubory!" }.ToString(Formatting.None);
        }

        // jméno souboru nebo složky bez cesty
        static string Nazev(string AText, string ADefault)
        {
            string sNazev = Path.GetFileName((AText ?? "").Replace('\\', '/')).Trim();
            foreach (char c in Path.GetInvalidFileNameChars())
                sNazev = sNazev.Replace(c, '_');
            return sNazev == "" || sNazev.StartsWith(".") ? ADefault : sNazev;
        }

        static string CistRadek(Stream AStream)
        {
            var oRadek = new StringBuilder();
            int iByte;
            while ((iByte = AStream.ReadByte()) >= 0 && iByte != '\n')
                if (iByte != '\r') oRadek.Append((char)iByte);
            return oRadek.ToString();
        }

        static void Poslat(Stream AStream, string AText)
        {
            byte[] aData = Encoding.ASCII.GetBytes(AText);
            AStream.Write(aData);
            AStream.Flush();
        }

        static void Odpovedet(Stream AStream, string AStav, string AJson)
        {
            byte[] aTelo = Encoding.UTF8.GetBytes(AJson);
            Poslat(AStream, $"HTTP/1.1 {AStav}\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: {aTelo.Length}\r\nConnection: close\r\n\r\n");
            AStream.Write(aTelo);
            AStream.Flush();
        }
    }
}
