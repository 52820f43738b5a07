using System.Runtime.CompilerServices;
using Microsoft.Maui.Controls;
using NameSpaceConsLib;
using NameSpaceDAL;
using NameSpaceBindings;
using QuadeTec.Service;
using QuadeTec.Pages;
using NameSpaceTools;
using Microsoft.Maui.Accessibility;
using CommunityToolkit.Maui;
using NameSpaceLocalization;
using Microsoft.Maui.Platform;
using CommunityToolkit.Maui.Core;
using Microsoft.Maui;
using static NameSpace_DataDefinition.TStructs;
using static QuadeTec.Pages.HZOP;
using Microsoft.Maui.Media;

namespace QuadeTec;

public partial class App : Microsoft.Maui.Controls.Application
{
  public enum LogTypes { All, Crash, CorruptedDB };
  public enum RestoreStatus { Success, Fail, NotFound, Interupted };
  public delegate void SendLogCallback(int ACount, int APosition);
}
