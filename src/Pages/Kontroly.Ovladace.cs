/*
 * Builds parts of the page's control tree in code, with every value bound by property name to the
 * view model instead of wired to handlers. One helper makes a two-option radio group whose
 * selected value, 0 or 1, goes to VybranaZalozka. The other makes a label and switch row, shown or
 * hidden together, whose toggle also runs ClickSwitchCommand.
 */
using CommunityToolkit.Maui.Behaviors;
using Microsoft.Maui.Controls;
using QuadeTec.ViewModel;

namespace QuadeTec.Pages;

public partial class Kontroly : ContentPage
{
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
        // The group name is set on the container, so both radio buttons inside it form one group.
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
        // The label and switch share one visibility path, so the row appears or hides as a unit.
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
