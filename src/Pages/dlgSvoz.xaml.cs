/*
 * Popup that closes itself, returning the string passed to its command as the result.
 */
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Maui.Views;

namespace QuadeTec.Pages;

public partial class dlgSvoz : Popup
{
    public dlgSvoz()
    {
        InitializeComponent();
        // Binding to itself lets the XAML reach the generated AkceCommand.
        BindingContext = this;
    }

    [RelayCommand]
    void Akce(string AAkce)
    {
        Close(AAkce);
    }
}
