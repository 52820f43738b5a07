// Stand-in for the QuadeTec server (and for the log-backup web endpoint), run on this machine instead of the real ones.
//
//   dotnet run --project stubs/Server -p:StandIn=true -- [PORT [DATA_DIR [BACKUP_PORT]]]
//
//   PORT         the QuadeTec protocol (ixvaRo.alnenexSocketConnection, version 1.1) on 127.0.0.1, default 3310:
//                in the app's Konfigurace set the server 127.0.0.1 and this port.
//   DATA_DIR     the data folder served and written to; default $QUADETEC_SERVER_DATA, else the copy of
//                stubs/Server/data that the build puts beside the program (the repo's seed data stays untouched).
//                A folder that does not exist is created as a copy of the seed data. See cServer.cs for its layout.
//   BACKUP_PORT  the log-backup endpoint (cBackup posts to http://backup.example/backup.php), default 3311:
//                start the app with http_proxy=http://127.0.0.1:BACKUP_PORT and .NET's HttpWebRequest sends it here
//                (on Linux it takes its default proxy from http_proxy); the files are kept in DATA_DIR/backups/.
//
// It runs until standard input closes (Ctrl+D) or Ctrl+C.
// Tests start it in their own process: cServer.Start(port, dataDir) and cServer.StartBackup(port, dataDir).
using QuadeTec.Server;

int iPort = args.Length > 0 ? int.Parse(args[0]) : cServer.cDefaultPort;
string sDataDir = Path.GetFullPath(args.Length > 1 ? args[1]
    : Environment.GetEnvironmentVariable("QUADETEC_SERVER_DATA") is string sEnv && sEnv != "" ? sEnv : cServer.SeedDataDir);
int iBackupPort = args.Length > 2 ? int.Parse(args[2]) : 3311;

var oServer = cServer.Start(iPort, sDataDir);
var oBackup = cServer.StartBackup(iBackupPort, sDataDir);
Console.WriteLine($"QuadeTec server (stand-in): 127.0.0.1:{iPort}, verze {cServer.cVerze}, data {sDataDir}");
Console.WriteLine($"Záloha logů: http_proxy=http://127.0.0.1:{oBackup.Port} (soubory do {oBackup.BackupDir})");
Console.WriteLine("Konec: Ctrl+C nebo konec standardního vstupu.");

var oKonec = new ManualResetEventSlim();
Console.CancelKeyPress += (s, e) => { e.Cancel = true; oKonec.Set(); };
new Thread(() =>
{
    try { while (Console.In.ReadLine() != null) { } } catch { }
    oKonec.Set();
}) { IsBackground = true }.Start();
oKonec.Wait();

oServer.StopServer();
oBackup.Stop();
