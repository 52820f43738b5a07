using QuadeTec.Commands;
using QuadeTec.Data;
using QuadeTec.Model;
using QuadeTec.Presets;
using QuadeTec.Message;
using System.Collections.Concurrent;
using System.Net.Sockets;
using Plugin.Maui.Audio;
using Microsoft.Maui.Platform;
using Microsoft.Maui.Controls.PlatformConfiguration;
using Milkad2.Common;

namespace QuadeTec;

public partial class App : Application
{

    public App()
    {
        InitializeComponent();
    }

    private sealed partial class el
    {
        public el()
        {
        }
    }
}
