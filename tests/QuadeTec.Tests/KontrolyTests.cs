/*
 * Tests the Kontroly page, where each stable's check records are browsed and edited. It covers the
 * four tabs, the keyboard filter, sorting, row templates, editing yields, entering exclusion
 * codes, moving records between joined stables, deleting, CSV export and remote help. Kontroly()
 * seeds stable 123456789 with two records: one with yield 21.5 and sample 123456, and one
 * excluded, stored as a negative yield of -51. Tab 0 lists these records, and tab 1 lists cows
 * without a record. Records are created through Zaznam() and saved to SQLdatabase.Current before
 * the page opens, so the page reads them when it loads.
 */
using Microsoft.Maui.Controls;
using QuadeTec.Model;
using QuadeTec.Templates;
using QuadeTec.ViewModel;

namespace QuadeTec.Tests
{
    /// <summary> Kontroly: the tabs, filter, editing yields and exclusions, moving, deleting, export and remote help </summary>
    public class KontrolyTests
    {
        /// <summary>
        /// Builds one check record with its first yield and marks step 1 as processed. A negative
        /// ANadoj stands for an exclusion: entering code 51 for a cow is later stored as -51, and
        /// negative records get the excluded templates.
        /// </summary>
        static async Task<dbKontrolaPol> Zaznam(string ACislo, double? ANadoj, string AVzorek = null, long AStaj = 123456789, long? ASpojena = null)
        {
            var oZaznam = new dbKontrolaPol { RefStaj = AStaj, RefSpojenaStaj = ASpojena, ZvireCislo = ACislo, Vzorkovnice = AVzorek };
            oZaznam.SetNadoj(1, ANadoj);
            // Marks the record processed for step 1 with SetZpracovani(1).
            oZaznam.SetZpracovani(1);
            await oZaznam.SaveAsync();
            return oZaznam;
        }

        /// <summary> Stable 123456789 with its cows and two records (one excluded), Kontroly open </summary>
        static async Task<cAplikace> Kontroly()
        {
            // The records are saved after the animals are downloaded but before Kontroly opens, so
            // the page finds them on its first load.
            var oApp = new cAplikace().Spustit().StahnoutCiselniky().OtevritStaj("lhota").Run("do StahnoutZvirata");
            await Zaznam("CZ000412345911", 21.5, "123456");
            await Zaznam("CZ000412346921", -51);
            return oApp.Run("do OtevritDetail Kontroly");
        }

        static KontrolyViewModel Model(cAplikace AApp) => Assert.IsType<KontrolyViewModel>(AApp.Kontext);

        [Fact]
        public async Task Zalozky_FiltrZKlavesnicePrepinaceARazeni()
        {
            using var oApp = await Kontroly();
            var oModel = Model(oApp);
            // Tab 0 starts with both seeded records.
            Assert.Equal((0, 2), (oModel.VybranaZalozka, oModel.KontrolyData.Count));

            // A key press types into Filter. Of the two records only CZ000412345911 contains the
            // digit 5, so a single record remains.
            oApp.Run("key 5");
            Assert.Equal("5", oModel.Filter);
            Assert.Equal("CZ000412345911", ((dbKontrolaPol)Assert.Single(oModel.KontrolyData)).ZvireCislo);

            oApp.Run("set VybranaZalozka 1");
            // Tab 1 holds the stable's cows that have no record yet, here the two cows not seeded
            // in Kontroly().
            Assert.Equal(["CZ000412347931", "CZ000412348941"], oModel.KontrolyData.Cast<dbZvire>().Select(x => x.Cislo));
            oApp.Run("set Razeni 1");
            // Razeni 1 puts CZ000412348941 first, the reverse of the default order above.
            Assert.Equal("CZ000412348941", ((dbZvire)oModel.KontrolyData[0]).Cislo);

            oApp.Run("set VybranaZalozka 0", "set Dupl true");
            // With Dupl set, tab 0 shows no records.
            Assert.Empty(oModel.KontrolyData);
        }

