/*
 * Tests the dlgSvoz actions on the SvozViewModel screens: unloading and loading boxes, ordering a
 * collection, and the overview of ordered collections. The Svoz helper opens the popup and picks
 * an action. "scan", "key" and "set" feed input, and results are read from the dbSvozPozadavky
 * rows, the toasts and the server's pozadavky.json. The rows show type 0 for unloading at a place,
 * 1 for loading without a place and 2 for an ordered collection with a date.
 */
using QuadeTec.Model;
using QuadeTec.Pages;
using QuadeTec.ViewModel;

namespace QuadeTec.Tests
{
    /// <summary> Svoz: handing over and loading boxes, ordering a collection, the orders on the server </summary>
    public class SvozTests
    {
        /// <summary> Collection places downloaded, dlgSvoz answered with AAkce </summary>
        static cAplikace Svoz(string AAkce, cAplikace AApp = null) => (AApp ?? new cAplikace().Spustit().StahnoutCiselniky()).Run("do OtevritDetail dlgSvoz", $"do Akce {AAkce}");

        static SvozViewModel Model(cAplikace AApp) => Assert.IsType<SvozViewModel>(AApp.Kontext);

        static Task<List<dbSvozPozadavky>> Pozadavky() => SQLdatabase.Current.GetTableAsync<dbSvozPozadavky>();

        /// <summary>
        /// Days from today as d.M.yyyy, the text that "set Datum" takes.
        /// </summary>
        static string Datum(int ADny) => DateTime.Today.AddDays(ADny).ToString("d.M.yyyy");

        [Fact]
        public async Task Vylozit_MistoSkenemBednyKlavesamiASkenem()
        {
            using var oApp = Svoz("BednyVylozit");
            // Keyed characters become a box only when the newline key ends them.
            oApp.Run("key B1234", "scan SM01", "key B1234", "key \\n", "scan B5678");
            // The screen counts 2 boxes.
            Assert.Equal(2, Model(oApp).PocetZaznamu);

            // "back" leaves the screen with the rows saved and dlgSvoz still shown over the main
            // page.
            oApp.Run("back");

            Assert.IsType<MainPage>(oApp.Device.Page);
            Assert.IsType<dlgSvoz>(oApp.Device.Popup);
            var aRadky = await Pozadavky();
            Assert.Equal(["B1234", "B5678"], aRadky.Select(x => x.CisloBedny).Order());
            Assert.All(aRadky, x => Assert.Equal((0, "SM01"), (x.TypPozadavku, x.CisloMista)));
        }

        [Fact]
        public async Task Nalozit_BednyBezMista()
        {
            using var oApp = Svoz("BednyNalozit");
            Assert.True(Model(oApp).PovolitEditaci);
            // A scanned box and a box entered by hand both get added.
            oApp.Run("scan B1234", "set Bedna B2222", "do Pridat");

            var aRadky = await Pozadavky();
            Assert.Equal(["B1234", "B2222"], aRadky.Select(x => x.CisloBedny).Order());
            // Loaded boxes are saved as type 1 with no place.
            Assert.All(aRadky, x => Assert.Equal((1, null), (x.TypPozadavku, x.CisloMista)));
        }

        [Fact]
        public async Task Objednat_MistoZVyberuADatum()
        {
            using var oApp = Svoz("SvozyObjednat").Run("do VybratMisto");
            var oVyber = Assert.IsType<dlgCustomVyber>(oApp.Device.Popup);
            // The picker lists the 5 downloaded places.
            Assert.Equal(("Svozové místo", 5), (oVyber.Title, oVyber.Data.Count));
            oApp.Run("set Filter SM02", "do ConfirmSearch", $"set Datum {Datum(7)}", "do Pridat");

            var oRadek = Assert.Single(await Pozadavky());
            // The order is saved as type 2 with the place, no box and a date 7 days ahead.
            Assert.Equal((2, "SM02", null, DateTime.Today.AddDays(7)), (oRadek.TypPozadavku, oRadek.CisloMista, oRadek.CisloBedny, oRadek.DatumPozadavku));
        }

        [Fact]
        public async Task Prehled_OdeslanaObjednavkaSeZrusiNaServeru()
        {
            using var oApp = new cAplikace().Spustit().StahnoutCiselniky();
            // The order is sent through Synchronizace, so the server holds it before the overview
            // opens.
            await SQLdatabase.Current.SaveRecordAsync(new dbSvozPozadavky("SM02", DateTime.Today.AddDays(7)));
            oApp.Run("do OtevritDetail Synchronizace", "do Akce Odeslat", "back");
            Svoz("SvozyPrehled", oApp);
            var oModel = Model(oApp);
            // SM01 is already on the server, and SM02 is the order sent here.
            Assert.Equal(["SM01", "SM02"], oModel.Svoz.Select(x => x.CisloMista).Order());
            Assert.Equal("Sběrné místo Zelená Hora", oModel.Svoz.Single(x => x.CisloMista == "SM02").PopisMista);

            // FindIndex is used because the order of the list is not fixed.
            oApp.Run($"do Vyradit Svoz[{oModel.Svoz.ToList().FindIndex(x => x.CisloMista == "SM02")}]");
            Assert.Equal($"Opravdu zrušit svoz z 'Sběrné místo Zelená Hora' na {DateTime.Today.AddDays(7):dd.MM.yyyy}?", oApp.Dialog);
            oApp.Run("do Ano");

            Assert.Equal("SM01", Assert.Single(oModel.Svoz).CisloMista);
            // Cancelling removes the order from the server's file.
            Assert.DoesNotContain("SM02", File.ReadAllText(Path.Combine(oApp.ServerDir, "pozadavky.json")));
        }

