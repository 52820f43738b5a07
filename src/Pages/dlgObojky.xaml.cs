/*
 * Shows a CommunityToolkit popup whose XAML bindings read from the supplied view model.
 */
using CommunityToolkit.Maui.Views;

namespace QuadeTec.Pages;

public partial class dlgObojky : Popup
{
    public dlgObojky(ViewModel.ObojkyViewModel AModel)
    {
        InitializeComponent();
        BindingContext = AModel;
    }
}
