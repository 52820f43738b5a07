using System.Globalization;
using CommunityToolkit.Maui.Alerts;
using QuadeTec.Host;
using QuadeTec.Model;
using QuadeTec.Server;
using QuadeTec.ViewModel;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuadeTec.Tests
{
    /// <summary> A device folder, the stand-in server in this process on a free port, and the app started as the host starts it </summary>
    public sealed class cAplikace : IDisposable
    {
        public string Slozka { get; } = Directory.CreateTempSubdirectory("quadetec_test_").FullName;
        public string DeviceDir { get; private set; }
        public string ServerDir => Path.Combine(Slozka, "server");
        public int Port { get; } = cServer.FreePort();
        public Device Device { get; private set; }
        public List<string> Toasty { get; } = new();

        public cAplikace()
        {
            // Both cultures are fixed so numbers and dates format the same whatever the machine's
            // culture is.
            CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = new CultureInfo("cs-CZ");
            cServer.Start(Port, ServerDir);
            Toast.ShownStandIn += Toast_Shown;
        }

        /// <summary>
        /// The event may fire on a thread other than the test's, so adds are serialized on the list
        /// itself.
        /// </summary>
        void Toast_Shown(string AText) { lock (Toasty) Toasty.Add(AText); }

        /// <summary>
        /// A new object on every read, with the same values Spustit saves; changes to it are not
        /// kept.
        /// </summary>
        public dbNastaveni Nastaveni => new() { MLServer = "127.0.0.1", MLPort = Port, MLOpravnenka = 12, MLTechnik = 3 };

        /// <summary> Starts the app (AZarizeni: another device folder, as a second technician's handheld) </summary>
        public cAplikace Spustit(bool ABezServeru = false, string AZarizeni = "device")
        {
            DeviceDir = Path.Combine(Slozka, AZarizeni);
            // each start backs the database up into a file named by the second: a restart waits for the next second
            if (Device != null) Thread.Sleep(1100);
            Device = new Device();
            Device.Start(DeviceDir);
            if (!ABezServeru)
                Device.OnMain(async () =>
                {
                    App.Nastaveni.MLServer = "127.0.0.1";
                    App.Nastaveni.MLPort = Port;
                    App.Nastaveni.MLOpravnenka = 12;
                    App.Nastaveni.MLTechnik = 3;
                    await App.Nastaveni.SaveAsync();
                    App.Comm.SetConfig(App.Nastaveni);
                }).Wait();
            return this;
        }

        /// <summary> A backup is named by its second and the start has made one: waits until this second's name is free </summary>
        public cAplikace PockatNaZalohu()
        {
            string sSlozka = Na(() => App.GetDatabaseBackupPath());
            while (File.Exists(Path.Combine(sSlozka, $"{DateTime.Now:yyyyMMddHHmmss}_bck.db3"))) Thread.Sleep(50);
            return this;
        }

        public cAplikace Run(params string[] ALines)
        {
            foreach (string sLine in ALines) Device.Run(sLine);
            return this;
        }

        /// <summary> Synchronizace: stables and collection places from the server, back to the main page </summary>
        public cAplikace StahnoutCiselniky() => Run("do OtevritDetail Synchronizace", "do Akce Stahnout", "back");

        /// <summary> Chooses the stable that the filter names alone (dlgVyberStaj picks a single match by itself) </summary>
        public cAplikace OtevritStaj(string AFiltr) => Run("do OtevritDetail dlgVyberStaj", $"set Filter {AFiltr}");

        public MainViewModel Hlavni => Assert.IsType<MainViewModel>(Kontext);
        public string Dialog => (Device.Popup as QuadeTec.Pages.dlgCustomDialog)?.Text;

        public T Na<T>(Func<T> AFunc) => Device.OnMain(AFunc).Result;
        public T Na<T>(Func<Task<T>> AFunc) => Device.OnMain(AFunc).Result;
        public object Kontext => Device.Context;

        public void Dispose()
        {
            // The event is static, so without this a later fixture's toasts would still land in
            // this list.
            Toast.ShownStandIn -= Toast_Shown;
            // the server keeps listening until the process ends: the protocol's StopServer can race its own accept callback
            Device?.Stop();
            // A failed delete leaves the temp folder behind without failing the test.
            try { Directory.Delete(Slozka, true); } catch { }
        }
    }
}
