/*
 * Tests data exchange around a stable's checks: kooperace between two devices over the server,
 * importing milk yields from CSV files in several layouts, loading an older check stored on the
 * server, and the self-update that downloads and installs a new package. Staj() downloads code
 * lists, opens stable "lhota" and downloads its animals, so records can point at known cows.
 * Results are read back through SQLdatabase.Current, the dialog text and toasts.
 */
using QuadeTec.Model;
using QuadeTec.Pages;
using QuadeTecCommon;

namespace QuadeTec.Tests
{
    /// <summary> Kooperace between two handhelds, the import of milk yields, older checks from the server, the self-update </summary>
    public class KooperaceImportTests
    {
        /// <summary>
        /// Shared setup that opens stable 123456789's cows, which the imports and the kooperace
        /// merge match against.
        /// </summary>
        static cAplikace Staj(cAplikace AApp) => AApp.StahnoutCiselniky().OtevritStaj("lhota").Run("do StahnoutZvirata");

        static Task<List<dbKontrolaPol>> Zaznamy() => SQLdatabase.Current.GetTableAsync<dbKontrolaPol>();

        [Fact]
        public async Task Kooperace_OdeslatAStahnoutNaDruhemZarizeni()
        {
            // On the first device a processed record and crate B1234 are saved, then sent as
            // kooperace data.
            using var oApp = Staj(new cAplikace().Spustit());
            var oZaznam = new dbKontrolaPol { RefStaj = 123456789, ZvireCislo = "CZ000412345911", Nadoj1 = 21.5, Vzorkovnice = "123456", Pozice = 1 };
            oZaznam.SetZpracovani(1);
            await oZaznam.SaveAsync();
            oApp.Run("do OtevritDetail dlgBedny", "do PridatBednu B1234", "do Ulozit @popup", "do OtevritDetail dlgKooperace", "do Odeslat");
            Assert.Contains("Odeslání dat kooperace proběhlo úspěšně.", oApp.Toasty);
            // The first device is stopped, and the same harness restarts as device "druhe" against
            // the same server folder.
            oApp.Device.Stop();

            Staj(oApp.Spustit(AZarizeni: "druhe")).Run("do OtevritDetail dlgKooperace");
            // Before downloading, the kooperace dialog on the second device reports one waiting
            // data set.
            Assert.Equal(1, Assert.IsType<dlgKooperace>(oApp.Device.Popup).KoopPocet);
            oApp.Run("do Stahnout");

            Assert.Contains("Stažení a sloučení dat kooperace proběhlo úspěšně.", oApp.Toasty);
            var oPrijaty = Assert.Single(await Zaznamy());
            Assert.Equal(("CZ000412345911", 21.5, "123456"), (oPrijaty.ZvireCislo, oPrijaty.Nadoj1, oPrijaty.Vzorkovnice));
            Assert.Equal("B1234", Assert.Single(await SQLdatabase.Current.GetTableAsync<dbKontrola>()).Bedny);
            // The merge brings in the record with its yield and sample, the crate on the check and
            // a DatumKoop stamp on the stable.
            Assert.NotNull((await SQLdatabase.Current.GetRecordAsync<dbStaj>(123456789)).DatumKoop);
        }

