/*
 * Drives the Dojírna milking-parlour screen through cAplikace with text commands: "do" calls a
 * command, "set" assigns a property, "key" types input, "scan" simulates a code scan, and "back"
 * is the back button. The tests then check the view model, the dialogs and toasts, and the rows
 * saved in the database. The Dojirna helper builds the standard starting state that most tests
 * share: a downloaded stable, time of day and interval set, one box, and an open screen. Other
 * tests cover the boxes dialog on its own, the backup in the settings, and resuming a check after
 * a restart.
 */
using QuadeTec.Model;
using QuadeTec.Pages;
using QuadeTec.ViewModel;

namespace QuadeTec.Tests
{
    /// <summary> Dojírna: opening, searching, placing cows, rows, the sample dialog, keys and scans, backup and resume, closing; boxes </summary>
    public class DojirnaTests
    {
        /// <summary> Stable 123456789 with its cows, DD/INT set, Dojírna opened through dlgBedny with box B1234 </summary>
        static cAplikace Dojirna(cAplikace AApp = null) => (AApp ?? new cAplikace().Spustit().StahnoutCiselniky())
            .OtevritStaj("lhota").Run("do StahnoutZvirata", "set DenniDoba 2", "set Interval 6", "do OtevritDetail Dojirna", "do PridatBednu B1234", "do Ulozit @popup");

        /// <summary>
        /// Fails the test if the current page context is not a DojirnaViewModel.
        /// </summary>
        static DojirnaViewModel Model(cAplikace AApp) => Assert.IsType<DojirnaViewModel>(AApp.Kontext);

        static Task<List<dbKontrolaPol>> Zaznamy() => SQLdatabase.Current.GetTableAsync<dbKontrolaPol>();

        [Fact]
        public async Task Otevreni_PresBednyDoDojirnySeZalohou()
        {
            // Opening Dojírna first shows the boxes dialog as a popup. The screen itself appears
            // only after the dialog is saved.
            using var oApp = new cAplikace().Spustit().StahnoutCiselniky().OtevritStaj("lhota").Run("do StahnoutZvirata", "do OtevritDetail Dojirna");
            Assert.IsType<dlgBedny>(oApp.Device.Popup);
            oApp.Run("do PridatBednu B1234", "scan B5678", "do Ulozit @popup");

            var oModel = Model(oApp);
            Assert.Equal(4, oModel.Zvirata.Count);
            Assert.Equal("B1234;B5678", Assert.Single(await SQLdatabase.Current.GetTableAsync<dbKontrola>()).Bedny);
            // After opening, the stable backup in the settings contains the stable number, which
            // is what allows the check to be resumed later.
            Assert.Contains("123456789", oApp.Na(() => App.Nastaveni.StajBackup));
        }

        [Fact]
        public void Otevreni_ZastaralySeznamABezBeden()
        {
            using var oApp = new cAplikace().Spustit().StahnoutCiselniky().OtevritStaj("lhota").Run("do StahnoutZvirata");
            // Moving DatumSync back six days makes the cow list older than the five-day limit in
            // the expected warning.
            oApp.Na(() => { oApp.Hlavni.OtevrenaStaj.DatumSync = DateTime.Today.AddDays(-6); return true; });

            oApp.Run("do OtevritDetail Dojirna");
            Assert.StartsWith("Seznam zvířat byl stažen před více než 5 dny", oApp.Dialog);
            // Saving the boxes dialog with no boxes is refused with a toast, and the app stays on
            // MainPage.
            oApp.Run("do Ano", "do Ulozit @popup");

            Assert.Contains("Nejsou načteny žádné bedny.", oApp.Toasty);
            Assert.IsType<MainPage>(oApp.Device.Page);
        }

