using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace QuadeTec;

/// <summary>
/// 应用程序类
/// 负责配置应用程序的主窗口
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// 初始化App类的新实例
    /// </summary>
    /// <param name="shell">应用程序外壳，用于配置路由</param>
    public App(AppShell shell)
    {
        InitializeComponent(); // 初始化XAML组件

        // 设置主窗口，使用AppShell作为主页面
        MainPage = shell;
    }

    private sealed class CallbackState
    {
        public CallbackState()
        {
        }
    }
}
