/*
 * A page bound to a KontrolyViewModel that hands the back button to the view model and, while
 * shown, turns key-press messages into filter text.
 */
using CommunityToolkit.Mvvm.Messaging;
using QuadeTec.ViewModel;

namespace QuadeTec.Pages;

public partial class Kontroly : ContentPage
{
	public Kontroly(KontrolyViewModel AModel)
	{
		InitializeComponent();

		BindingContext = AModel;
	}
	/// <summary>
	/// Returning true consumes the back press, so navigation is left to ReturnBack.
	/// </summary>
	protected override bool OnBackButtonPressed()
	{
        (BindingContext as KontrolyViewModel).ReturnBack(null);

		return true;
	}
	protected override void OnAppearing()
	{
		base.OnAppearing();

        WeakReferenceMessenger.Default.Register<object, KeyPressMessage>(this, (ARecipient, AChar) =>
        {
            edtFilter.Focus();
            // The filter text is replaced by the single pressed character, not appended to.
            edtFilter.Text = AChar.Value.ToString();
            edtFilter.CursorPosition = edtFilter.Text.Length;
        });
	}
	protected override void OnDisappearing()
	{
        // Pairs with the registration in OnAppearing, so a page that is no longer shown stops
        // taking key presses.
        WeakReferenceMessenger.Default.Unregister<KeyPressMessage>(this);

        base.OnDisappearing();
	}
}
