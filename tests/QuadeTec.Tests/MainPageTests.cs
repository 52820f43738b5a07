/*
 * Drives the main page through the test harness. Each test starts the app, usually downloads the
 * lists and opens a stable, runs scripted "do", "set" and "back" commands, then checks dialogs,
 * toasts, the main view model and the rows left in the database. Several tests stop the device and
 * start it again with ABezServeru, so that the second start meets the settings, database file or
 * records left by the first. In these tests "lhota" opens stable 123456789 and "dolni" finds
 * stable 234567891, the two numbers the seeded records use.
 */
using QuadeTec.Model;

namespace QuadeTec.Tests
{
    /// <summary> The main page: start, choosing a stable, its cows, the check's settings, closing and opening, the end </summary>
    public class MainPageTests
    {
        [Fact]
        public async Task Start_MazeStareStazeneKontrolyANabidneRozpracovanouDojirnu()
        {
            // The using disposes the harness when the test ends, so every test starts from a new
            // device folder.
            using var oApp = new cAplikace().Spustit();
            // Two old checks, 15 and 3 days old. Only the second one survives, which shows that
            // declining the offer removes just the check of the stable named in the backup.
            await SQLdatabase.Current.SaveRecordAsync(new dbKontrola { RefStaj = 123456789, JeStaraKontrola = true, DatumKontroly = DateTime.Today.AddDays(-15) });
            await SQLdatabase.Current.SaveRecordAsync(new dbKontrola { RefStaj = 234567891, JeStaraKontrola = true, DatumKontroly = DateTime.Today.AddDays(-3) });
            // Writes the backup settings and saves them before the device stops, so the next start
            // finds a check in progress for stable 123456789.
            oApp.Na(async () => { App.Nastaveni.DojirnaBackup = "[]"; App.Nastaveni.StajBackup = "{\"ID\":123456789}"; return await App.Nastaveni.SaveAsync(); });
            oApp.Device.Stop();

            // The second start runs without the server on the same device folder, so it reads the
            // saved settings and database.
            oApp.Spustit(ABezServeru: true);
            Assert.StartsWith("Nalezena rozpracovaná kontrola stáje (123456789", oApp.Dialog);
            oApp.Run("do Ne");

            Assert.Null(oApp.Na(() => App.Nastaveni.DojirnaBackup));
            // Only the 3-day-old check of 234567891 is left after answering "Ne".
            Assert.Equal([234567891L], (await SQLdatabase.Current.GetTableAsync<dbKontrola>()).Select(x => x.RefStaj));
            Assert.False(oApp.Hlavni.JeOtevrenaStaj);
        }

        [Fact]
        public void Start_PoskozenaDatabazeSeObnoviZeZalohy()
        {
            // Waits for the backup so that it exists before the database file is damaged.
            using var oApp = new cAplikace().Spustit().StahnoutCiselniky().PockatNaZalohu();
            // Goes through Konfigurace, entering the value and confirming, to make a backup, then
            // returns.
            oApp.Run("do OtevritDetail Konfigurace", "set Hodnota quadetec", "do Ano", "do Backup", "back");
            oApp.Device.Stop();
            var aData = File.ReadAllBytes(Path.Combine(oApp.DeviceDir, "files", Constants.cDatabaseFilename));
            // Seed 1 gives the same bytes every run. The first 100 bytes of the file are kept, and
            // everything after them is overwritten.
            new Random(1).NextBytes(aData.AsSpan(100));
            File.WriteAllBytes(Path.Combine(oApp.DeviceDir, "files", Constants.cDatabaseFilename), aData);

            oApp.Spustit(ABezServeru: true);
            Assert.StartsWith("Interní databáze je poškozená", oApp.Dialog);
            oApp.Run("do Ano");
            Assert.StartsWith("Pokusit se obnovit data ze zálohy", oApp.Dialog);
            // Two dialogs in a row: the first reports the damage and the second offers the restore
            // from the backup.
            oApp.Run("do Ano");

            // The 5 stables downloaded before the backup come back from it.
            Assert.Equal(5, oApp.Na(() => SQLdatabase.Current.GetRecordsCountAsync<dbStaj>()));
            Assert.NotNull(oApp.Na(() => App.Comm));
        }

        [Fact]
        public void VyberStaje_OtevreStajSeZviraty()
        {
            // Cows are downloaded for lhota before the dialog filter switches the open stable to
            // dolni.
            using var oApp = new cAplikace().Spustit().StahnoutCiselniky().OtevritStaj("lhota").Run("do StahnoutZvirata");
            oApp.Run("do OtevritDetail dlgVyberStaj", "set Filter dolni");

            var oModel = oApp.Hlavni;
            Assert.Equal("234567891", oModel.OtevrenaStajCislo);
            Assert.Equal(234567891, oModel.Kontrola.RefStaj);
            // dolni has no downloaded cows.
            Assert.Equal(0, oModel.ZvirataCount);
            oApp.OtevritStaj("lhota");
            // Reopening lhota shows its 4 stored cows, 3 of them with a collar, so downloaded cows
            // stay with their stable.
            Assert.Equal((4, 3), (oApp.Hlavni.ZvirataCount, oApp.Hlavni.ObojkyCount));
        }

