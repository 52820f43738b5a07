/*
 * Tests the Synchronizace screen: downloading stables and collection places, sending closed
 * checks, HZOP rows and box requests, and the counts and detail lists. What was sent is read back
 * from the test server through MLComm with the app's settings, and from bedny.json in ServerDir.
 */
using QuadeTec.Model;
using QuadeTecCommon;
using QuadeTec.Pages;
using QuadeTec.ViewModel;

namespace QuadeTec.Tests
{
    /// <summary> Synchronizace: downloading the lists, sending closed checks and box logistics, the details </summary>
    public class SynchronizaceTests
    {
        [Fact]
        public async Task Stahnout_StajeSeSpojenymiAMista()
        {
            using var oApp = new cAplikace().Spustit();
            oApp.Run("do OtevritDetail Synchronizace", "do Akce Stahnout");

            var oModel = Assert.IsType<SyncViewModel>(oApp.Kontext);
            // The download brings 5 stables and 5 places.
            Assert.Equal((5, 5), (oModel.PocetStaji, oModel.PocetMist));
            Assert.Equal(DateTime.Today, oModel.LastSync?.Date);
            var aStaje = await SQLdatabase.Current.GetTableAsync<dbStaj>();
            // Stable 345678912 links to 345678900, which is marked as joined.
            Assert.Equal(345678900, aStaje.Single(x => x.ID == 345678912).IdSpojene);
            Assert.True(aStaje.Single(x => x.ID == 345678900).JeSpojena);
            Assert.Equal(5, await SQLdatabase.Current.GetRecordsCountAsync<dbSvozovaMista>());
        }

        [Fact]
        public async Task Odeslat_UzavreneKontrolyABedny()
        {
            using var oApp = new cAplikace().Spustit().StahnoutCiselniky().OtevritStaj("lhota").Run("do StahnoutZvirata", "set DenniDoba 2", "set Interval 6");
            // One sample row for the first cow, with 21.5 and today's date.
            await new dbKontrolaPol { RefStaj = 123456789, ZvireCislo = "CZ000412345911", Nadoj1 = 21.5, DatVz1 = DateTime.Today, Pozice = 1 }.SaveAsync();
            // An HZOP row in state Ok, which must reach the server.
            await SQLdatabase.Current.SaveRecordAsync(new dbHzop(123456789) { ZvireCislo = "CZ000412346921", Zmena = 51, Stav = StavHzop.Ok });
            await SQLdatabase.Current.SaveRecordAsync(new dbSvozPozadavky("B1234", "M001"));
            // Closes with the prefilled date of today, which the download below asks for.
            oApp.Run("do UzavritOtevrit", "do Ano", "do Ano");
            Assert.True(oApp.Hlavni.KontrolaUzavreno);

            oApp.Run("do OtevritDetail Synchronizace", "do Akce Odeslat");

            Assert.Contains("Odesláno.", oApp.Toasty);
            // After sending, the check is marked old and the box requests are deleted.
            Assert.True(Assert.Single(await SQLdatabase.Current.GetTableAsync<dbKontrola>()).JeStaraKontrola);
            Assert.Equal(0, await SQLdatabase.Current.GetRecordsCountAsync<dbSvozPozadavky>());
            var oKontrola = await new MLComm(oApp.Nastaveni).DownloadKUAsync("123456789", DateTime.Today, MLTypZvirat.Kravy);
            // The server returns DD and interval as the strings "2" and "6".
            Assert.Equal(("2", "6"), (oKontrola.Item1[MLComm.cNodeAttrDenniDoba], oKontrola.Item1[MLComm.cNodeAttrInterval]));
            Assert.Equal(21.5, Assert.Single(oKontrola.Item2).nadoj);
            Assert.Contains(await new MLComm(oApp.Nastaveni).DownloadHzopAsync("123456789", MLTypZvirat.Kravy), x => x.ZvireCislo == "CZ000412346921" && x.Zmena == 51);
            // The box request reached the server's bedny.json.
            Assert.Contains("B1234", File.ReadAllText(Path.Combine(oApp.ServerDir, "bedny.json")));
        }

        [Fact]
        public void Odeslat_BezDatNicNeposle()
        {
            using var oApp = new cAplikace().Spustit();
            oApp.Run("do OtevritDetail Synchronizace", "do Akce Odeslat");

            // With nothing stored, sending stops at a toast.
            Assert.Contains("Nejsou žádná data k odeslání!", oApp.Toasty);
        }

        [Fact]
        public async Task Detail_StatistikaAVyberStajeNaHlavniStranku()
        {
            using var oApp = new cAplikace().Spustit().StahnoutCiselniky();
            // An open check for 234567891.
            await SQLdatabase.Current.SaveRecordAsync(new dbKontrola { RefStaj = 234567891 });
            // A closed check already marked old, dated today.
            await SQLdatabase.Current.SaveRecordAsync(new dbKontrola { RefStaj = 123456789, Uzavreno = true, JeStaraKontrola = true, DatumKontroly = DateTime.Today });
            // One box request.
            await SQLdatabase.Current.SaveRecordAsync(new dbSvozPozadavky("B1234", "M001"));

            oApp.Run("do OtevritDetail Synchronizace");
            var oModel = Assert.IsType<SyncViewModel>(oApp.Kontext);
            // The counts are 1 open check, 0 to send, 1 for PocetStazene and 1 box.
            Assert.Equal((1, 0, 1, 1), (oModel.PocetNeuzavrene, oModel.PocetNaOdeslani, oModel.PocetStazene, oModel.PocetBedny));

            oApp.Run("do Akce DetailNeuzavrene");
            Assert.Equal("Neuzavřené", Assert.IsType<dlgCustomVyber>(oApp.Device.Popup).Title);
            oApp.Run("do ConfirmSearch");
            // Confirming the open-check list opens that stable on the main page.
            Assert.Equal("234567891", oApp.Hlavni.OtevrenaStajCislo);

            oApp.Run("do OtevritDetail Synchronizace", "do Akce DetailBedny");
            // The box detail opens the SvozyPrehled page.
            Assert.IsType<SvozyPrehled>(oApp.Device.Page);
        }
    }
}
