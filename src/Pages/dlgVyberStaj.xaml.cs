/*
 * Popup that stores itself in the given StajeViewModel's FPopup, then uses that model as its
 * binding context.
 */
namespace QuadeTec.Pages;

using CommunityToolkit.Maui.Views;
using QuadeTec.ViewModel;

public partial class dlgVyberStaj : Popup
{
	public dlgVyberStaj(StajeViewModel AModel)
	{
		InitializeComponent();
		AModel.FPopup = this;
        BindingContext = AModel;
	}
}
