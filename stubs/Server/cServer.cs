// Stand-in for the QuadeTec server: answers the app's requests (the TASKs MLComm sends) on the project's own
// alnenex protocol, serving what the data folder holds and storing what is uploaded.
//
// Data folder (JSON as the app's ML* classes serialize it; "skot" = cows, "kozy" = goats/sheep, chosen by KOZY=1):
//   skot|kozy/staje.json               List<MLStaj>                  STAJE
//   skot|kozy/zvirata/STAJ.json        List<MLKrava>                 ZVIRATA, UPLOAD_OBO (collars)
//   skot|kozy/hzop/STAJ.json           List<MLHzop>                  HZOP, UPLOAD_HZOP
//   skot|kozy/ku/STAJ/yyyy-MM-dd.json  {Hlavicka, Data}              UPLOAD_KU, DOWNLOAD_KU_LIST, DOWNLOAD_KU
//   skot|kozy/koop/STAJ/*.json         one file per cooperation upload: KOOP (list, upload, download of all)
//   svozova_mista.json                 List<MLSvozoveMisto>          SVOZOVA_MISTA
//   pozadavky.json                     List<MLSvozData>              DOWNLOAD_POZADAVKY, DELETE_SVOZ, UPLOAD_BOX (orders)
//   bedny.json                         the box rows of UPLOAD_BOX, as sent
//   help/FILE                          remote-help files             HELP
//   apk/version.txt, apk/*.apk         the package and its version   SKOTAPK_DATA, MLSKOT_VER on every reply
//   backups/ICO/FILE                   files sent to the log-backup endpoint (cBackupServer)
// JSON files may start with // comments. A joined stable (MLStaj.podstaje) without files of its own serves its
// stables' cows and HZOP together.
// Answers: lists carry POCET; "no data" is error 21 (MLException Result_NoData in the app): a stable's data that is
// not there (ZVIRATA, HZOP, DOWNLOAD_KU_LIST, DOWNLOAD_KU, KOOP download), a missing file (HELP download/delete,
// SKOTAPK_DATA), an order that is not there (DELETE_SVOZ); the server's own lists (STAJE, SVOZOVA_MISTA,
// DOWNLOAD_POZADAVKY, KOOP list, HELP list) may come empty. A refused request (no OPRAVNENKA/CISLO where MLComm
// sends them, a missing or bad attribute, bad JSON, an unknown TASK or TYPE) is error 1 with a message.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using ixvaRo;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuadeTec.Server
{
    public static class cServer
    {
        public const int cDefaultPort = QuadeTecCommon.MLConstants.AndroidServerPort;
        public const string cVerze = "1.1";

        /// <summary>The seed data that the build puts beside this assembly.</summary>
        public static string SeedDataDir => Path.Combine(AppContext.BaseDirectory, "data");

        /// <summary>
        /// Starts the server on 127.0.0.1:APort serving ADataDir. A folder that does not exist yet is created as a copy of the seed data.
        /// </summary>
        public static alnenexSocketConnection Start(int APort, string ADataDir)
        {
            PripravitData(ADataDir);
            OveritVolnyPort(APort);
            var oUlohy = new cUlohy(ADataDir);
            alnenexSocketConnection oServer = alnenexSocketConnection.CreateServer("127.0.0.1", APort, cVerze);
            oServer.DataReceivedAsync += oUlohy.Zpracovat;
            oServer.StartServer();
            return oServer;
        }

        /// <summary>Starts the log-backup endpoint on 127.0.0.1:APort (0 = any free port, see cBackupServer.Port).</summary>
        public static cBackupServer StartBackup(int APort, string ADataDir)
        {
            PripravitData(ADataDir);
            return cBackupServer.Start(APort, ADataDir);
        }

        /// <summary>A free loopback port.</summary>
        public static int FreePort()
        {
            var oListener = new TcpListener(IPAddress.Loopback, 0);
            oListener.Start();
            int iPort = ((IPEndPoint)oListener.LocalEndpoint).Port;
            oListener.Stop();
            return iPort;
        }

        /// <summary>Copies the seed data into ATargetDir (existing files are overwritten).</summary>
        public static void CopySeedData(string ATargetDir)
        {
            foreach (string sFile in Directory.GetFiles(SeedDataDir, "*", SearchOption.AllDirectories))
            {
                string sTarget = Path.Combine(ATargetDir, Path.GetRelativePath(SeedDataDir, sFile));
                Directory.CreateDirectory(Path.GetDirectoryName(sTarget));
                File.Copy(sFile, sTarget, true);
            }
        }

        static void PripravitData(string ADataDir)
        {
            if (!Directory.Exists(ADataDir))
                CopySeedData(ADataDir);
        }

        // find out first whether the port is free, to say so in plain words
        static void OveritVolnyPort(int APort)
        {
            var oListener = new TcpListener(IPAddress.Loopback, APort);
            try { oListener.Start(); }
            catch (SocketException ex) { throw new InvalidOperationException($"Port {APort} je obsazen: {ex.Message}", ex); }
            finally { oListener.Stop(); }
        }
    }

    /// <summary>An error answer: 21 = no data, 1 = refused.</summary>
    class cChyba : Exception
    {
        public const int cNoData = 21;
        public const int cOdmitnuto = 1;
        public int Kod { get; }
        public cChyba(int AKod, string AText) : base(AText) { Kod = AKod; }
        public static cChyba NoData(string AText) => new cChyba(cNoData, AText);
        public static cChyba Odmitnuto(string AText) => new cChyba(cOdmitnuto, AText);
    }

    class cUlohy
    {
        // tasks answered without OPRAVNENKA/CISLO (MLComm.RequireLogin)
        static readonly string[] cBezPrihlaseni = { "SVOZOVE_LINKY", "SVOZOVA_MISTA", "SVOZOVE_BOXY", "PARAMETRY", "DOWNLOAD_KU_RESULTS", "HELP" };
        // protocol attributes that are not part of a stored header
        static readonly string[] cProtokol = { "TASK", "COMPRESSED", "LENGTH", "STATE", "ERROR_CODE", "NOTE", "VERSION" };

        readonly string FDataDir;
        readonly object FZamek = new object();

        public cUlohy(string ADataDir) { FDataDir = ADataDir; }

        public Task<alnenexSocketData> Zpracovat(alnenexSocketConnection ASender, alnenexSocketData ARequest, alnenexSocketData AResponse)
        {
            alnenexSocketData oResp = AResponse;
            string sTask = ARequest.Task ?? "";
            lock (FZamek)
            {
                try
                {
                    if (!cBezPrihlaseni.Contains(sTask) && (!int.TryParse(Atribut(ARequest, "OPRAVNENKA"), out _) || !int.TryParse(Atribut(ARequest, "CISLO"), out _)))
                        throw cChyba.Odmitnuto("Požadavek neobsahuje přihlášení (OPRAVNENKA, CISLO)!");
                    Uloha(sTask, ARequest, ref oResp);
                    oResp.DataState = SocketDataState.Ok;
                    oResp.ErrorCode = 0;
                }
                catch (Exception ex)
                {
                    oResp.Payload = "";
                    oResp.RawData = null;
                    oResp.DataState = SocketDataState.Error;
                    oResp.ErrorCode = (ex as cChyba)?.Kod ?? cChyba.cOdmitnuto;
                    oResp.Messages.Add(ex.Message);
                }

                string sVerze = VerzeApk();
                if (sVerze != null && !oResp.IsRawData)
                    oResp.AddAttribute("MLSKOT_VER", sVerze);
            }
            Console.WriteLine($"server: {sTask}{(ARequest.GetKnownAttribute("STAJ") is string s ? " STAJ=" + s : "")}{(ARequest.GetKnownAttribute("TYPE") is string t ? " TYPE=" + t : "")}"
                + $" -> {(oResp.DataState == SocketDataState.Ok ? "OK" : "CHYBA " + oResp.ErrorCode + " " + string.Join("; ", oResp.Messages))}");
            return Task.FromResult(oResp);
        }

        void Uloha(string ATask, alnenexSocketData AReq, ref alnenexSocketData AResp)
        {
            string sSada = Atribut(AReq, "KOZY") == "1" ? "kozy" : "skot";
            switch (ATask)
            {
                case "PING":
                    AResp.Payload = "1";
                    break;

                case "STAJE":
                    Seznam(ref AResp, Cist(Cesta(sSada, "staje.json")));
                    break;

                case "ZVIRATA":
                case "HZOP":
                    {
                        string sStaj = Staj(AReq);
                        string sDruh = ATask == "ZVIRATA" ? "zvirata" : "hzop";
                        JArray aData = DataStaje(sSada, sDruh, sStaj);
                        // a stable's own file, even an empty one, is its list; nothing at all is "no data"
                        if (aData.Count == 0 && !File.Exists(Cesta(sSada, sDruh, sStaj + ".json")))
                            throw cChyba.NoData($"Pro stáj {sStaj} nejsou žádná data ({sDruh})!");
                        Seznam(ref AResp, aData);
                        break;
                    }

                case "SVOZOVA_MISTA":
                    Seznam(ref AResp, Cist(Cesta("svozova_mista.json")));
                    break;

                case "DOWNLOAD_POZADAVKY":
                    {
                        IEnumerable<JToken> aPoz = Cist(Cesta("pozadavky.json"));
                        string sLinka = Atribut(AReq, "LINKA");
                        if (!string.IsNullOrEmpty(sLinka))
                        {
                            var aMista = Cist(Cesta("svozova_mista.json")).Where(x => (string)x["KodSvozoveLinky"] == sLinka).Select(x => (string)x["Cislo"]).ToList();
                            aPoz = aPoz.Where(x => aMista.Contains((string)x["CisloMista"]));
                        }
                        if (!string.IsNullOrEmpty(Atribut(AReq, "DATE")))
                        {
                            DateTime dDatum = Datum(Atribut(AReq, "DATE"), "DATE");
                            aPoz = aPoz.Where(x => DatumJson(x["PozadovaneDatum"])?.Date == dDatum.Date);
                        }
                        Seznam(ref AResp, new JArray(aPoz.ToList()));
                        break;
                    }

                case "DELETE_SVOZ":
                    {
                        string sMisto = Povinny(AReq, "MISTO");
                        DateTime dDatum = Datum(Povinny(AReq, "DATE"), "DATE");
                        JArray aPoz = Cist(Cesta("pozadavky.json"));
                        var aSmazat = aPoz.Where(x => (string)x["CisloMista"] == sMisto && DatumJson(x["PozadovaneDatum"])?.Date == dDatum.Date).ToList();
                        if (aSmazat.Count == 0)
                            throw cChyba.NoData($"Svoz z místa {sMisto} na {dDatum:dd.MM.yyyy} není objednán!");
                        foreach (var oPoz in aSmazat)
                            oPoz.Remove();
                        Zapsat(Cesta("pozadavky.json"), aPoz);
                        break;
                    }

                case "UPLOAD_BOX":
                    {
                        JArray aData = PayloadPole(AReq);
                        JArray aBedny = Cist(Cesta("bedny.json"));
                        JArray aPoz = Cist(Cesta("pozadavky.json"));
                        string sTechnik = Technik(AReq);
                        foreach (JToken oRadek in aData)
                        {
                            if (DatumJson(oRadek["PozadovaneDatum"]) is DateTime dDatum && !string.IsNullOrEmpty((string)oRadek["CisloMista"]))
                            {
                                // objednávka svozu: místo + datum
                                string sMisto = (string)oRadek["CisloMista"];
                                foreach (var oStary in aPoz.Where(x => (string)x["CisloMista"] == sMisto && DatumJson(x["PozadovaneDatum"])?.Date == dDatum.Date).ToList())
                                    oStary.Remove();
                                aPoz.Add(new JObject { ["CisloMista"] = sMisto, ["PozadovaneDatum"] = dDatum.Date.ToString("yyyy-MM-dd'T'HH:mm:ss"), ["Technik"] = sTechnik, ["Telefon"] = null, ["Email"] = null });
                            }
                            else
                            {
                                JObject oBedna = (JObject)oRadek.DeepClone();
                                oBedna["Technik"] = sTechnik;
                                aBedny.Add(oBedna);
                            }
                        }
                        Zapsat(Cesta("bedny.json"), aBedny);
                        Zapsat(Cesta("pozadavky.json"), aPoz);
                        break;
                    }

                case "UPLOAD_OBO":
                    {
                        // obojky: cislo + obojek do seznamu zvířat stáje
                        string sStaj = Staj(AReq);
                        JArray aData = PayloadPole(AReq);
                        string sSoubor = Cesta(sSada, "zvirata", sStaj + ".json");
                        JArray aZvirata = Cist(sSoubor);
                        foreach (JToken oRadek in aData)
                        {
                            JToken oZvire = aZvirata.FirstOrDefault(x => (string)x["cislo"] == (string)oRadek["cislo"]);
                            if (oZvire != null)
                                oZvire["obojek"] = oRadek["obojek"];
                            else
                                aZvirata.Add(new JObject { ["cislo"] = oRadek["cislo"], ["zmena"] = null, ["obojek"] = oRadek["obojek"], ["nadoj"] = null, ["laktacniDny"] = null });
                        }
                        Zapsat(sSoubor, aZvirata);
                        break;
                    }

                case "UPLOAD_HZOP":
                    {
                        // změny HZOP: řádek se stejným zvířetem a změnou nahradí starý
                        string sStaj = Staj(AReq);
                        JArray aData = PayloadPole(AReq);
                        string sSoubor = Cesta(sSada, "hzop", sStaj + ".json");
                        JArray aHzop = Cist(sSoubor);
                        foreach (JToken oRadek in aData)
                        {
                            foreach (var oStary in aHzop.Where(x => (string)x["ZvireCislo"] == (string)oRadek["ZvireCislo"] && (int?)x["Zmena"] == (int?)oRadek["Zmena"]).ToList())
                                oStary.Remove();
                            aHzop.Add(oRadek.DeepClone());
                        }
                        Zapsat(sSoubor, aHzop);
                        break;
                    }

                case "UPLOAD_KU":
                    {
                        string sStaj = Staj(AReq);
                        DateTime dDatum = Datum(Povinny(AReq, "DATUMKONTROLY"), "DATUMKONTROLY");
                        JArray aData = PayloadPole(AReq);
                        var oHlavicka = new JObject();
                        foreach (var oAtr in AReq.Attributes.Where(x => !cProtokol.Contains(x.Key)))
                            oHlavicka[oAtr.Key] = oAtr.Value;
                        Zapsat(Cesta(sSada, "ku", sStaj, dDatum.ToString("yyyy-MM-dd") + ".json"), new JObject { ["Hlavicka"] = oHlavicka, ["Data"] = aData });
                        break;
                    }

                case "DOWNLOAD_KU_LIST":
                    {
                        string sStaj = Staj(AReq);
                        string sDir = Cesta(sSada, "ku", sStaj);
                        var aDatumy = Directory.Exists(sDir)
                            ? Directory.GetFiles(sDir, "*.json").Select(x => Path.GetFileNameWithoutExtension(x)).OrderByDescending(x => x).Select(x => x + "T00:00:00").ToList()
                            : new List<string>();
                        if (aDatumy.Count == 0)
                            throw cChyba.NoData($"Pro stáj {sStaj} nejsou uloženy žádné kontroly!");
                        Seznam(ref AResp, new JArray(aDatumy));
                        break;
                    }

                case "DOWNLOAD_KU":
                    {
                        string sStaj = Staj(AReq);
                        DateTime dDatum = Datum(Povinny(AReq, "DATUMKONTROLY"), "DATUMKONTROLY");
                        string sSoubor = Cesta(sSada, "ku", sStaj, dDatum.ToString("yyyy-MM-dd") + ".json");
                        if (!File.Exists(sSoubor))
                            throw cChyba.NoData($"Kontrola stáje {sStaj} z {dDatum:dd.MM.yyyy} není uložena!");
                        JObject oKontrola = (JObject)Nacist(File.ReadAllText(sSoubor));
                        foreach (var oAtr in ((JObject)oKontrola["Hlavicka"]).Properties())
                            AResp.AddAttribute(oAtr.Name, (string)oAtr.Value);
                        Seznam(ref AResp, (JArray)oKontrola["Data"]);
                        break;
                    }

                case "KOOP":
                    Koop(sSada, AReq, ref AResp);
                    break;

                case "HELP":
                    Help(AReq, ref AResp);
                    break;

                case "SKOTAPK_DATA":
                    {
                        string sApk = Directory.Exists(Cesta("apk")) ? Directory.GetFiles(Cesta("apk"), "*.apk").OrderBy(x => x).FirstOrDefault() : null;
                        byte[] aData = sApk != null ? File.ReadAllBytes(sApk) : null;
                        if ((aData?.Length ?? 0) == 0)
                            throw cChyba.NoData("Instalační balíček aplikace není k dispozici!");
                        AResp.RawData = aData;
                        break;
                    }

                default:
                    throw cChyba.Odmitnuto($"Neznámá úloha '{ATask}'!");
            }
        }

        // KOOP: TYPE 0 = seznam (List<MLKoop>), 1 = odeslání (3 JSON texty), 2 = stažení (3 JSON texty + BEDNY)
        void Koop(string ASada, alnenexSocketData AReq, ref alnenexSocketData AResp)
        {
            string sStaj = Staj(AReq);
            string sDir = Cesta(ASada, "koop", sStaj);
            var aUlozene = Directory.Exists(sDir)
                ? Directory.GetFiles(sDir, "*.json").OrderBy(x => x).Select(x => (JObject)Nacist(File.ReadAllText(x))).ToList()
                : new List<JObject>();
            int PocetPolozek(JObject AKoop) => AKoop["Data"][0].Type == JTokenType.String ? ((JArray)Nacist((string)AKoop["Data"][0])).Count : 0;

            switch (Atribut(AReq, "TYPE"))
            {
                case "0":
                    {
                        var aSeznam = new JArray();
                        foreach (JObject oKoop in aUlozene)
                            aSeznam.Add(new JObject { ["Opravnenka"] = oKoop["Opravnenka"], ["Technik"] = oKoop["Technik"], ["Datum"] = oKoop["Datum"], ["PocetPolozek"] = PocetPolozek(oKoop), ["JeSumarizace"] = false });
                        if (aUlozene.Count > 0)
                            aSeznam.Add(new JObject
                            {
                                ["Opravnenka"] = int.Parse(Atribut(AReq, "OPRAVNENKA")), ["Technik"] = int.Parse(Atribut(AReq, "CISLO")),
                                ["Datum"] = aUlozene.Max(x => (string)x["Datum"]), ["PocetPolozek"] = aUlozene.Sum(PocetPolozek), ["JeSumarizace"] = true
                            });
                        Seznam(ref AResp, aSeznam);
                        break;
                    }
                case "1":
                    {
                        JArray aData = PayloadPole(AReq);
                        if (aData.Count != 3 || aData.Any(x => x.Type != JTokenType.String && x.Type != JTokenType.Null))
                            throw cChyba.Odmitnuto("Data kooperace musí být pole tří JSON textů!");
                        foreach (JToken oCast in aData.Where(x => x.Type == JTokenType.String))
                            if (!(Nacist((string)oCast) is JArray))
                                throw cChyba.Odmitnuto("Data kooperace musí být pole tří JSON textů!");
                        DateTime dDatum = string.IsNullOrEmpty(Atribut(AReq, "DATUMKONTROLY")) ? DateTime.Now : Datum(Atribut(AReq, "DATUMKONTROLY"), "DATUMKONTROLY");
                        int iOpr = int.Parse(Atribut(AReq, "OPRAVNENKA")), iTech = int.Parse(Atribut(AReq, "CISLO"));
                        Zapsat(Path.Combine(sDir, $"{DateTime.Now:yyyyMMddHHmmssfff}_{iOpr}_{iTech}.json"), new JObject
                        {
                            ["Opravnenka"] = iOpr, ["Technik"] = iTech, ["Datum"] = dDatum.ToString("yyyy-MM-dd'T'HH:mm:ss"),
                            ["Bedny"] = Atribut(AReq, "BEDNY") ?? "", ["Data"] = aData
                        });
                        break;
                    }
                case "2":
                    {
                        if (aUlozene.Count == 0)
                            throw cChyba.NoData($"Pro stáj {sStaj} nejsou žádná data kooperací!");
                        // všechna odeslání stáje dohromady
                        var aCasti = new JArray();
                        for (int i = 0; i < 3; i++)
                        {
                            var aCast = new JArray(aUlozene.Where(x => x["Data"][i].Type == JTokenType.String).SelectMany(x => (JArray)Nacist((string)x["Data"][i])));
                            aCasti.Add(aCast.Count > 0 ? aCast.ToString(Formatting.None) : null);
                        }
                        var aBedny = aUlozene.SelectMany(x => ((string)x["Bedny"] ?? "").Split(';')).Where(x => x != "").Distinct();
                        AResp.AddAttribute("BEDNY", string.Join(";", aBedny));
                        Seznam(ref AResp, aCasti);
                        break;
                    }
                default:
                    throw cChyba.Odmitnuto($"Neznámý typ požadavku kooperace '{Atribut(AReq, "TYPE")}'!");
            }
        }

        // HELP: TYPE 0 = seznam souborů, 1 = odeslání FILE, 2 = stažení FILE, 3 = smazání FILE
        void Help(alnenexSocketData AReq, ref alnenexSocketData AResp)
        {
            string sDir = Cesta("help");
            string sTyp = Atribut(AReq, "TYPE");
            if (sTyp == "0")
            {
                Seznam(ref AResp, new JArray(Directory.Exists(sDir) ? Directory.GetFiles(sDir).Select(x => Path.GetFileName(x)).OrderBy(x => x).ToArray() : new string[0]));
                return;
            }

            string sNazev = Povinny(AReq, "FILE");
            if (sNazev != Path.GetFileName(sNazev) || sNazev.StartsWith("."))
                throw cChyba.Odmitnuto($"Chybný název souboru '{sNazev}'!");
            string sSoubor = Path.Combine(sDir, sNazev);
            switch (sTyp)
            {
                case "1":
                    if (string.IsNullOrEmpty(AReq.Payload))
                        throw cChyba.Odmitnuto("Soubor vzdálené pomoci je prázdný!");
                    Directory.CreateDirectory(sDir);
                    File.WriteAllText(sSoubor, AReq.Payload);
                    break;
                case "2":
                    if (!File.Exists(sSoubor))
                        throw cChyba.NoData($"Soubor '{sNazev}' neexistuje!");
                    AResp.Payload = File.ReadAllText(sSoubor);
                    break;
                case "3":
                    if (!File.Exists(sSoubor))
                        throw cChyba.NoData($"Soubor '{sNazev}' neexistuje!");
                    File.Delete(sSoubor);
                    break;
                default:
                    throw cChyba.Odmitnuto($"Neznámý typ požadavku nápovědy '{sTyp}'!");
            }
        }

        // data stáje; spojená stáj bez vlastního souboru vrací data svých stájí
        JArray DataStaje(string ASada, string ADruh, string AStaj)
        {
            string sSoubor = Cesta(ASada, ADruh, AStaj + ".json");
            if (File.Exists(sSoubor))
                return Cist(sSoubor);
            JToken oStaj = Cist(Cesta(ASada, "staje.json")).FirstOrDefault(x => (string)x["cislo"] == AStaj);
            string sPodstaje = (string)oStaj?["podstaje"];
            var aData = new JArray();
            if (!string.IsNullOrEmpty(sPodstaje))
                foreach (string sPodstaj in sPodstaje.Split(',').Select(x => x.Trim()).Where(x => x != "" && x != AStaj))
                    foreach (JToken oRadek in Cist(Cesta(ASada, ADruh, sPodstaj + ".json")))
                        aData.Add(oRadek);
            return aData;
        }

        string VerzeApk()
        {
            string sSoubor = Cesta("apk", "version.txt");
            // první řádek, který není komentář (#)
            return File.Exists(sSoubor) ? File.ReadAllLines(sSoubor).Select(x => x.Trim()).FirstOrDefault(x => x != "" && !x.StartsWith("#")) : null;
        }

        static void Seznam(ref alnenexSocketData AResp, JArray AData)
        {
            AResp.Payload = AData.ToString(Formatting.None);
            AResp.AddAttribute("POCET", AData.Count.ToString());
        }

        static string Atribut(alnenexSocketData AReq, string AName) => AReq.GetKnownAttribute(AName);

        static string Povinny(alnenexSocketData AReq, string AName)
        {
            string sHodnota = Atribut(AReq, AName);
            if (string.IsNullOrWhiteSpace(sHodnota))
                throw cChyba.Odmitnuto($"Požadavek neobsahuje atribut {AName}!");
            return sHodnota.Trim();
        }

        // číslo stáje (je i názvem souboru)
        static string Staj(alnenexSocketData AReq)
        {
            string sStaj = Povinny(AReq, "STAJ");
            if (!long.TryParse(sStaj, NumberStyles.None, CultureInfo.InvariantCulture, out long iStaj))
                throw cChyba.Odmitnuto($"Chybné číslo stáje '{sStaj}'!");
            return iStaj.ToString(CultureInfo.InvariantCulture);
        }

        static string Technik(alnenexSocketData AReq)
            => int.TryParse(Atribut(AReq, "OPRAVNENKA"), out int iOpr) && int.TryParse(Atribut(AReq, "CISLO"), out int iTech) ? $"{iOpr:D3}/{iTech:D3}" : null;

        // datum ve tvaru ToDateMSSQL / ToDateTimeMSSQL: '2024-05-01' nebo '2024-05-01 10:20:30'
        static DateTime Datum(string AText, string AName)
        {
            if (DateTime.TryParseExact(AText.Trim().Trim('\'', '#'), new[] { "yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dDatum))
                return dDatum;
            throw cChyba.Odmitnuto($"Chybné datum {AName} '{AText}'!");
        }

        static DateTime? DatumJson(JToken AValue)
            => AValue?.Type == JTokenType.String && DateTime.TryParse((string)AValue, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime dDatum) ? dDatum : null;

        static JArray PayloadPole(alnenexSocketData AReq)
        {
            try
            {
                if (Nacist(AReq.Payload) is JArray aData)
                    return aData;
            }
            catch (JsonException) { }
            throw cChyba.Odmitnuto("Data požadavku nejsou seznam JSON!");
        }

        const string cHlavickaSouboru = "// Stand-in for the QuadeTec server: data file (JSON as the app's ML* classes serialize it).\n";

        // JSON beze změny textu dat (datumy zůstávají texty)
        static JToken Nacist(string AText)
        {
            using var oReader = new JsonTextReader(new StringReader(AText ?? "")) { DateParseHandling = DateParseHandling.None };
            return JToken.ReadFrom(oReader, new JsonLoadSettings { CommentHandling = CommentHandling.Ignore });
        }

        static JArray Cist(string ASoubor) => File.Exists(ASoubor) ? (JArray)Nacist(File.ReadAllText(ASoubor)) : new JArray();

        static void Zapsat(string ASoubor, JToken AData)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ASoubor));
            File.WriteAllText(ASoubor, cHlavickaSouboru + AData.ToString(Formatting.Indented) + "\n");
        }

        string Cesta(params string[] AParts) => Path.Combine(new[] { FDataDir }.Concat(AParts).ToArray());
    }
}
