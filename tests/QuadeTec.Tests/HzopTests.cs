/*
 * Tests the HZOP list end to end through the scripted cAplikace harness: rows downloaded from the
 * server, rows read from a fixed-width text file, new rows entered step by step, rows edited,
 * deleted and approved, and the transfer of approved changes into the stable's cows. Each test
 * starts from Hzop(), which opens stable "lhota", downloads its animals and opens the HZOP detail.
 * It then drives the page with Run steps and checks the dbHzop table through Radky(), the view
 * model, toasts and dialogs. Every check goes through the shared SQLdatabase.Current, so
 * assertions see exactly what the page wrote.
 */
using QuadeTec.Model;
using QuadeTec.Pages;
using QuadeTec.ViewModel;

namespace QuadeTec.Tests
{
    /// <summary> HZOP: loading from the server or a file, entering, editing, deleting, approving, and the transfer into the cows </summary>
    public class HzopTests
    {
        /// <summary>
        /// Every test starts from this chain: start, download code lists, open stable "lhota",
        /// download its animals and only then open the HZOP detail, so the cows exist before any
        /// HZOP row refers to them.
        /// </summary>
        static cAplikace Hzop() => new cAplikace().Spustit().StahnoutCiselniky().OtevritStaj("lhota").Run("do StahnoutZvirata", "do OtevritDetail HZOP");

        /// <summary>
        /// Fails the test unless the current context is the HZOP view model, so later property
        /// checks never run against another page.
        /// </summary>
        static HzopViewModel Model(cAplikace AApp) => Assert.IsType<HzopViewModel>(AApp.Kontext);

        /// <summary>
        /// Reads the whole dbHzop table with no stable filter, so the counts asserted below include
        /// every stored row.
        /// </summary>
        static Task<List<dbHzop>> Radky() => SQLdatabase.Current.GetTableAsync<dbHzop>();

        /// <summary> A line of the HZOP file: stable, cow, change, calving date, girth, sex, course, calf (54 characters) </summary>
        static string Radek(string AStaj, string AKrava, int AZmena, string ADatum, string APohlavi, string APrubeh, string ATele) =>
            $"{AStaj,-10}{AKrava,-14}  {AZmena:D2}{ADatum}000{APohlavi}{APrubeh}  {ATele,-12}";

        /// <summary>
        /// Downloading for "lhota" must fill the list with exactly the two server cows, in this
        /// order, and leave every stored row waiting for approval.
        /// </summary>
        [Fact]
        public async Task StahnoutData_RadkyStajeZeServeru()
        {
            using var oApp = Hzop().Run("do StahnoutData");

            var oModel = Model(oApp);
            Assert.Equal(["CZ000412345911", "CZ000412348941"], oModel.Data.Select(x => x.ZvireCislo));
            Assert.All(await Radky(), x => Assert.Equal(StavHzop.Ceka, x.Stav));
            // DatumNacteni may be null, so its date is compared through ?. and a missing load time
            // fails the equality rather than throwing.
            Assert.Equal(DateTime.Today, oModel.DatumNacteni?.Date);
        }

        /// <summary>
        /// An empty server answer must raise a toast and switch the page into its no-data view
        /// instead of leaving a blank list.
        /// </summary>
        [Fact]
        public void StahnoutData_PrazdnaOdpovedAZnovunacteni()
        {
            using var oApp = new cAplikace().Spustit().StahnoutCiselniky();
            // The empty JSON array is written into the server folder before the stable is opened,
            // so the following StahnoutData receives a valid but empty response for stable
            // 234567891.
            File.WriteAllText(Path.Combine(oApp.ServerDir, "skot", "hzop", "234567891.json"), "[]");
            oApp.OtevritStaj("dolni").Run("do OtevritDetail HZOP", "do StahnoutData");

            Assert.Contains("Server nevrátil žádná data!", oApp.Toasty);
            Assert.True(Model(oApp).ZobrazitBezDat);
        }

