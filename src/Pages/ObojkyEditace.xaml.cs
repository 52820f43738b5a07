/*
 * Page that binds to its view model and routes back-button presses to CancelOrExit.
 */
using QuadeTec.ViewModel;

namespace QuadeTec.Pages;

public partial class ObojkyEditace : ContentPage
{
    public ObojkyEditace(ObojkyEditViewModel AModel)
	{
		InitializeComponent();
        AModel.FObojek = edtObojek;
        BindingContext = AModel;
    }

    protected override bool OnBackButtonPressed()
    {
        (BindingContext as ObojkyEditViewModel).CancelOrExit();
        // Returning true suppresses the default back navigation.
        return true;
    }
}
