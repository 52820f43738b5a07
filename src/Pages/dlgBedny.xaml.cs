/*
 * Popup that hands its text entry control to the given view model, binds to it, and focuses the
 * entry once opened.
 */
using CommunityToolkit.Maui.Views;

namespace QuadeTec.Pages;

public partial class dlgBedny : Popup
{
    public dlgBedny(ViewModel.BednyViewModel AModel)
    {
        InitializeComponent();
        // The model gets the entry control itself, not only its text.
        AModel.BednaEdit = edtZadani;
        BindingContext = AModel;
    }
    
    private void Popup_Opened(object sender, CommunityToolkit.Maui.Core.PopupOpenedEventArgs e)
    {
        edtZadani.Focus();
    }
}
