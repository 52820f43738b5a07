/*
 * Tests collars: the dlgObojky popup imports a CSV chosen through the file picker, shows the
 * count, source and change time, and deletes collars; the ObojkyEditace page gives a collar to a
 * cow, changes it or removes it. Every test starts from stable 123456789 with its 4 downloaded
 * cows. Obojky123 reads a cow-number-to-collar map back from the database, and Staj reads the
 * stable row that holds the collar source and date. The view-model helpers fail the test when a
 * different screen is bound, so they also check which screen is shown.
 */
using Microsoft.Maui.ApplicationModel;
using QuadeTec.Model;
using QuadeTec.Pages;
using QuadeTec.ViewModel;

namespace QuadeTec.Tests
{
    /// <summary> Obojky: the dlgObojky popup (import from a CSV, deleting, exit) and the ObojkyEditace page (collar to a cow, removing, back) </summary>
    public class ObojkyTests
    {
        /// <summary> Stable 123456789 with its 4 cows (collars 1, 2, 3 and none), dlgObojky open </summary>
        static cAplikace Obojky(cAplikace AApp = null) => (AApp ?? new cAplikace().Spustit().StahnoutCiselniky().OtevritStaj("lhota").Run("do StahnoutZvirata"))
            .Run("do OtevritDetail dlgObojky");

        /// <summary> The ObojkyEditace page opened from dlgObojky </summary>
        static cAplikace Editace() => Obojky().Run("do Editace @popup");

        /// <summary>
        /// Also serves as a check that the popup's model is still bound.
        /// </summary>
        static ObojkyViewModel Dialog(cAplikace AApp) => Assert.IsType<ObojkyViewModel>(AApp.Kontext);
        static ObojkyEditViewModel Stranka(cAplikace AApp) => Assert.IsType<ObojkyEditViewModel>(AApp.Kontext);

        /// <summary> Cow number → collar of the stable's rows </summary>
        static async Task<Dictionary<string, int?>> Obojky123() =>
            (await SQLdatabase.Current.GetTableAsync<dbZvire>(x => x.RefStaj == 123456789)).ToDictionary(x => x.Cislo, x => x.Obojek);

        /// <summary>
        /// The stable row keeps OboZdroj and DatumObo, which imports, edits and deletes change.
        /// </summary>
        static Task<dbStaj> Staj() => SQLdatabase.Current.GetRecordAsync<dbStaj>(123456789);

        /// <summary> Writes the lines as a CSV into the test's folder and answers the file picker of Import with it </summary>
        static cAplikace Import(cAplikace AApp, params string[] ARadky)
        {
            // The name takes the number of CSV files already in the folder: obojky0.csv, then
            // obojky1.csv. This way a second import in one test never overwrites the first file.
            string sSoubor = Path.Combine(AApp.Slozka, $"obojky{Directory.GetFiles(AApp.Slozka, "*.csv").Length}.csv");
            File.WriteAllLines(sSoubor, ARadky);
            // "pick" answers the file picker that Import opens.
            return AApp.Run("do Import", $"pick {sSoubor}");
        }

        [Fact]
        public async Task Import_CsvZapiseObojkyKeKravamAZavrenimZnovuOtevreStaj()
        {
            using var oApp = Obojky();
            // Before any import the 3 collars come from the server.
            Assert.Equal((3, ObojkyZdroj.Server), (Dialog(oApp).PocetObo, Dialog(oApp).ZdrojObo));

            // Header line, semicolon separator, a number with spaces, a quoted number, and the
            // short 412348, which matches CZ000412348941.
            Import(oApp, "Obojek;Kráva", "11;CZ 000412345 911", "12;\"CZ000412346921\"", "14;412348");
            Assert.Equal("Import obojků (3) proběhl úspěšně (zapsáno 3).", oApp.Dialog);
            oApp.Run("do Ano");

            var aObojky = await Obojky123();
            // The third cow had collar 3 and now has none, so the import drops collars that the
            // file does not list.
            Assert.Equal([11, 12, null, 14], new[] { "CZ000412345911", "CZ000412346921", "CZ000412347931", "CZ000412348941" }.Select(x => aObojky[x]));
            var oStaj = await Staj();
            Assert.Equal((ObojkyZdroj.Flash, DateTime.Today), (oStaj.OboZdroj, oStaj.DatumObo?.Date));
            // ZmenaObo shows the stable's DatumObo to the minute.
            Assert.Equal((3, ObojkyZdroj.Flash, oStaj.DatumObo?.ToString("dd.MM.yyyy HH:mm")), (Dialog(oApp).PocetObo, Dialog(oApp).ZdrojObo, Dialog(oApp).ZmenaObo));

            oApp.Run("do Exit @popup");
            Assert.IsType<MainPage>(oApp.Device.Page);
            // Leaving the popup reloads the main page's cows, and the new collar 14 shows there.
            Assert.Equal(14, oApp.Hlavni.Zvirata.Single(x => x.Cislo == "CZ000412348941").Obojek);
        }