        [Fact]
        public async Task Filtr_ObnovujeSeznamNaHlavnimVlakne()
        {
            using var oApp = await Kontroly();
            var oModel = Model(oApp);
            var aHlavni = new List<bool>();
            // Records, for each PropertyChanged event, whether it fired on the MAUI main thread.
            oModel.PropertyChanged += (s, e) => aHlavni.Add(Microsoft.Maui.ApplicationModel.MainThread.IsMainThread);

            oApp.Run("set Filter 5");
            Assert.Single(oModel.KontrolyData);
            Assert.NotEmpty(aHlavni);
            // At least one notification must arrive when the filter changes, and every one must
            // come from the main thread.
            Assert.All(aHlavni, Assert.True);
        }

        [Fact]
        public async Task SablonyRadkuPodleZalozky()
        {
            using var oApp = await Kontroly();
            // Tab 3 is the summary; the template selector is read from the page's resources and
            // the list is the single CollectionView inside the page's Grid.
            oApp.Run("set VybranaZalozka 3");
            var oStranka = oApp.Device.Page;
            var oVyber = Assert.IsType<cKontrolyTemplateSelector>(oStranka.Resources["KontrolyTemplates"]);
            var oSeznam = ((Grid)((ContentPage)oStranka).Content).Children.OfType<CollectionView>().Single();
            var aZaznamy = Model(oApp).KontrolyData.Cast<dbKontrolaPol>().ToList();

            // In the summary, a positive yield gets SouhrnTemplate and a negative one
            // SouhrnVyrazeneTemplate.
            Assert.Same(oVyber.SouhrnTemplate, oVyber.SelectTemplate(aZaznamy.Single(x => x.Nadoj1 > 0), oSeznam));
            Assert.Same(oVyber.SouhrnVyrazeneTemplate, oVyber.SelectTemplate(aZaznamy.Single(x => x.Nadoj1 < 0), oSeznam));
            oApp.Run("set VybranaZalozka 0");
            // The same excluded record gets a different template on tab 0, so the choice depends
            // on both the record and the selected tab.
            Assert.Same(oVyber.ZadaneVyrazeneTemplate, oVyber.SelectTemplate(aZaznamy.Single(x => x.Nadoj1 < 0), oSeznam));
            // Any dbZvire item gets NedojeneTemplate.
            Assert.Same(oVyber.NedojeneTemplate, oVyber.SelectTemplate(new dbZvire(), oSeznam));
            // ZadaneTemplate must build a KontrolyZadaneTemplate view.
            Assert.IsType<KontrolyZadaneTemplate>(oVyber.ZadaneTemplate.CreateContent());
        }

        [Fact]
        public async Task Zadane_OpravaNadojeUlozAKonec()
        {
            using var oApp = await Kontroly();
            // Selecting the first record of tab 0 opens the edit popup with its yield written with
            // a decimal comma.
            oApp.Run("do VybratPolozku KontrolyData[0]");
            Assert.Equal("21,5", ((QuadeTec.Pages.dlgCustomDialog)oApp.Device.Popup).Hodnota);

            // A yield of 150 is refused with an error dialog, and the popup stays open.
            oApp.Run("set Hodnota 150", "do Ano");
            Assert.Contains("Chybné zadání!", oApp.Dialog);
            // Ano closes the error, a valid 22,5 is typed, and the third button Treti saves the
            // value and closes the popup.
            oApp.Run("do Ano", "set Hodnota 22,5", "do Treti");

            Assert.Equal(22.5, (await SQLdatabase.Current.GetTableAsync<dbKontrolaPol>(x => x.ZvireCislo == "CZ000412345911")).Single().Nadoj1);
            Assert.Null(oApp.Device.Popup);
        }

