using System.Runtime.CompilerServices;
using Microsoft.Maui.Controls;
using QuadeTec.Pages;
using Microsoft.Maui.Accessibility;
using CommunityToolkit.Maui;
using Microsoft.Maui.Platform;
using CommunityToolkit.Maui.Core;
using Microsoft.Maui;
using static QuadeTec.Pages.HZOP;
using Microsoft.Maui.Media;

namespace QuadeTec;

public partial class App : Microsoft.Maui.Controls.Application
{
  public enum LogTypes { All, Crash, CorruptedDB };
  public enum RestoreStatus { Success, Fail, NotFound, Interupted };
  public delegate void SendLogCallback(int ACount, int APosition);
}
