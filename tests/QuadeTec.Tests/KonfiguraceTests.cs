/*
 * Tests the configuration page that sits behind a password: saving server and technician settings,
 * a wrong password, database backups with their rotation, clearing and restoring data, and
 * deleting and sending logs. Konfigurace() opens the page by typing the password into the dialog
 * and confirming. Most tests start the app without a server. Restore needs downloaded code lists,
 * and sending logs needs a backup server reached through a temporary global web proxy.
 */
using System.Net;
using Microsoft.Maui.Storage;
using QuadeTec.Model;
using QuadeTec.Server;
using QuadeTec.ViewModel;

namespace QuadeTec.Tests
{
    /// <summary> Konfigurace behind its password: settings, backups, restore, clearing, logs </summary>
    public class KonfiguraceTests
    {
        /// <summary>
        /// Opens Konfigurace, types the password into the dialog's Hodnota and confirms; every test
        /// below uses this path to reach the configuration page.
        /// </summary>
        static cAplikace Konfigurace(cAplikace AApp) => AApp.Run("do OtevritDetail Konfigurace", "set Hodnota quadetec", "do Ano");

        [Fact]
        public async Task Ulozit_NastaveniServeruATechnika()
        {
            using var oApp = new cAplikace().Spustit(ABezServeru: true);
            Konfigurace(oApp).Run("do SetDefault");
            // SetDefault fills in the default server name and port before anything is saved.
            Assert.Equal(("server.example", 3310), (((ConfigViewModel)oApp.Kontext).Server, ((ConfigViewModel)oApp.Kontext).Port));

            oApp.Run("set Server 127.0.0.1", $"set Port {oApp.Port}", "set Opravnenka 12", "set Technik 3", "set DeviceName Dojirna2", "do Ulozit");

            var oNastaveni = Assert.Single(await SQLdatabase.Current.GetTableAsync<dbNastaveni>());
            // One settings row holds the server, port, permit and technician; MLIsTestServer is
            // expected to be true once these values are saved.
            Assert.Equal(("127.0.0.1", oApp.Port, 12, 3, true), (oNastaveni.MLServer, oNastaveni.MLPort, oNastaveni.MLOpravnenka, oNastaveni.MLTechnik, oNastaveni.MLIsTestServer));
            // The device name is not kept in dbNastaveni but in MAUI SecureStorage under the key
            // "DeviceName".
            Assert.Equal("Dojirna2", await SecureStorage.Default.GetAsync("DeviceName"));
            // The main page shows permit and technician zero-padded to three digits each: 12 and 3
            // become "012/003".
            Assert.Equal("012/003", oApp.Hlavni.OpravnenkaTechnik);
        }

        [Fact]
        public void Heslo_ChybneNepusti()
        {
            using var oApp = new cAplikace().Spustit(ABezServeru: true);

            // A wrong password shows a toast and leaves the main page as the current context.
            oApp.Run("do OtevritDetail Konfigurace", "set Hodnota 1234", "do Ano");

            Assert.Contains("Chybné heslo!", oApp.Toasty);
            Assert.IsType<MainViewModel>(oApp.Kontext);
        }

        [Fact]
        public void Zaloha_VacuumDoSlozkyZaloh30Nejnovejsich()
        {
            using var oApp = new cAplikace().Spustit(ABezServeru: true);
            // The backup folder is obtained through oApp.Na, the same helper used below for
            // database counts.
            string sSlozka = oApp.Na(() => App.GetDatabaseBackupPath());
            // Creates 31 empty files whose names differ only in i written as four digits, so
            // sorting by name puts i = 0 first as the oldest.
            for (int i = 0; i < 31; i++)
                File.WriteAllText(Path.Combine(sSlozka, $"2025010100{i:D4}_bck.db3"), "");

            // PockatNaZalohu is called before the configuration page is opened and Backup is run.
            Konfigurace(oApp.PockatNaZalohu()).Run("do Backup");

            var aZalohy = Directory.GetFiles(sSlozka, "*.db3").Order().ToList();
            // 31 seeded files plus the new backup make 32, and only 30 may remain; the oldest
            // seeded name must be gone.
            Assert.Equal(30, aZalohy.Count);
            Assert.False(File.Exists(Path.Combine(sSlozka, "20250101000000_bck.db3")));
            // The last name in sorted order must be the real backup, which has content, unlike the
            // empty seeded files.
            Assert.True(new FileInfo(aZalohy[^1]).Length > 0);
        }