        [Fact]
        public async Task NahratData_SouborRadkuTetoStaje()
        {
            using var oApp = Hzop();
            string sSoubor = Path.Combine(oApp.Slozka, "hzop.txt");
            // The file mixes two valid lines with a too-short line in the middle; the later
            // assertions expect only changes 31 and 51, so the short line must be skipped without
            // stopping the import.
            File.WriteAllLines(sSoubor, [Radek("123456789", "CZ000412347931", 31, "010325", "02", "1", "000412399911"), "kratky radek",
                Radek("123456789", "CZ000412348941", 51, "      ", "00", "0", "")]);
            // A second file names stable 234567891 while stable 123456789 is open, so importing it
            // must be refused.
            File.WriteAllLines(Path.Combine(oApp.Slozka, "jina.txt"), [Radek("234567891", "CZ000412347931", 31, "010325", "02", "1", "")]);

            // Each import is confirmed with Ano before the file is picked. The refused file runs
            // first, so the accepted import afterwards proves that the refusal left the page
            // usable.
            oApp.Run("do NahratData", "do Ano", $"pick {Path.Combine(oApp.Slozka, "jina.txt")}");
            Assert.Contains("Soubor HZOP je určen pro jinou stáj!", oApp.Toasty);
            oApp.Run("do NahratData", "do Ano", $"pick {sSoubor}");

            // Ordering by change code keeps the index stable: row 0 is change 31 and row 1 is
            // change 51, whatever order the file or table returns.
            var aRadky = (await Radky()).OrderBy(x => x.Zmena).ToList();
            Assert.Equal([31, 51], aRadky.Select(x => x.Zmena));
            // Traces the first line: "010325" is read as day, month and two-digit year, "02"
            // becomes sex 2, "1" becomes course 1 and the 12-character calf field keeps its
            // leading zeros.
            Assert.Equal((new DateTime(2025, 3, 1), 2, 1, "000412399911"), (aRadky[0].DatOteleni, aRadky[0].Pohlavi, aRadky[0].Prubeh, aRadky[0].TeleCislo));
            Assert.All(aRadky, x => Assert.Equal(StavHzop.Ceka, x.Stav));
        }

        /// <summary>
        /// Walks the new-row dialog through its five steps, indexed 0 to 4 in Potvrdit, checking
        /// the validation message at each bad input before saving.
        /// </summary>
        [Fact]
        public async Task UpravitNovy_KrokyZadaniAUlozeni()
        {
            using var oApp = Hzop().Run("do UpravitNovy");
            var oDialog = Assert.IsType<cHzopDetailViewModel>(oApp.Kontext);
            // The dialog opens with the prompt for the first step already in ErrMessage.
            Assert.Equal("Zadejte kód změny", oDialog.ErrMessage);

            // The bare number 412347931 is completed to CZ000412347931 when step 1 is confirmed,
            // as the following assertion shows.
            oApp.Run("set Zmena 31", "do Potvrdit 0", "set Zvire 412347931", "do Potvrdit 1");
            Assert.Equal("CZ000412347931", oDialog.Zvire);
            // The date is typed as ddMMyy, and tomorrow's date is rejected at step 2.
            oApp.Run($"set Datum {DateTime.Today.AddDays(1):ddMMyy}", "do Potvrdit 2");
            Assert.Equal("Datum otelení nesmí být v budoucnosti!", oDialog.ErrMessage);
            // Sex code 5 is rejected at step 3, so the dialog stays on that step until a valid
            // code is entered.
            oApp.Run("set Datum 010325", "do Potvrdit 2", "set Pohlavi 5", "do Potvrdit 3");
            Assert.Equal("Chybný kód pohlaví!", oDialog.ErrMessage);
            oApp.Run("set Pohlavi 2", "do Potvrdit 3", "set Prubeh 1", "do Potvrdit 4", "do Ulozit");

            var oRadek = Assert.Single(await Radky());
            Assert.Equal(("CZ000412347931", 31, new DateTime(2025, 3, 1), 2, 1), (oRadek.ZvireCislo, oRadek.Zmena, oRadek.DatOteleni, oRadek.Pohlavi, oRadek.Prubeh));
            // After Ulozit the dialog popup is closed, and exactly one row with the entered values
            // is stored.
            Assert.Null(oApp.Device.Popup);
        }

