/*
 * Popup that binds to itself and closes with a tuple of the chosen action text, the switch state
 * and the current count; the count-gated command is enabled only while the count is above zero.
 */
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.Input;
namespace QuadeTec.Pages;

public partial class dlgImportNadoju : Popup
{
    int FPocetNadoju = -1;

    public dlgImportNadoju()
    {
        InitializeComponent();
        BindingContext = this;
    }

    public int PocetNadoju
    {
        get => FPocetNadoju;


        set
        {
            if (FPocetNadoju != value)
            {
                OnPropertyChanging();
                FPocetNadoju = value;
                OnPropertyChanged();

                // JsouNadoje depends on the count, so the command's enabled state must be
                // re-queried here; for example, changing from -1 to 3 enables it.
                AkceLockableCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public bool JsouNadoje => PocetNadoju > 0;


    [RelayCommand(CanExecute = nameof(JsouNadoje))]
    void AkceLockable(string AAkce)
    {
        Akce(AAkce);
    }

    [RelayCommand]
    void Akce(string AAkce)
    {
        // The awaiting caller receives this tuple as the popup result.
        Close(new Tuple<string, bool, int>(AAkce, cheJenAktualizovat.IsToggled, PocetNadoju));
    }

    [RelayCommand]
    private void ClickSwitch(Switch ASwitch)
    {
        ASwitch.IsToggled = !ASwitch.IsToggled;
    }

}