        [Fact]
        public async Task VlozitZvire_KlavesySkenADialogUlozKontrolu()
        {
            using var oApp = Dojirna();
            // Typing collar number 1 and inserting places that cow in pen A of the first row.
            oApp.Run("key 1", "do VlozitZvire");
            var oKotec = Model(oApp).DojirnaData[0].KotecA;
            Assert.Equal(1, oKotec.Zvire.Obojek);

            // Selecting the pen opens the sample dialog. The scan becomes the sample vial, the
            // typed digits 215 become a yield of 21.5, and Enter saves the record.
            oApp.Run("do VybratKotec DojirnaData[0].KotecA", "scan 123456", "key 215", "key \\n");

            var oZaznam = Assert.Single(await Zaznamy());
            Assert.Equal((1, 1, 21.5, "123456", 1), (oZaznam.OboCislo, oZaznam.Vazba, oZaznam.Nadoj1, oZaznam.Vzorkovnice, oZaznam.Pozice));
            Assert.True(oKotec.JeKompletneZadana);
            // The Dojírna backup is JSON and holds the placed cow's collar.
            Assert.Contains("\"Obojek\":1", oApp.Na(() => App.Nastaveni.DojirnaBackup));
        }

        [Fact]
        public async Task Hledani_CisloBazenANoveZvire()
        {
            using var oApp = Dojirna();
            var oModel = Model(oApp);
            // After switching to search by number, typing 46 must match exactly one cow.
            oApp.Run("do ZmenTypHledani", "key 46");
            Assert.Equal(DojirnaViewModel.TypyHledani.Cislo, oModel.TypHledani);
            Assert.Equal("CZ000412346921", Assert.Single(oModel.HledaniData).Cislo);

            oApp.Run("do VlozitBazen");
            Assert.Equal("BAZEN", oModel.HledaniKod);

            // A number that is not in the list is shown as new, and inserting it creates a dbZvire
            // row marked H99 that also appears in the model's list.
            oApp.Run("set Hledani CZ000499999911");
            Assert.Equal("NOVÁ:", oModel.HledaniChyba);
            oApp.Run("do VlozitZvire");

            var oNova = Assert.Single(await SQLdatabase.Current.GetTableAsync<dbZvire>(x => x.Cislo == "CZ000499999911"));
            Assert.Equal("H99", oNova.NovaZmena);
            Assert.Contains(oModel.Zvirata, x => x.Cislo == "CZ000499999911");
            Assert.Equal("CZ000499999911", Assert.Single(await Zaznamy()).ZvireCislo);
        }

        [Fact]
        public async Task VlozitZvire_ZpracovanyZaznamSePtaAPrepise()
        {
            using var oApp = Dojirna();
            // A complete record is saved, and then the row is cleared, so the record stays in the
            // database.
            oApp.Run("key 1", "do VlozitZvire", "do VybratKotec DojirnaData[0].KotecA", "scan 123456", "key 215", "key \\n", "do VycistitRadu 1");
            Assert.Empty(Model(oApp).DojirnaData[0].Kotce);

            // Inserting the same cow again asks for confirmation because a sample was already
            // taken.
            oApp.Run("key 1", "do VlozitZvire");
            Assert.StartsWith("Vzorek již byl odebrán! Opravdu smazat předchozí záznam?", oApp.Dialog);
            oApp.Run("do Ano");

            // Confirming keeps a single record but clears its yield, sets its processing flag 1,
            // and writes one dbPrepisy row.
            var oZaznam = Assert.Single(await Zaznamy());
            Assert.Null(oZaznam.Nadoj1);
            Assert.True(oZaznam.GetZpracovani(1));
            Assert.Equal(1, await SQLdatabase.Current.GetRecordsCountAsync<dbPrepisy>());
        }

