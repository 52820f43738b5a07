/*
 * Binds the page to a SvozViewModel and, only while it is shown, takes messenger key presses into
 * the edtBedna entry and passes scanned barcodes to NacistKod.
 */
using CommunityToolkit.Mvvm.Messaging;
using QuadeTec.ViewModel;

namespace QuadeTec.Pages;

public partial class SvozyPrehled : ContentPage
{        
    public SvozyPrehled(SvozViewModel AModel)
    {
        InitializeComponent();
        BindingContext = AModel;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        // Paired with the Unregister calls in OnDisappearing, so the page can register again each
        // time it reappears.
        WeakReferenceMessenger.Default.Register<KeyPressMessage>(this, (_, AChar) =>
        {
            // Key presses are dropped while the entry is disabled or hidden.
            if (edtBedna.IsEnabled == true && edtBedna.IsVisible == true)
            {
                edtBedna.Focus();
                edtBedna.Text += AChar.Value.ToString().Trim();
                edtBedna.CursorPosition = edtBedna.Text.Length;
            }
        });

        WeakReferenceMessenger.Default.Register<BarcodeMessage>(this, (r, m) =>
        {
            (BindingContext as SvozViewModel).NacistKod(m.Value.Trim());
        });
    }

    protected override void OnDisappearing()
    {
        WeakReferenceMessenger.Default.Unregister<KeyPressMessage>(this);
        WeakReferenceMessenger.Default.Unregister<BarcodeMessage>(this);
        base.OnDisappearing();
    }

    protected override bool OnBackButtonPressed()
    {
        (BindingContext as SvozViewModel).ReturnBack(null);
        // Returning true cancels the default back navigation and leaves it to ReturnBack.
        return true;
    }
}