        [Fact]
        public async Task UpravitExistujici_ZmenaAOdebrani()
        {
            // Opens the first downloaded row, changes only its change code to 32 and saves;
            // afterwards both stored rows must read 32.
            using var oApp = Hzop().Run("do StahnoutData", "do UpravitNovy Data[0]", "do EditovatZmenu", "set Zmena 32", "do Potvrdit 0", "do Ulozit");
            Assert.Equal([32, 32], (await Radky()).Select(x => x.Zmena));

            // Removing asks for confirmation first; the row is deleted only after Ano, from both
            // the table and the page's Data list.
            oApp.Run("do UpravitNovy Data[0]", "do Odebrat");
            Assert.Equal("Opravdu odebrat HZOP?", oApp.Dialog);
            oApp.Run("do Ano");

            Assert.Single(await Radky());
            Assert.Single(Model(oApp).Data);
        }

        /// <summary>
        /// Approving a row must mark it Ok and also rewrite its course, here from 7 to 9.
        /// </summary>
        [Fact]
        public async Task Odsouhlasit_PotvrdiRadekAOpraviPrubeh()
        {
            using var oApp = Hzop().Run("do StahnoutData");
            // The row is altered directly in SQL behind the page, so the page is left with back
            // and reopened to show the rows as now stored before approval.
            await SQLdatabase.Current.ExecuteQueryAsync("update HZOP set Zmena = 20, Prubeh = 7 where ZvireCislo = 'CZ000412345911'");
            oApp.Run("back", "do OtevritDetail HZOP");

            oApp.Run("do Odsouhlasit Data[0]");

            var oRadek = (await Radky()).Single(x => x.ZvireCislo == "CZ000412345911");
            Assert.Equal((StavHzop.Ok, 9), (oRadek.Stav, oRadek.Prubeh));
        }

        /// <summary>
        /// Transfer must apply only rows in state Ok: change 51 and change 20 reach their cows,
        /// while the Ceka row for CZ000412348941 leaves its cow's NovaZmena null.
        /// </summary>
        [Fact]
        public async Task PrenosHzop_ZmenyDoKravObojkyALaktace()
        {
            using var oApp = Hzop();
            // A check record on collar 2 with Vazba 1 and no cow number, set up to see how a
            // change-51 transfer affects existing check records.
            await new dbKontrolaPol { RefStaj = 123456789, OboCislo = 2, Vazba = 1, Nadoj1 = 20 }.SaveAsync();
            await SQLdatabase.Current.SaveRecordAsync(new dbHzop(123456789) { ZvireCislo = "CZ000412346921", Zmena = 51, Stav = StavHzop.Ok });
            await SQLdatabase.Current.SaveRecordAsync(new dbHzop(123456789) { ZvireCislo = "CZ000412347931", Zmena = 20, Stav = StavHzop.Ok });
            await SQLdatabase.Current.SaveRecordAsync(new dbHzop(123456789) { ZvireCislo = "CZ000412348941", Zmena = 31, Stav = StavHzop.Ceka });
            // back returns from the HZOP detail to the page that offers PrenosHzop, which then
            // asks for confirmation.
            oApp.Run("back", "do PrenosHzop", "do Ano");

            var aKravy = await SQLdatabase.Current.GetTableAsync<dbZvire>(x => x.RefStaj == 123456789);
            var oVyrazena = aKravy.Single(x => x.Cislo == "CZ000412346921");
            // The change-51 cow gets NovaZmena "H51" and loses its collar.
            Assert.Equal(("H51", (int?)null), (oVyrazena.NovaZmena, oVyrazena.Obojek));
            var oZaznam = Assert.Single(await SQLdatabase.Current.GetTableAsync<dbKontrolaPol>());
            // The collar-2 check record now carries that cow's number, with Vazba cleared to 0.
            Assert.Equal((0, "CZ000412346921"), (oZaznam.Vazba, oZaznam.ZvireCislo));
            var oOtelena = aKravy.Single(x => x.Cislo == "CZ000412347931");
            // The change-20 cow gets NovaZmena "H20", and its lactation days and last yield are
            // cleared to null.
            Assert.Equal(("H20", (int?)null, (double?)null), (oOtelena.NovaZmena, oOtelena.LaktacniDny, oOtelena.PosledniNadoj));
            Assert.Null(aKravy.Single(x => x.Cislo == "CZ000412348941").NovaZmena);
            // A successful transfer also stamps the stable's DatumImportZHOP with today's date.
            Assert.Equal(DateTime.Today, (await SQLdatabase.Current.GetRecordAsync<dbStaj>(123456789)).DatumImportZHOP?.Date);
        }
    }
}
