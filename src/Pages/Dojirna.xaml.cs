/*
 * Hands the page's entries, grid and OK button to the view model, then feeds key presses that
 * arrive as KeyPressMessage into whichever entry is active. While shown, the page requests full
 * screen, listens for key messages and catches Tab on the filter's native Android view to move the
 * row cursor. On leaving, it unregisters and ends full screen.
 */
using QuadeTec.ViewModel;
using CommunityToolkit.Mvvm.Messaging;
using System;
using Android.Views;
using Microsoft.Maui.Platform;
using AndroidX.AppCompat.Widget;
using System.ComponentModel;

namespace QuadeTec.Pages;

[XamlCompilation(XamlCompilationOptions.Compile)]
[DesignTimeVisible( true )]

public partial class Dojirna : ContentPage
{
	/// <summary>
	/// Stored so OnAppearing can detach the previous handler first, keeping repeated appearances
	/// from stacking subscriptions.
	/// </summary>
	EventHandler FFilterHandlerChanged;

	public Dojirna(DojirnaViewModel AModel)
	{
		InitializeComponent();
		AModel.HledatEdit = edtFilter;
        AModel.DataGrid = grdData;
        AModel.DialogNadojEdit = edtNadoj;
        AModel.DialogVzorekEdit = edtVzorek;
        AModel.DialogOkButton = btnOk;

		edtVzorek.Focused += edtNadojVzorkovnice_Focused;
		edtNadoj.Focused += edtNadojVzorkovnice_Focused;

        BindingContext = AModel;
	}

	protected override bool OnBackButtonPressed()
	{
        (BindingContext as DojirnaViewModel).ZavritCommand.ExecuteAsync(null);
        // Returning true blocks default back navigation and leaves closing to ZavritCommand, whose
        // task is not awaited.
        return true;
	}

	protected override void OnAppearing()
	{
        base.OnAppearing();

        WeakReferenceMessenger.Default.Send(new FullScreenMessage(true));

        // With the dialog visible, '\n' saves and other characters go to the first usable entry,
        // sample before the other. Otherwise only a non-input-transparent filter receives them.
        WeakReferenceMessenger.Default.Register<KeyPressMessage>(this, (ASender, AChar) =>
        {
            if ((BindingContext as DojirnaViewModel).DialogVisible)
            { // při zobrazeném Dialogu nadoje a vzorků
                if (AChar.Value == '\n')
                {
                    (BindingContext as DojirnaViewModel).DialogUlozitCommand.ExecuteAsync(null);
                }
                else
                {
                    if (edtVzorek.IsEnabled && edtVzorek.IsVisible && !edtVzorek.InputTransparent)
                    {
                        PridejZnak(edtVzorek, AChar.Value);
                    }
                    else if (edtNadoj.IsEnabled && edtNadoj.IsVisible && !edtNadoj.InputTransparent)
                    {
                        PridejZnak(edtNadoj, AChar.Value);
                    }
                }
            }
            else
            {
                if (!edtFilter.InputTransparent)
                {
                    PridejZnak(edtFilter, AChar.Value);
                }
            }
        });

        // On first appearance the stored delegate is null, so this removal has no effect.
        edtFilter.HandlerChanged -= FFilterHandlerChanged;
        FFilterHandlerChanged = (sender, e) =>
        {
            if (edtFilter.Handler != null)
            {
                try
                {
                    // If the native view is not an AppCompatEditText, the cast gives null and the
                    // empty catch swallows the failure.
                    AppCompatEditText native = edtFilter.Handler.PlatformView as AppCompatEditText;
                    native.KeyPress += (ASender, AArgs) =>
                    {
                        try
                        {
                            // Tab is always consumed and acts only on key up, so one press moves
                            // the cursor once. Other keys stay unhandled so typing works.
                            if (AArgs.KeyCode == Keycode.Tab)
                            {
                                AArgs.Handled = true;
                                if (AArgs.Event.Action == KeyEventActions.Up)
                                {
                                    (BindingContext as DojirnaViewModel).ZmenitKurzorRadyCommand.Execute(null);
                                }
                            }
                            else
                            {
                                AArgs.Handled = false;
                            }
                        }
                        catch (Exception ex)
                        {
                            App.DoLogErrorSilent(ex, "edtFilter_KeyPress", "");
                        }
                    };
                }
                catch (Exception)
                {
                }
            }
        };
        edtFilter.HandlerChanged += FFilterHandlerChanged;

        edtFilter.Focus();

    }

	protected override void OnDisappearing()
	{
        WeakReferenceMessenger.Default.Unregister<KeyPressMessage>(this);

        base.OnDisappearing();
        WeakReferenceMessenger.Default.Send(new FullScreenMessage(false));
    }


    private void edtNadojVzorkovnice_Focused(object sender, FocusEventArgs e)
    {
        App.DoLogDebug("edtNadojVzorkovnice_Focused", "start...");
        ((DojirnaViewModel)BindingContext).DialogFocusedControl = e.IsFocused ? e.VisualElement.Id : Guid.Empty;
        if (e.IsFocused)
        {
            (sender as Entry).CursorPosition = 0;
            (sender as Entry).SelectionLength = (sender as Entry).Text?.Length ?? 0;
        }
        App.DoLogDebug("edtNadojVzorkovnice_Focused", "end...");
    }

}	