        [Fact]
        public async Task Import_DuplicitniObojekANeznamaKravaVSouhrnu()
        {
            using var oApp = Obojky();
            // Commas instead of semicolons and no header. Collar 11 appears twice, and the last
            // line is a cow the stable does not have.
            Import(oApp, "11,CZ000412345911", "12,CZ000412346921", "11,CZ000412348941", "13,CZ000412347931", "15,CZ000499999911");

            // \r is removed so the line breaks compare the same on every platform.
            Assert.Equal("Import obojků: 4\n  zapsáno: 3/3\n  duplicity OBO: 1\n  nenalezeno: 2!", oApp.Dialog.Replace("\r", ""));
            oApp.Run("do Ano");
            var aObojky = await Obojky123();
            // The first cow keeps 11, and the cow that repeated 11 gets no collar.
            Assert.Equal((11, null), (aObojky["CZ000412345911"], aObojky["CZ000412348941"]));
        }

        [Fact]
        public async Task Import_MaloShodSeZeptaANeNechaObojky()
        {
            using var oApp = Obojky();
            // Only the first of the 3 lines matches a cow.
            Import(oApp, "11;CZ000412345911", "12;CZ000499999911", "13;CZ000488888811");

            Assert.StartsWith("Seznam obsahuje jen", oApp.Dialog);
            oApp.Run("do Ne");

            // Answering "Ne" leaves the collars and the Server source unchanged.
            Assert.Equal([1, 2, 3, null], (await Obojky123()).Values);
            Assert.Equal(ObojkyZdroj.Server, (await Staj()).OboZdroj);
        }

        [Fact]
        public void Import_BezDatABezShodyKonciChybou()
        {
            using var oApp = Obojky();
            // "x" is not a collar number and "123" is not a usable cow number, so no line is
            // usable.
            Import(oApp, "Obojek;Kráva", "x;CZ000412345911", "12;123");
            Assert.Equal("Seznam nedosahuje žádná použitelná data!", oApp.Dialog);

            // The first dialog is answered before the second import starts.
            Import(oApp.Run("do Ano"), "12;CZ000499999911");
            Assert.Equal("Seznam neobsahuje žádnou shodu čísel krav!", oApp.Dialog);
        }

        [Fact]
        public async Task Import_StornoZastaviCteniSouboru()
        {
            using var oApp = Obojky();
            // the host gives up waiting on a long read: the user sees it working and presses Storno
            oApp.Device.Timeout = TimeSpan.FromSeconds(2);
            // 3000 lines, all for one cow, keep the import busy long enough to cancel it.
            Import(oApp, Enumerable.Range(1, 3000).Select(x => $"{100 + x};CZ000412345911").ToArray());
            oApp.Device.Timeout = TimeSpan.FromSeconds(60);
            Assert.StartsWith("Čtení dat", Dialog(oApp).WorkingText);

            oApp.Run("do CancelAction");

            // The cancelled import writes nothing, and the source stays Server.
            Assert.False(Dialog(oApp).Working);
            Assert.Equal([1, 2, 3, null], (await Obojky123()).Values);
            Assert.Equal(ObojkyZdroj.Server, (await Staj()).OboZdroj);
        }

        [Fact]
        public async Task Import_ObojekZaznamuJenSObojkemPrejdeNaKravu()
        {
            using var oApp = new cAplikace().Spustit().StahnoutCiselniky().OtevritStaj("lhota").Run("do StahnoutZvirata");
            // A row carrying only collar 7. It is saved after the download and before reopening,
            // so the stable loads it.
            await SQLdatabase.Current.SaveRecordAsync(new dbZvire { RefStaj = 123456789, Cislo = "OBO7", Obojek = 7 });
            Import(Obojky(oApp.OtevritStaj("lhota")), "7;CZ000412345911").Run("do Ano");

            var aObojky = await Obojky123();
            // The import moves collar 7 to the real cow and removes the collar-only row, leaving 1
            // collar.
            Assert.Equal((7, false, 1), (aObojky["CZ000412345911"], aObojky.ContainsKey("OBO7"), Dialog(oApp).PocetObo));
        }

