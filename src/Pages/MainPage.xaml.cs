/*
 * Binds the injected view model, runs its Init on every appearance, and hands the back button to
 * its KonecCommand.
 */
namespace QuadeTec.Pages;

public partial class MainPage : ContentPage {
    public MainPage(ViewModel.MainViewModel AModel) {
        InitializeComponent();
        BindingContext = AModel;
    }
    protected override async void OnAppearing() {
        base.OnAppearing();
        await (BindingContext as ViewModel.MainViewModel).Init();
    }
    protected override bool OnBackButtonPressed() {
        (BindingContext as ViewModel.MainViewModel).KonecCommand.Execute(null);
        // Returning true stops the default back navigation.
        return true;
    }
}
