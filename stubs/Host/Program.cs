// Stand-in for the Android device: starts QuadeTec and reads one user action a line from standard input:
// show | do NAME [ARG] | set NAME VALUE | key TEXT | scan CODE | pick PATH | back | quit
using QuadeTec.Host;

var oDevice = new Device();
oDevice.Start(args.Length > 0 ? args[0] : null);
string sLine;
// Also ends when input runs out.
while (!oDevice.Quitted.IsCompleted && (sLine = Console.ReadLine()) != null && sLine.Trim() != "quit")
{
    Console.WriteLine($"> {sLine}");
    try { oDevice.Run(sLine); }
    catch (Exception ex) { Console.WriteLine($"[error] {ex.GetBaseException().Message}"); }
}
oDevice.Stop();
