/*
 * Nests log-type and restore-status enums and a callback delegate taking two integers inside the
 * partial App class.
 */
namespace QuadeTec;

public partial class App : Microsoft.Maui.Controls.Application
{
  public enum LogTypes { All, Crash, CorruptedDB };
  public enum RestoreStatus { Success, Fail, NotFound, Interupted };
  public delegate void SendLogCallback(int ACount, int APosition);
}
