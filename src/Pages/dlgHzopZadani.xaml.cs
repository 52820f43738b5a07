/*
 * Popup that hands its entry controls and itself to the detail view model, binds to it, and runs
 * the confirm command once opened.
 */
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using QuadeTec.ViewModel;

namespace QuadeTec.Pages;

public partial class dlgHzopZadani : Popup
{
	public dlgHzopZadani(cHzopDetailViewModel AModel)
	{
		InitializeComponent();
		AModel.SetEntry(edtZmena, edtZvire,edtDatum,edtPohlavi,edtPrubeh, edtTeleStaj);
		AModel.FPopup = this;
		BindingContext = AModel;
	}

	/// <summary>
	/// The as-cast relies on BindingContext still being the constructor's view model; any other
	/// value gives null here.
	/// </summary>
	private void Popup_Opened(object sender, PopupOpenedEventArgs e)
	{
		(BindingContext as cHzopDetailViewModel).PotvrditCommand.Execute(0);

	}
}
