/*
 * Tests SQLdatabase.Current against a database created in a new temporary folder for each test.
 * InitializeAsync points QUADETEC_DEVICE_DIR at that folder and initializes the shared database.
 * DisposeAsync disconnects it and deletes the folder. The tests check table creation, insert
 * followed by update in SaveRecordAsync, and which tables ClearTablesAsync empties for one stable.
 */
using QuadeTec.Model;

namespace QuadeTec.Tests
{
    /// <summary> SQLdatabase on an empty device folder </summary>
    public sealed class DatabaseTests : IAsyncLifetime
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test gets its own folder.
        /// </summary>
        readonly string FSlozka = Directory.CreateTempSubdirectory("quadetec_db_").FullName;

        public async Task InitializeAsync()
        {
            // The variable is set before Init, so Init reads the new folder.
            Environment.SetEnvironmentVariable("QUADETEC_DEVICE_DIR", FSlozka);
            await SQLdatabase.Current.Init();
        }

        public async Task DisposeAsync()
        {
            // Disconnect comes first because deleting a folder that holds an open database file
            // can fail.
            await SQLdatabase.Current.Disconnect();
            Directory.Delete(FSlozka, true);
        }

        [Fact]
        public async Task Init_ZalozTabulky()
        {
            var aTabulky = await SQLdatabase.Current.QueryAsync<cNazev>("select name as Nazev from sqlite_master where type = 'table'");

            Assert.True(File.Exists(Constants.DatabaseFilePath));
            // Every one of the six named tables must exist, and extra tables are allowed.
            Assert.Subset(aTabulky.Select(x => x.Nazev).ToHashSet(), new HashSet<string> { "Settings", "Zvirata", "Kontrola", "KontrolaPol", "Prepisy", "HZOP" });
        }

        [Fact]
        public async Task SaveRecord_VlozPakUprav()
        {
            var oHzop = new dbHzop(123456789) { ZvireCislo = "CZ000412345911", Zmena = 31 };

            // The first save inserts the row and gives the object its ID. The second save, which
            // carries that ID, must update the same row rather than add a new one.
            Assert.True(await SQLdatabase.Current.SaveRecordAsync(oHzop));
            long iId = oHzop.ID;
            oHzop.Zmena = 32;
            Assert.True(await SQLdatabase.Current.SaveRecordAsync(oHzop));

            var oUlozeny = Assert.Single(await SQLdatabase.Current.GetTableAsync<dbHzop>());
            Assert.True(iId > 0);
            Assert.Equal((iId, 32), (oUlozeny.ID, oUlozeny.Zmena));
        }

        [Fact]
        public async Task ClearTables_MazeJenTabulkyZPriznakuUStaje()
        {
            foreach (long iStaj in new long[] { 1, 2 })
            {
                // Each of the two stables gets one row in each of the four tables. Zvirata is
                // filled with plain SQL.
                await SQLdatabase.Current.SaveRecordAsync(new dbKontrola { RefStaj = iStaj });
                await SQLdatabase.Current.SaveRecordAsync(new dbKontrolaPol { RefStaj = iStaj, ZvireCislo = "CZ000412345911" });
                await SQLdatabase.Current.SaveRecordAsync(new dbHzop(iStaj) { ZvireCislo = "CZ000412345911", Zmena = 31 });
                await SQLdatabase.Current.ExecuteQueryAsync($"insert into Zvirata (RefStaj, Cislo) values ({iStaj}, 'CZ000412345911')");
            }

            // Only stable 1 is cleared, with the Kontrola and Hzop flags.
            await SQLdatabase.Current.ClearTablesAsync(1, SQLdatabase.ClearTableType.Kontrola | SQLdatabase.ClearTableType.Hzop);

            async Task<string> Pocty(long AStaj) => string.Join(",",
                await SQLdatabase.Current.GetRecordsCountAsync<dbKontrola>($"RefStaj = {AStaj}"),
                await SQLdatabase.Current.GetRecordsCountAsync<dbKontrolaPol>($"RefStaj = {AStaj}"),
                await SQLdatabase.Current.GetRecordsCountAsync<dbHzop>($"RefStaj = {AStaj}"),
                await SQLdatabase.Current.GetRecordsCountAsync<dbZvire>($"RefStaj = {AStaj}"));
            // The counts follow the order Kontrola, KontrolaPol, Hzop, Zvirata. For stable 1, the
            // Kontrola and HZOP rows are gone but the KontrolaPol and Zvirata rows remain. Stable
            // 2 keeps all of its rows.
            Assert.Equal("0,1,0,1", await Pocty(1));
            Assert.Equal("1,1,1,1", await Pocty(2));
        }

        /// <summary>
        /// Receives the column that the query renames to Nazev.
        /// </summary>
        class cNazev { public string Nazev { get; set; } }
    }
}