        [Fact]
        public async Task Nedojene_VyrazeniZapiseZaznam()
        {
            using var oApp = await Kontroly();
            // On tab 1, code 33 is refused with a toast.
            oApp.Run("set VybranaZalozka 1", "do VybratPolozku KontrolyData[0]", "set Hodnota 33", "do Ano");
            Assert.Contains("Chybný vyřazovací kód!", oApp.Toasty);

            // Code 51 is accepted and stored as a record with yield -51, and the cow leaves tab 1,
            // so only CZ000412348941 remains there.
            oApp.Run("do VybratPolozku KontrolyData[0]", "set Hodnota 51", "do Ano");

            var oZaznam = Assert.Single(await SQLdatabase.Current.GetTableAsync<dbKontrolaPol>(x => x.ZvireCislo == "CZ000412347931"));
            Assert.Equal(-51, oZaznam.Nadoj1);
            Assert.Equal("CZ000412348941", ((dbZvire)Assert.Single(Model(oApp).KontrolyData)).Cislo);
        }

        [Fact]
        public async Task SouhrnSpojeneStaje_PresunZaznamuDoJineStaje()
        {
            using var oApp = new cAplikace().Spustit().StahnoutCiselniky();
            // Opens and downloads both stables, then selects the first entry on tab 2 of the
            // stable picker, which the next assertion shows is the joined stable 345678900.
            oApp.OtevritStaj("kravin 1").Run("do StahnoutZvirata").OtevritStaj("kravin 2").Run("do StahnoutZvirata");
            oApp.Run("do OtevritDetail dlgVyberStaj", "set VybranaZalozka 2", "do Vybrat Staje[0]");
            Assert.Equal("345678900", oApp.Hlavni.OtevrenaStajCislo);
            var oKrava = oApp.Hlavni.Zvirata.First(x => x.RefStaj == 345678912);
            // The record belongs to member stable 345678912, and its joined stable is 345678900.
            var oZaznam = await Zaznam(oKrava.Cislo, 20, null, 345678912, 345678900);

            // On the summary tab the record is picked, and the target stable is chosen by
            // filtering for "923" and confirming.
            oApp.Run("do OtevritDetail Kontroly", "set VybranaZalozka 3", "do VybratPolozku KontrolyData[0]", "set Filter 923", "do ConfirmSearch");

            Assert.Equal(345678923, (await SQLdatabase.Current.GetRecordAsync<dbKontrolaPol>(oZaznam.ID)).RefStaj);
            // Moving the record must also move its cow, so both now point to stable 345678923.
            Assert.Equal(345678923, (await SQLdatabase.Current.GetTableAsync<dbZvire>(x => x.Cislo == oKrava.Cislo)).Single().RefStaj);
        }

        [Fact]
        public async Task SouhrnSpojeneStaje_PresunKravyKterouCilovaStajUzMa()
        {
            using var oApp = new cAplikace().Spustit().StahnoutCiselniky();
            oApp.OtevritStaj("kravin 1").Run("do StahnoutZvirata").OtevritStaj("kravin 2").Run("do StahnoutZvirata");
            // Puts the same cow number into the target stable in advance, so the move finds it
            // there already.
            await SQLdatabase.Current.SaveRecordAsync(new dbZvire { Cislo = "CZ000634567911", RefStaj = 345678923, RefSpojenaStaj = 345678900 });
            oApp.Run("do OtevritDetail dlgVyberStaj", "set VybranaZalozka 2", "do Vybrat Staje[0]");
            await Zaznam("CZ000634567911", 20, null, 345678912, 345678900);

            oApp.Run("do OtevritDetail Kontroly", "set VybranaZalozka 3", "do VybratPolozku KontrolyData[0]", "set Filter 923", "do ConfirmSearch");

            // After the move exactly one dbZvire with that number exists, in the target stable, so
            // the move leaves no duplicate.
            Assert.Equal([345678923L], (await SQLdatabase.Current.GetTableAsync<dbZvire>(x => x.Cislo == "CZ000634567911")).Select(x => x.RefStaj));
            // The page's Zvirata list also holds that cow only once, under the target stable.
            Assert.Single(Model(oApp).Zvirata, x => x.Cislo == "CZ000634567911" && x.RefStaj == 345678923);
        }