        [Fact]
        public void VyberStaje_SpojenaStajVyzadujePripraveneDilciStaje()
        {
            using var oApp = new cAplikace().Spustit().StahnoutCiselniky();
            // Tab 2 lists the joined stables, and choosing the first one is refused until its part
            // stables are ready.
            oApp.Run("do OtevritDetail dlgVyberStaj", "set VybranaZalozka 2", "do Vybrat Staje[0]");

            // The cast with "as" gives null for any other popup, and the assert then fails.
            Assert.StartsWith("Před otevřením spojených stájí", (oApp.Device.Popup as QuadeTec.Pages.dlgCustomDialog)?.Text);
            oApp.Run("do Ano", "back");
            Assert.False(oApp.Hlavni.JeOtevrenaStaj);
        }

        [Fact]
        public async Task StahnoutZvirata_UlozKravyStajeSDatemSynchronizace()
        {
            using var oApp = new cAplikace().Spustit().StahnoutCiselniky().OtevritStaj("lhota");
            oApp.Run("do StahnoutZvirata");

            var aKravy = await SQLdatabase.Current.GetTableAsync<dbZvire>(x => x.RefStaj == 123456789);
            Assert.Equal(4, aKravy.Count);
            Assert.Contains(aKravy, x => x.Cislo == "CZ000412345911" && x.Obojek == 1);
            // The stable row records the download date as today.
            Assert.Equal(DateTime.Today, (await SQLdatabase.Current.GetRecordAsync<dbStaj>(123456789)).DatumSync?.Date);
        }

        [Fact]
        public async Task StahnoutZvirata_BezOtevreneStajeNicNestahne()
        {
            using var oApp = new cAplikace().Spustit().StahnoutCiselniky();
            // Calls the command directly while no stable is open; no cow rows may be written.
            await oApp.Device.OnMain(() => oApp.Hlavni.StahnoutZvirataCommand.ExecuteAsync(null));

            Assert.Equal(0, await SQLdatabase.Current.GetRecordsCountAsync<dbZvire>());
        }

        [Fact]
        public async Task StahnoutZvirata_SeZaznamyKontrolySePtaASlouci()
        {
            using var oApp = new cAplikace().Spustit().StahnoutCiselniky().OtevritStaj("lhota").Run("do StahnoutZvirata");
            // A check row and a cow row for a cow that the server does not send, saved before
            // reopening so the next download finds a check in progress.
            await SQLdatabase.Current.SaveRecordAsync(new dbKontrolaPol { RefStaj = 123456789, ZvireCislo = "CZ000499999911", Nadoj1 = 20 });
            await SQLdatabase.Current.SaveRecordAsync(new dbZvire { Cislo = "CZ000499999911", RefStaj = 123456789 });
            oApp.OtevritStaj("lhota");

            oApp.Run("do StahnoutZvirata");
            // The dialog counts the 1 check row.
            Assert.StartsWith("Rozpracovaná kontrola obsahuje několik záznamů (1)", oApp.Dialog);
            oApp.Run("do Ano");

            Assert.Equal(1, await SQLdatabase.Current.GetRecordsCountAsync<dbKontrolaPol>());
            // The 4 downloaded cows plus the added one make 5; answering "Ano" keeps the check row
            // and merges its cow.
            Assert.Equal(5, await SQLdatabase.Current.GetRecordsCountAsync<dbZvire>("RefStaj = 123456789"));
        }

        [Fact]
        public async Task DenniDobaAInterval_UlozKontrolu()
        {
            using var oApp = new cAplikace().Spustit().StahnoutCiselniky().OtevritStaj("lhota");
            // Each "set" goes straight to the check, with no save command.
            oApp.Run("set DenniDoba 2", "set Interval 6", "set PoradiVzorku 2", "set BezVzorku true");

            // Exactly one check row exists, and it already holds DD 2 and interval 6.
            var oKontrola = Assert.Single(await SQLdatabase.Current.GetTableAsync<dbKontrola>());
            Assert.Equal((2, 6), (oKontrola.DenniDoba, oKontrola.Interval));
            // With DD 2 the offered intervals are 5 to 8.
            Assert.Equal([5, 6, 7, 8], oApp.Hlavni.IntervalValues);
            Assert.False(oApp.Hlavni.BezNadojuEnabled);
            Assert.True(oApp.Hlavni.Vz2);
        }