        [Fact]
        public async Task Pridat_NeznameMistoAChybyBedny()
        {
            using var oApp = new cAplikace().Spustit().StahnoutCiselniky();
            // B5678 already lies at SM01.
            await SQLdatabase.Current.SaveRecordAsync(new dbSvozPozadavky("B5678", "SM01"));
            Svoz("BednyVylozit", oApp).Run("scan XX99");
            // The unknown place XX99 is not selected.
            Assert.Null(Model(oApp).VybraneMisto);

            // SM02 is chosen, then a bad code, a new box, the same box again, and the box placed
            // at SM01.
            oApp.Run("scan SM02", "scan X12", "scan B1234", "scan B1234", "scan B5678");

            // Each refusal gives one toast, in order.
            Assert.Equal(["Chybný kód bedny!", "Bedna již byla načtena!", "Bedna je již vložena na jiné umístění (SM01)!"], oApp.Toasty);
            Assert.Equal(["B1234"], Model(oApp).Svoz.Select(x => x.CisloBedny));
            // Only the seeded row and B1234 are saved.
            Assert.Equal(2, (await Pozadavky()).Count);
        }

        [Fact]
        public async Task Pridat_DatumVMinulostiANaDenJenJeden()
        {
            // Yesterday is refused, today is added, and a second order for today is refused.
            using var oApp = Svoz("SvozyObjednat").Run("scan SM01", $"set Datum {Datum(-1)}", "do Pridat", $"set Datum {Datum(0)}", "do Pridat", "do Pridat");

            Assert.Equal(["Datum nemůže být v minulosti!", "Na tento den již existuje požadavek!"], oApp.Toasty);
            Assert.Equal(DateTime.Today, Assert.Single(await Pozadavky()).DatumPozadavku);
        }

        [Fact]
        public async Task LoadData_PozadavkyDruhuAMista()
        {
            using var oApp = new cAplikace().Spustit().StahnoutCiselniky();
            // One box at SM01, one at SM02, one box with no place, and one order at SM02 for
            // today.
            await SQLdatabase.Current.SaveAllAsync(new List<dbSvozPozadavky> { new("B1111", "SM01"), new("B2222", "SM02"), new("B3333"), new("SM02", DateTime.Today) }, true);

            Svoz("BednyVylozit", oApp).Run("scan SM02");
            // Unloading at SM02 shows only the box placed there.
            Assert.Equal(["B2222"], Model(oApp).Svoz.Select(x => x.CisloBedny));
            oApp.Run("back", "do Akce BednyNalozit");
            // Loading shows only the box without a place.
            Assert.Equal(["B3333"], Model(oApp).Svoz.Select(x => x.CisloBedny));

            oApp.Run("back", "do Akce", "do OtevritDetail Synchronizace", "do Akce DetailBedny");
            // The Synchronizace box detail shows all 4 rows and allows no editing.
            Assert.Equal((4, false), (Model(oApp).PocetZaznamu, Model(oApp).PovolitEditaci));
        }

        [Fact]
        public async Task Vyradit_LokalniPoPotvrzeni()
        {
            using var oApp = new cAplikace().Spustit().StahnoutCiselniky();
            await SQLdatabase.Current.SaveRecordAsync(new dbSvozPozadavky("B1234"));
            Svoz("BednyNalozit", oApp).Run("do Vyradit Svoz[0]");
            Assert.Equal("Opravdu odebrat bednu (B1234)?", oApp.Dialog);
            // "Ne" keeps the row.
            oApp.Run("do Ne");
            Assert.Single(await Pozadavky());

            oApp.Run("do Vyradit Svoz[0]", "do Ano");

            Assert.Empty(await Pozadavky());
            // With no rows left, the empty view is shown.
            Assert.True(Model(oApp).ZobrazitBezDat);
        }

        [Fact]
        public void Prehled_ObjednavkyZrusenePredtimHlasiChybuAPakNicNeotevre()
        {
            using var oApp = Svoz("SvozyPrehled");
            // The server's orders are emptied while the screen still shows the order at SM01.
            File.WriteAllText(Path.Combine(oApp.ServerDir, "pozadavky.json"), "[]");

            oApp.Run("do Vyradit Svoz[0]", "do Ano");
            // EndsWith is used because the toast carries more text before this part.
            Assert.Contains(oApp.Toasty, x => x.EndsWith("Svoz z místa SM01 na 15.01.2030 není objednán!"));
            // The failed cancel leaves the order in the list.
            Assert.Single(Model(oApp).Svoz);

            oApp.Run("back", "do Akce SvozyPrehled");
            // With no order on the server, the overview does not open and only a toast is shown.
            Assert.Contains("Nebyl nalezen žádný objednaný svoz!", oApp.Toasty);
            Assert.IsType<MainPage>(oApp.Device.Page);
            Assert.Null(oApp.Device.Popup);
        }
    }
}