        [Fact]
        public void Rady_PocetKurzorTabACisteni()
        {
            using var oApp = Dojirna();
            var oModel = Model(oApp);
            // After the row change there are three rows. Tab moves to the next position, so
            // collars 1 and 2 end up in positions 1 and 2 of the first row.
            oApp.Run("do ZmenitRady", "key 1", "do VlozitZvire", "key \\t", "key 2", "do VlozitZvire", "do ZmenitKurzorRady");

            Assert.Equal(3, oModel.PocetRad);
            Assert.Equal(3, oModel.KurzorRady);
            Assert.Equal((1, 2), (oModel.DojirnaData[0].Kotce[1].Zvire.Obojek, oModel.DojirnaData[0].Kotce[2].Zvire.Obojek));
            oApp.Run("do VycistitRadu 2");
            // Clearing row 2 does not remove position 2 of the first row.
            Assert.True(oModel.DojirnaData[0].Kotce.ContainsKey(2));
        }

        [Fact]
        public async Task Dialog_BednaVJineKontroleSePresune()
        {
            using var oApp = new cAplikace().Spustit().StahnoutCiselniky();
            // Another stable's check already owns box B9999, so scanning it later has to move the
            // box.
            await SQLdatabase.Current.SaveRecordAsync(new dbKontrola { RefStaj = 234567891, Bedny = "B9999" });
            Dojirna(oApp).Run("key 1", "do VlozitZvire", "do VybratKotec DojirnaData[0].KotecA");
            Assert.Equal(1, Model(oApp).DialogModel.KontrolaPol.ID);

            oApp.Run("scan B9999");
            // Confirming the move takes the box from the other check and appends it after B1234 in
            // this one.
            Assert.Equal(DojirnaViewModel.cBednaVJineKontrole, oApp.Dialog);
            oApp.Run("do Ano");

            Assert.Equal("Bedna byla přidána.", Model(oApp).DialogMessage);
            var aKontroly = await SQLdatabase.Current.GetTableAsync<dbKontrola>();
            Assert.Equal("", aKontroly.Single(x => x.RefStaj == 234567891).Bedny);
            Assert.Equal("B1234;B9999", aKontroly.Single(x => x.RefStaj == 123456789).Bedny);
        }

        [Fact]
        public async Task Dialog_NadojVyrazeniOdebraniAOdchod()
        {
            using var oApp = Dojirna();
            var oModel = Model(oApp);
            // Three cows are placed, one in each of the first three rows.
            oApp.Run("key 1", "do VlozitZvire", "key 2", "do VlozitZvire", "key 3", "do VlozitZvire");

            oApp.Run("do VybratKotec DojirnaData[0].KotecA", "do DialogNadojClick");
            Assert.False(oModel.ZakazatNadoj);
            oApp.Run("do DialogExit");
            Assert.False(oModel.DialogVisible);

            // Excluding the cow with value 51 stores its yield as -51.
            oApp.Run("do VybratKotec DojirnaData[1].KotecA", "do DialogVyradit", "set Hodnota 51", "do Ano");
            // Removing a cow asks first, then deletes its record and leaves the pen empty.
            oApp.Run("do VybratKotec DojirnaData[2].KotecA", "do DialogOdebratZvire");
            Assert.Equal("Smazat záznam o sběru?", oApp.Dialog);
            oApp.Run("do Ano");

            var aZaznamy = await Zaznamy();
            Assert.Equal(-51, aZaznamy.Single(x => x.ZvireCislo == "CZ000412346921").Nadoj1);
            Assert.DoesNotContain(aZaznamy, x => x.OboCislo == 3);
            Assert.True(oModel.DojirnaData[2].KotecA.JePrazdneMisto);
        }

        [Fact]
        public async Task Dialog_VymazanyNadojPlatiJakoNula()
        {
            using var oApp = Dojirna().Run("key 1", "do VlozitZvire", "do VybratKotec DojirnaData[0].KotecA", "scan 123456", "key 215");
            // An empty yield field is read as 0 and shown again as "0,0", with a decimal comma.
            oApp.Na(() => Model(oApp).DialogNadojEdit.Text = "");
            Assert.Equal((0d, "0,0"), (Model(oApp).Nadoj, Model(oApp).DialogNadojEdit.Text));

            oApp.Run("key \\n");
            Assert.Equal(0, Assert.Single(await Zaznamy()).Nadoj1);
        }

