using QuadeTec.Model;
using System.Collections.Concurrent;
using System.Net.Sockets;
using Plugin.Maui.Audio;
using Microsoft.Maui.Platform;
using Microsoft.Maui.Controls.PlatformConfiguration;

namespace QuadeTec;

public partial class App : Application
{

    private sealed partial class el
    {
        public el()
        {
        }
    }
}
