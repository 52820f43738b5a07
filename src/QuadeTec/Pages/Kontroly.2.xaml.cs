using CommunityToolkit.Maui.Behaviors;
using Microsoft.Maui.Controls;
using QuadeTec.ViewModel;

namespace QuadeTec.Pages;

public partial class Kontroly : ContentPage
{
    public Kontroly()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        SetBinding(TitleProperty, nameof(KontrolyViewModel.NazevFormu));

        var zalozkyNahore = VytvorZalozky("zalozkyNahore");
        zalozkyNahore.SetBinding(IsEnabledProperty, nameof(KontrolyViewModel.IsReady));

        var vzdalenaPomocInfo = new Label { Text = "Vzdálená pomoc je aktivní" };
        vzdalenaPomocInfo.SetBinding(IsVisibleProperty, nameof(KontrolyViewModel.JeVzdalenaPomoc));

        var vzdalenaPomocBezi = new ActivityIndicator();
        vzdalenaPomocBezi.SetBinding(ActivityIndicator.IsRunningProperty, nameof(KontrolyViewModel.JeVzdalenaPomoc));

        var filtr = new SearchBar();
        filtr.SetBinding(SearchBar.TextProperty, nameof(KontrolyViewModel.Filter), BindingMode.TwoWay);

        var razeni = new Picker();
        razeni.SetBinding(Picker.ItemsSourceProperty, nameof(KontrolyViewModel.RazeniSeznam));
        razeni.SetBinding(Picker.SelectedIndexProperty, nameof(KontrolyViewModel.Razeni), BindingMode.TwoWay);

        var bezHzop = VytvorPrepinac("Bez HZOP", nameof(KontrolyViewModel.BezHzop), nameof(KontrolyViewModel.FiltrHZOPVisible));
        var dupl = VytvorPrepinac("Duplicity", nameof(KontrolyViewModel.Dupl), nameof(KontrolyViewModel.FiltrDUPLVisible));
        var chyby = VytvorPrepinac("Chyby", nameof(KontrolyViewModel.Chyby), nameof(KontrolyViewModel.ExportVisible));

        var filtry = new VerticalStackLayout
        {
            Children = { vzdalenaPomocInfo, vzdalenaPomocBezi, filtr, razeni, bezHzop, dupl, chyby }
        };

        var zalozkySeznam = VytvorZalozky("zalozkySeznam");

        var seznam = new CollectionView();
        seznam.SetBinding(ItemsView.ItemsSourceProperty, nameof(KontrolyViewModel.KontrolyData));

        var pocetZaznamu = new Label();
        pocetZaznamu.SetBinding(Label.TextProperty, nameof(KontrolyViewModel.PocetZaznamu), stringFormat: "Počet záznamů: {0}");

        var vzdalenaPomoc = new Button { Text = "Vzdálená pomoc" };
        vzdalenaPomoc.SetBinding(IsVisibleProperty, nameof(KontrolyViewModel.VzdalenaPomocVisible));
        vzdalenaPomoc.SetBinding(Button.CommandProperty, nameof(KontrolyViewModel.VzdalenaPomocCommand));

        var stavovyText = new Label { VerticalOptions = LayoutOptions.Center };
        stavovyText.SetBinding(Label.TextProperty, nameof(KontrolyViewModel.StatusHintText));

        var export = new Button { Text = "Export" };
        export.SetBinding(IsVisibleProperty, nameof(KontrolyViewModel.ExportVisible));
        export.SetBinding(Button.CommandProperty, nameof(KontrolyViewModel.ExportCommand));

        var zapati = new HorizontalStackLayout
        {
            Spacing = 10,
            Children = { vzdalenaPomoc, stavovyText, export }
        };

        var koren = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)
            }
        };
        koren.Add(zalozkyNahore, 0, 0);
        koren.Add(filtry, 0, 1);
        koren.Add(zalozkySeznam, 0, 2);
        koren.Add(seznam, 0, 3);
        koren.Add(pocetZaznamu, 0, 4);
        koren.Add(zapati, 0, 5);

        Content = koren;
    }

    private static HorizontalStackLayout VytvorZalozky(string skupina)
    {
        var zalozky = new HorizontalStackLayout
        {
            Children =
            {
                new RadioButton { Content = "Filtr", Value = 0 },
                new RadioButton { Content = "Seznam", Value = 1 }
            }
        };
        RadioButtonGroup.SetGroupName(zalozky, skupina);
        zalozky.SetBinding(RadioButtonGroup.SelectedValueProperty, nameof(KontrolyViewModel.VybranaZalozka), BindingMode.TwoWay);
        return zalozky;
    }

    private static HorizontalStackLayout VytvorPrepinac(string popisek, string vlastnost, string viditelnost)
    {
        var prepinac = new Switch();
        prepinac.SetBinding(Switch.IsToggledProperty, vlastnost, BindingMode.TwoWay);

        var nazev = new Label { Text = popisek, VerticalOptions = LayoutOptions.Center };
        nazev.SetBinding(IsVisibleProperty, viditelnost);
        prepinac.SetBinding(IsVisibleProperty, viditelnost);

        var chovani = new EventToCommandBehavior
        {
            EventName = nameof(Switch.Toggled),
            CommandParameter = prepinac
        };
        chovani.SetBinding(EventToCommandBehavior.CommandProperty, nameof(KontrolyViewModel.ClickSwitchCommand));
        prepinac.Behaviors.Add(chovani);

        return new HorizontalStackLayout
        {
            Children = { nazev, prepinac }
        };
    }
}