        [Fact]
        public async Task Import_NecitelnySouborOznamiChybu()
        {
            using var oApp = Obojky();
            // the file is held open by another app
            string sSoubor = Path.Combine(oApp.Slozka, "obojky.csv");
            File.WriteAllLines(sSoubor, ["11;CZ000412345911"]);
            // FileShare.None keeps the file locked during the pick, so the import cannot read it.
            using (File.Open(sSoubor, FileMode.Open, FileAccess.Read, FileShare.None))
                oApp.Run("do Import", $"pick {sSoubor}");

            // The error dialog names the file.
            Assert.Contains("obojky.csv", oApp.Dialog);
            oApp.Run("do Ano");
            // After the error, the popup is no longer working and nothing was written.
            Assert.False(Dialog(oApp).Working);
            Assert.Equal([1, 2, 3, null], (await Obojky123()).Values);
        }

        [Fact]
        public async Task Vymaz_SeZeptaASmazeObojkyStajeIObojkyBezKrav()
        {
            using var oApp = new cAplikace().Spustit().StahnoutCiselniky().OtevritStaj("lhota").Run("do StahnoutZvirata");
            await SQLdatabase.Current.SaveRecordAsync(new dbZvire { RefStaj = 123456789, Cislo = "OBO7", Obojek = 7 });
            Obojky(oApp.OtevritStaj("lhota")).Run("do Vymaz");
            Assert.Equal("Opravdu chcete smazat všechny obojky?", oApp.Dialog);
            oApp.Run("do Ne");
            // "Ne" keeps all 4 collars, counting the collar-only row.
            Assert.Equal(4, Dialog(oApp).PocetObo);

            oApp.Run("do Vymaz", "do Ano");

            var aObojky = await Obojky123();
            // The collar-only row is gone, and the 4 real cows remain.
            Assert.Equal(["CZ000412345911", "CZ000412346921", "CZ000412347931", "CZ000412348941"], aObojky.Keys);
            Assert.All(aObojky.Values, Assert.Null);
            Assert.Equal(0, Dialog(oApp).PocetObo);
        }

        [Fact]
        public async Task Editace_ObojekJineKraveSeZeptaAPrepiseJejiObojek()
        {
            // Collar 2 is searched and confirmed; the list narrows to the cow that has it.
            using var oApp = Editace().Run("set ObojekHledani 2", "do ObojekPotvrdit");
            var oModel = Stranka(oApp);
            Assert.Equal(["CZ000412346921"], oModel.SeznamObojku.Select(x => x.Cislo));
            // "2348" is enough to find one cow, and the results are shown.
            oApp.Run("set ZvireHledani 2348");
            Assert.Equal((true, "CZ000412348941"), (oModel.HledaniZobrazitData, Assert.Single(oModel.SeznamZvirat).Cislo));

            oApp.Run("do ZvirePotvrdit");
            // The dialog names the cow that already holds collar 2.
            Assert.Equal("Obojek (2) má již přiřazena CZ 412346 921! Opravdu přepsat?", oApp.Dialog);
            oApp.Run("do Ano");

            var aObojky = await Obojky123();
            // The collar moves: the old cow loses it and the chosen cow gets it.
            Assert.Equal((null, 2), (aObojky["CZ000412346921"], aObojky["CZ000412348941"]));
            var oStaj = await Staj();
            Assert.Equal((ObojkyZdroj.Rucni, DateTime.Today), (oStaj.OboZdroj, oStaj.DatumObo?.Date));
            // The page is ready for the next collar again: the search is empty and all 3 collars
            // are listed.
            Assert.Equal((true, null, 3), (oModel.ObojekEnable, oModel.ObojekHledani, oModel.SeznamObojku.Count));
        }

