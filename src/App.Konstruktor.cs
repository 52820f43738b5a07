using Microsoft.Maui.Controls;

namespace QuadeTec;

/// <summary>
/// Třída aplikace
/// Nastavuje hlavní okno aplikace
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Vytvoří novou instanci třídy App
    /// </summary>
    /// <param name="shell">Shell aplikace, nastavuje trasy stránek</param>
    public App(AppShell shell)
    {
        // Loads the XAML resources before the shell is assigned as the main page.
        InitializeComponent(); // načtení komponent z XAML

        // hlavní okno, jeho stránkou je AppShell
        MainPage = shell;
    }
}