        [Fact]
        public async Task ImportNadoju_ExportQuadeTecDoExistujicichZaznamu()
        {
            using var oApp = Staj(new cAplikace().Spustit());
            // An existing record with yield 10 is seeded for CZ000412345911; CZ000412347931 has
            // none.
            await new dbKontrolaPol { RefStaj = 123456789, ZvireCislo = "CZ000412345911", Nadoj1 = 10 }.SaveAsync();
            string sSoubor = Path.Combine(oApp.Slozka, "export.csv");
            // The first line starts with the app's own export title, followed by a header line and
            // two data rows.
            File.WriteAllLines(sSoubor, [Constants.cKontrolyExportString + " 123456789 (01.12.2026 10:00:00, bedny: -)",
                "Obojek;Číslo;1.nádoj;2.nádoj;3.nádoj;1.odběr;2.odběr;3.odběr;Pozice;Vzorkovnice;Změna;Laktační dny;Celkový nádoj;Minule;Stáj",
                "1;CZ000412345911;22,5;23,0;;01.12.2026 10:00:00;;;001;123456;31;45;45,5;32,5;123456789",
                "3;CZ000412347931;18,0;;;01.12.2026 10:05:00;;;002;123457;;210;18,0;24,5;123456789"]);

            oApp.Run("do OtevritDetail dlgImportNadoju", "set PocetNadoju 2");
            // The "only update" switch is a private field, so it is switched on through reflection
            // inside oApp.Na.
            oApp.Na(() => ((Microsoft.Maui.Controls.Switch)typeof(dlgImportNadoju).GetField("cheJenAktualizovat", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .GetValue(oApp.Device.Popup)).IsToggled = true);
            oApp.Run("do AkceLockable Import", $"pick {sSoubor}");

            // Two rows were read and two animals found, but only the animal with an existing
            // record got yields and none were added, because only updating was allowed.
            Assert.StartsWith("Načteno 2 řádků, nalezeno 2 zvířat, zapsány nádoje u 1 (0 nových).", oApp.Dialog);
            var oZaznam = Assert.Single(await Zaznamy());
            // PocetNadoju 2 makes both yield columns count, so 22,5 and 23,0 replace the old 10.
            Assert.Equal((22.5, 23.0), (oZaznam.Nadoj1, oZaznam.Nadoj2));
        }

        [Fact]
        public async Task ImportNadoju_FormatyPodleSloupcuANoveZaznamy()
        {
            using var oApp = Staj(new cAplikace().Spustit());
            string sCxNN = Path.Combine(oApp.Slozka, "cxnn.csv"), sOcnd = Path.Combine(oApp.Slozka, "ocnd.csv");
            // One file has a header row that names the cow and yield columns; the other has no
            // header and holds collar, bare number, yield and date.
            File.WriteAllLines(sCxNN, ["Krava;Stav;Nadoj1;Nadoj2", "CZ000412345911;x;18,5;19", "CZ000412347931;x;25;26"]);
            File.WriteAllLines(sOcnd, ["2;412346921;30,5;01.12.2026"]);

            foreach (string sSoubor in new[] { sCxNN, sOcnd })
                oApp.Run("do OtevritDetail dlgImportNadoju", "set PocetNadoju 1", "do AkceLockable Import", $"pick {sSoubor}", "do Ano");

            var aZaznamy = await Zaznamy();
            // Sorted by cow number, the yields are 18.5 and 25 from the first file and 30.5 from
            // the second.
            Assert.Equal([18.5, 30.5, 25], aZaznamy.OrderBy(x => x.ZvireCislo).Select(x => x.Nadoj1));
            // The second yield in the first file is ignored, because only one yield was requested.
            Assert.All(aZaznamy, x => Assert.Null(x.Nadoj2));
            // In the header-less file the bare number 412346921 becomes CZ000412346921 and the
            // leading 2 becomes the record's collar number.
            Assert.Equal(2, aZaznamy.Single(x => x.ZvireCislo == "CZ000412346921").OboCislo);
        }

        [Fact]
        public async Task StarsiKontrola_StazenaZeServeru()
        {
            using var oApp = new cAplikace().Spustit().StahnoutCiselniky();
            var dDatum = DateTime.Today.AddDays(-3);
            // An older check dated three days ago, with one cow row and crate B1234, is put on the
            // server through MLComm before the stable is opened.
            await new MLComm(oApp.Nastaveni).SendKUDataAsync("123456789", dDatum, 2, 6, "B1234",
                [new("CZ000412345911", 123456, 21.5, 0, 0, null, dDatum, null, null, 1, null, null)], MLTypZvirat.Kravy);

            // The second entry on tab 0 of the stable picker opens the older-check list, titled
            // "Starší" with the stable number.
            oApp.Run("do OtevritDetail dlgVyberStaj", "set VybranaZalozka 0", "do Vybrat Staje[1]");
            Assert.Equal("Starší 123456789", Assert.IsType<dlgCustomVyber>(oApp.Device.Popup).Title);
            oApp.Run("do ConfirmSearch");
            Assert.StartsWith($"Byla načtena data kontroly provedené {dDatum:dd.MM.yyyy}", oApp.Dialog);
            oApp.Run("do Ano");

            var oKontrola = Assert.Single(await SQLdatabase.Current.GetTableAsync<dbKontrola>());
            // The stored check keeps the sent date, is closed and marked old, and carries the 2
            // and 6 passed to MLComm as DenniDoba and Interval, along with the crate.
            Assert.Equal((dDatum, true, true, 2, 6, "B1234"), (oKontrola.DatumKontroly, oKontrola.Uzavreno, oKontrola.JeStaraKontrola, oKontrola.DenniDoba, oKontrola.Interval, oKontrola.Bedny));
            Assert.Equal(21.5, Assert.Single(await Zaznamy()).Nadoj1);
            // Loading it also brings the one cow into the main page's animal count.
            Assert.Equal(1, oApp.Hlavni.ZvirataCount);
        }

        [Fact]
        public void Aktualizace_NovaVerzeStazenaANainstalovana()
        {
            using var oApp = new cAplikace();
            // The version file is written before Spustit, so the update is on the server from the
            // moment the app starts.
            Directory.CreateDirectory(Path.Combine(oApp.ServerDir, "apk"));
            File.WriteAllText(Path.Combine(oApp.ServerDir, "apk", "version.txt"), "2.9.0");
            oApp.Spustit();

            // Stahnout in Synchronizace downloads the new package and installs it.
            oApp.Run("do OtevritDetail Synchronizace", "do Akce Stahnout");

            Assert.Contains("Aktualizace proběhla úspěšně.", oApp.Toasty);
            Assert.True(File.Exists(Path.Combine(oApp.DeviceDir, "sdcard", "Download", "quadetec_2.9.0.apk")));
            // The package is saved into the device's Download folder under a name with the
            // version, and the installed session file must be byte-for-byte the server's package.
            Assert.Equal(File.ReadAllBytes(Path.Combine(oApp.ServerDir, "apk", "quadetec.apk")), File.ReadAllBytes(Path.Combine(oApp.DeviceDir, "installed", "session1.apk")));
        }
    }
}