        [Fact]
        public async Task Editace_KraveSObojkemVybraneZeSeznamuSeZeptaNaZmenu()
        {
            // Collar 20 is new; the cow is confirmed from the first search result.
            using var oApp = Editace().Run("set ObojekHledani 20", "do ObojekPotvrdit", "set ZvireHledani 2345", "do ZvirePotvrdit SeznamZvirat[0]");
            Assert.Equal("Kráva 412345 911 má již přiřazen obojek 1! Změnit?", oApp.Dialog);
            oApp.Run("do Ano");

            Assert.Equal(20, (await Obojky123())["CZ000412345911"]);
            // Collar 1 leaves the list because the cow now has 20.
            Assert.Equal([2, 3, 20], Stranka(oApp).SeznamObojku.Select(x => x.Obojek));
        }

        [Fact]
        public async Task Editace_NeznameCisloZalozeneKravyJenJednou()
        {
            // "12X" is refused with a toast.
            using var oApp = Editace().Run("set ObojekHledani 21", "do ObojekPotvrdit", "set ZvireHledani 12X", "do ZvirePotvrdit");
            Assert.Contains("Chybný formát čísla!", oApp.Toasty);

            oApp.Run("set ZvireHledani 499999911", "do ZvirePotvrdit");
            Assert.Equal("Kráva 'CZ499999911' neexistuje! Založit?", oApp.Dialog);
            // "Ano" creates the cow with collar 21.
            oApp.Run("do Ano");
            // the same number for another collar is the cow just made: it is asked about, not made again
            oApp.Run("set ObojekHledani 22", "do ObojekPotvrdit", "set ZvireHledani 499999911", "do ZvirePotvrdit");
            Assert.StartsWith("Kráva 499999 911 má již přiřazen obojek 21!", oApp.Dialog);
            oApp.Run("do Ano");

            var oNova = Assert.Single(await SQLdatabase.Current.GetTableAsync<dbZvire>(x => x.Cislo == "CZ000499999911"));
            // One row only, now with collar 22, LastZmena "H99" and the open stable.
            Assert.Equal((22, "H99", 123456789L), (oNova.Obojek, oNova.LastZmena, oNova.RefStaj));
        }

        [Fact]
        public void Editace_HledaniKravyMeniStrankuVHlavnimVlakne()
        {
            using var oApp = Editace().Run("set ObojekHledani 20", "do ObojekPotvrdit");
            var aVlakna = new List<bool>();
            // The lock guards the list in case the handler runs on more than one thread.
            Stranka(oApp).PropertyChanged += (s, e) => { lock (aVlakna) aVlakna.Add(MainThread.IsMainThread); };
            oApp.Run("set ZvireHledani 2345");

            Assert.Equal("CZ000412345911", Assert.Single(Stranka(oApp).SeznamZvirat).Cislo);
            // Every property change raised by the search came on the main thread.
            Assert.All(aVlakna, Assert.True);
        }

        [Fact]
        public async Task Vyradit_SejmeObojekVybraneKravyVRazeni()
        {
            using var oApp = Editace();
            var oModel = Stranka(oApp);
            // Vyradit is disabled until a collar is selected.
            Assert.False(oModel.VyraditCommand.CanExecute(null));
            oApp.Run("set Razeni 3");
            // Razeni 3 sorts the collars in descending order.
            Assert.Equal([3, 2, 1], oModel.SeznamObojku.Select(x => x.Obojek));

            // Index 1 in this order is collar 2.
            oApp.Run("set VyberObojku SeznamObojku[1]", "do Vyradit");

            Assert.Equal([3, 1], oModel.SeznamObojku.Select(x => x.Obojek));
            Assert.Null((await Obojky123())["CZ000412346921"]);
            // Removing a collar by hand changes the source to Rucni.
            Assert.Equal(ObojkyZdroj.Rucni, (await Staj()).OboZdroj);
        }

        [Fact]
        public void Zpet_NejdrivOdObojkuPakNaHlavniStranu()
        {
            // The first "back" only leaves the confirmed collar.
            using var oApp = Editace().Run("set ObojekHledani 2", "do ObojekPotvrdit", "back");
            var oModel = Stranka(oApp);
            // The collar field is enabled again, the cow field disabled, and all 3 collars are
            // listed.
            Assert.Equal((true, false, 3), (oModel.ObojekEnable, oModel.ZvireEnable, oModel.SeznamObojku.Count));

            oApp.Run("back");
            Assert.IsType<MainPage>(oApp.Device.Page);
            // The second "back" returns to the main page with 4 cows and 3 collars.
            Assert.Equal((4, 3), (oApp.Hlavni.ZvirataCount, oApp.Hlavni.ObojkyCount));
        }
    }
}