        [Fact]
        public void ObnovaPoVymazu_VratiDataZeZalohy()
        {
            using var oApp = new cAplikace().Spustit().StahnoutCiselniky();
            // Backs up, then clears all data and confirms; after that no stables may remain in the
            // database.
            Konfigurace(oApp.PockatNaZalohu()).Run("do Backup", "do ClearData", "do Ano");
            Assert.Equal(0, oApp.Na(() => SQLdatabase.Current.GetRecordsCountAsync<dbStaj>()));

            // Restore lists the backups, and ConfirmSearch picks one, which leads to a
            // confirmation naming the file.
            oApp.Run("do Restore", "do ConfirmSearch");
            Assert.StartsWith("Opravdu obnovit databázi z", oApp.Dialog);
            oApp.Run("do Ano");

            Assert.Contains("Obnova úspěšně dokončena.", oApp.Toasty);
            // After the restore the five stables are back.
            Assert.Equal(5, oApp.Na(() => SQLdatabase.Current.GetRecordsCountAsync<dbStaj>()));
            // The configured port must survive the restore.
            Assert.Equal(oApp.Port, ((ConfigViewModel)oApp.Kontext).Port);
        }

        [Fact]
        public void Obnova_BezSlozkyZalohNenajdeZadnou()
        {
            using var oApp = new cAplikace().Spustit(ABezServeru: true);
            // Deleting the whole backup folder makes Restore report that no backups exist.
            Directory.Delete(oApp.Na(() => App.GetDatabaseBackupPath()), true);

            Konfigurace(oApp).Run("do Restore");

            Assert.Contains("Nebyly nalezeny žádné zálohy!", oApp.Toasty);
        }

        [Fact]
        public void Logy_SmazatAOdeslatNaZalohovaciServer()
        {
            using var oApp = new cAplikace().Spustit(ABezServeru: true);
            // Port 0 is passed to StartBackup, and the port the server actually listens on is read
            // back from oZalohy.Port.
            var oZalohy = cServer.StartBackup(0, oApp.ServerDir);
            // The process-wide default proxy routes WebRequest traffic to the local backup server,
            // so the finally block must reset it to keep other tests off this server.
            WebRequest.DefaultWebProxy = new WebProxy($"http://127.0.0.1:{oZalohy.Port}");
            try
            {
                // A log file is placed in the logger's folder so that ClearLogs has something to
                // delete.
                File.WriteAllText(Path.Combine(TorteFen.Logger.logDir, "20250101.log"), "stary log");
                Konfigurace(oApp).Run("do ClearLogs");
                Assert.Empty(Directory.GetFiles(TorteFen.Logger.logDir, "20250101.log"));

                oApp.Run("do SendLogs");

                Assert.Contains("Odesláno", oApp.Toasty);
                // Collects file names from every subfolder of the backup directory, because the
                // received files' folder layout is not fixed here.
                var aOdeslane = Directory.GetFiles(oZalohy.BackupDir, "*", SearchOption.AllDirectories).Select(Path.GetFileName).ToList();
                Assert.Contains(Constants.cDatabaseFilename, aOdeslane);
                // The sent set must contain the database file and at least one log; a log exists
                // even after ClearLogs.
                Assert.Contains(aOdeslane, x => x.EndsWith(".log"));
            }
            finally
            {
                oZalohy.Stop();
                WebRequest.DefaultWebProxy = null;
            }
        }
    }
}