        [Fact]
        public void Zavrit_NekompletniOdmitnePakSeZeptaAVymazeZalohy()
        {
            using var oApp = Dojirna().Run("key 1", "do VlozitZvire");

            // Back is refused while any placed cow lacks data. Once the record is complete, Zavrit
            // asks for confirmation.
            oApp.Run("back");
            Assert.Contains("Nebyly zadány všechny údaje v řadách, dojírnu nelze opustit!", oApp.Toasty);
            oApp.Run("do VybratKotec DojirnaData[0].KotecA", "scan 123456", "key 215", "key \\n", "do Zavrit");
            Assert.Equal("Opravdu opustit sběr dat?", oApp.Dialog);
            oApp.Run("do Ano");

            Assert.IsType<MainPage>(oApp.Device.Page);
            // Leaving with confirmation clears both the Dojírna backup and the stable backup.
            Assert.Null(oApp.Na(() => App.Nastaveni.DojirnaBackup));
            Assert.Null(oApp.Na(() => App.Nastaveni.StajBackup));
        }

        [Fact]
        public void Obnova_PoRestartuPokracujeVDojirne()
        {
            using var oApp = Dojirna().Run("key 1", "do VlozitZvire", "key \\t", "key 2", "do VlozitZvire");
            // Stopping the device and starting again without a server must rebuild the screen from
            // the saved backups alone.
            oApp.Device.Stop();

            oApp.Spustit(ABezServeru: true);
            Assert.StartsWith("Nalezena rozpracovaná kontrola stáje (123456789/Statek Horní Lhota)", oApp.Dialog);
            oApp.Run("do Ano");

            var oModel = Model(oApp);
            // Both cows return to their pens, and the first one keeps its saved record.
            Assert.Equal((1, 2), (oModel.DojirnaData[0].KotecA.Zvire.Obojek, oModel.DojirnaData[0].KotecB.Zvire.Obojek));
            Assert.NotNull(oModel.DojirnaData[0].KotecA.KontrolaPol);
        }

        [Fact]
        public async Task Bedny_ZadaniSkenChybyASmazani()
        {
            using var oApp = new cAplikace().Spustit().StahnoutCiselniky().OtevritStaj("lhota");
            // Lower-case b1234 is stored as B1234. Adding B1234 again does not create a second
            // entry, and X1 is refused as an invalid code.
            oApp.Run("do OtevritDetail dlgBedny", "do PridatBednu b1234", "scan B5678", "do PridatBednu B1234", "do PridatBednu X1");
            var oModel = Assert.IsType<BednyViewModel>(oApp.Kontext);
            Assert.Equal("Chybný kód bedny (X1)!", oModel.ErrorMsg);
            Assert.Equal(["B1234", "B5678"], oModel.Bedny);

            // Deleting B5678 asks for confirmation, and after saving only B1234 remains.
            oApp.Run("set Vyber B5678", "do Smazat", "do Ano", "do Ulozit @popup");

            Assert.Equal("B1234", Assert.Single(await SQLdatabase.Current.GetTableAsync<dbKontrola>()).Bedny);
        }

        [Fact]
        public async Task Bedny_KodObsazenyVDelsimKodu()
        {
            using var oApp = new cAplikace().Spustit().StahnoutCiselniky().OtevritStaj("lhota");
            // B1234 is accepted even though it is part of B12345, because only an equal code
            // counts as a duplicate.
            oApp.Run("do OtevritDetail dlgBedny", "do PridatBednu B12345", "do PridatBednu B1234", "do Ulozit @popup");

            Assert.Equal("B12345;B1234", Assert.Single(await SQLdatabase.Current.GetTableAsync<dbKontrola>()).Bedny);
        }
    }
}