        [Fact]
        public async Task Uzavrit_SDatemKontroly()
        {
            // DD and interval are filled so that closing is allowed.
            using var oApp = new cAplikace().Spustit().StahnoutCiselniky().OtevritStaj("lhota").Run("set DenniDoba 2", "set Interval 6");

            oApp.Run("do UzavritOtevrit");
            // A warning comes first and must be confirmed before the date is asked.
            Assert.StartsWith("V kontrole užitkovosti zřejmě nejsou", oApp.Dialog);
            oApp.Run("do Ano");
            Assert.Equal("Zadejte datum kontroly", oApp.Dialog);
            // The date dialog is prefilled with today as dd.MM.yyyy.
            Assert.Equal(DateTime.Today.ToString("dd.MM.yyyy"), ((QuadeTec.Pages.dlgCustomDialog)oApp.Device.Popup).Hodnota);
            // The date is set to two days ago; the first "Ano" confirms the date and the second
            // answers one more confirmation.
            oApp.Run($"set Hodnota {DateTime.Today.AddDays(-2):dd.MM.yyyy}", "do Ano", "do Ano");

            var oKontrola = Assert.Single(await SQLdatabase.Current.GetTableAsync<dbKontrola>());
            Assert.True(oKontrola.Uzavreno);
            Assert.Equal(DateTime.Today.AddDays(-2), oKontrola.DatumKontroly);
            // After closing, the same button offers opening.
            Assert.Equal("Otevřít", oApp.Hlavni.UzavritOtevritText);
        }

        [Fact]
        public async Task Uzavrit_PravidlaDataAKombinace()
        {
            using var oApp = new cAplikace().Spustit().StahnoutCiselniky().OtevritStaj("lhota");

            oApp.Run("do UzavritOtevrit");
            // Without a DD/INT combination, closing stops at a toast.
            Assert.Contains("Není vyplněna povolená kombinace DD/INT, stáj nelze uzavřít!", oApp.Toasty);

            // A date one day ahead is refused.
            oApp.Run("set DenniDoba 2", "set Interval 6", "do UzavritOtevrit", "do Ano", $"set Hodnota {DateTime.Today.AddDays(1):dd.MM.yyyy}", "do Ano");
            Assert.Contains("Datum kontroly nemůže být v budoucnosti!", oApp.Toasty);
            // 41 days back is refused because the limit is 40.
            oApp.Run($"set Hodnota {DateTime.Today.AddDays(-41):dd.MM.yyyy}", "do Ano");
            Assert.Contains("Datum kontroly nemůže být starší než 40 dnů!", oApp.Toasty);
            oApp.Run($"set Hodnota {DateTime.Today.AddDays(-25):dd.MM.yyyy}", "do Ano");
            // 25 days back is past 20 days, so it only warns and can be confirmed.
            Assert.StartsWith("Datum kontroly je STARŠÍ než 20 dnů", oApp.Dialog);
            oApp.Run("do Ano", "do Ano");

            Assert.True(Assert.Single(await SQLdatabase.Current.GetTableAsync<dbKontrola>()).Uzavreno);
        }

        [Fact]
        public async Task Otevrit_StaraKontrolaStarsiNez20DniNelze()
        {
            using var oApp = new cAplikace().Spustit().StahnoutCiselniky();
            // Save order gives the two checks ids 1 and 2, which the reads further down depend on.
            await SQLdatabase.Current.SaveRecordAsync(new dbKontrola { RefStaj = 123456789, Uzavreno = true, JeStaraKontrola = true, DatumKontroly = DateTime.Today.AddDays(-21) });
            await SQLdatabase.Current.SaveRecordAsync(new dbKontrola { RefStaj = 234567891, Uzavreno = true, JeStaraKontrola = true, DatumKontroly = DateTime.Today.AddDays(-5) });
            oApp.OtevritStaj("dolni").Run("do UzavritOtevrit");
            Assert.StartsWith("Opravdu OTEVŘÍT STAROU KU?", oApp.Dialog);
            // A 5-day-old closed check opens after two confirmations.
            oApp.Run("do Ano", "do Ano");

            oApp.OtevritStaj("lhota").Run("do UzavritOtevrit");
            // A 21-day-old check is refused.
            Assert.Contains("Kontrola je starší než 20 dní a nelze ji otevřít!", oApp.Toasty);

            var oKontrola = await SQLdatabase.Current.GetRecordAsync<dbKontrola>(2);
            // The reopened check is no longer closed and no longer marked old.
            Assert.False(oKontrola.Uzavreno || oKontrola.JeStaraKontrola);
            Assert.True((await SQLdatabase.Current.GetRecordAsync<dbKontrola>(1)).Uzavreno);
        }

        [Fact]
        public void Konec_ZeptaSeAUkonci()
        {
            using var oApp = new cAplikace().Spustit(ABezServeru: true);

            oApp.Run("back");
            Assert.Equal("Opravdu chcete ukončit aplikaci?", oApp.Dialog);
            // "Ne" keeps the app running; the Konec command followed by "Ano" quits it.
            oApp.Run("do Ne", "do Konec", "do Ano");

            // Quitted completes only when the app quits.
            Assert.True(oApp.Device.Quitted.IsCompleted);
        }
    }
}
