/*
 * Page bound to the config view model, handing the hardware back button to that model's
 * ReturnBack.
 */
#pragma warning disable

namespace QuadeTec.Pages;

public partial class Konfigurace : ContentPage
{
    public Konfigurace(ViewModel.ConfigViewModel AModel)
    {
        InitializeComponent();
        BindingContext = AModel;
    }

    protected override bool OnBackButtonPressed()
    {
        (BindingContext as ViewModel.cBaseViewModel).ReturnBack(null);
        // Returning true marks the back press handled, so the platform's default back navigation
        // does not run.
        return true;
    }
}