        [Fact]
        public async Task Smazat_ZeptaSeASmazeSPrepisem()
        {
            using var oApp = await Kontroly();
            // Deleting asks first. After Ano one record is left, and a dbPrepisy entry marked
            // Vymazano records the deletion.
            oApp.Run("do SmazatPolozku KontrolyData[0]");
            Assert.StartsWith("Opravdu chcete odstranit provedenou kontrolu", oApp.Dialog);
            oApp.Run("do Ano");

            Assert.Equal(1, await SQLdatabase.Current.GetRecordsCountAsync<dbKontrolaPol>());
            var oPrepis = Assert.Single(await SQLdatabase.Current.GetTableAsync<dbPrepisy>());
            Assert.True(oPrepis.Vymazano);
            oApp.Run("set VybranaZalozka 2");
            // Tab 2 then shows a single item.
            Assert.Single(Model(oApp).KontrolyData);
        }

        [Fact]
        public async Task Export_CsvDoExterniSlozky()
        {
            using var oApp = await Kontroly();
            // Export from the summary tab writes a CSV into the external folder, named with the
            // stable number as prefix.
            oApp.Run("set VybranaZalozka 3", "do Export", "do Ano");

            string sSoubor = Assert.Single(Directory.GetFiles(oApp.Na(() => App.GetExternalPath()), "123456789_*.csv"));
            var aRadky = File.ReadAllLines(sSoubor);
            Assert.StartsWith("QuadeTec export kontroly stáje 123456789", aRadky[0]);
            // The first line is the export title with the stable number. The file has four lines
            // in all for the two records, fields separated by semicolons and decimals written with
            // commas.
            Assert.Equal(4, aRadky.Length);
            Assert.Contains(aRadky, x => x.Contains(";CZ000412345911;21,5;") && x.Contains(";123456;"));
        }

        [Fact]
        public async Task VzdalenaPomoc_OdeslatOtevritJenProCteniASmazat()
        {
            using var oApp = await Kontroly();
            // Remote help uploads the stable's data into the server's help folder, and a dialog
            // tells the user to contact support.
            oApp.Run("set VybranaZalozka 3", "do VzdalenaPomoc", "do Ano");
            Assert.Equal("Data byla odeslána, kontaktujte pracovníka vzdálené pomoci.", oApp.Dialog);
            Assert.Single(Directory.GetFiles(Path.Combine(oApp.ServerDir, "help")));

            // Saving permit 999 and technician 2 in Konfigurace is followed by tab 3 of the stable
            // picker, which then offers the uploaded data.
            oApp.Run("do Ano", "back", "do OtevritDetail Konfigurace", "set Hodnota quadetec", "do Ano", "set Opravnenka 999", "set Technik 2", "do Ulozit");
            oApp.Run("do OtevritDetail dlgVyberStaj", "set VybranaZalozka 3", "do Vybrat Staje[0]");
            var oModel = Model(oApp);
            // The data opened this way is flagged as remote help, is read-only and holds both
            // records.
            Assert.True(oModel.JeVzdalenaPomoc && oModel.ReadOnly);
            Assert.Equal(2, oModel.KontrolyData.Count);

            // Leaving the page asks whether to delete the server file. Ano empties the help folder
            // and closes the stable.
            oApp.Run("back");
            Assert.Equal("Smazat soubor ze serveru?", oApp.Dialog);
            oApp.Run("do Ano");
            Assert.Empty(Directory.GetFiles(Path.Combine(oApp.ServerDir, "help")));
            Assert.False(oApp.Hlavni.JeOtevrenaStaj);
        }
    }
}
