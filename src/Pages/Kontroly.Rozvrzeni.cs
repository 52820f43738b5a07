/*
 * Builds the check page in code: a title, four tabs acting as one radio group, filters, a
 * templated list and a status bar, each bound by property name to the binding context.
 */
using CommunityToolkit.Maui.Converters;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using QuadeTec.Templates;

namespace QuadeTec.Pages;

/// <summary>
/// Stránka pro kontroly
/// </summary>
public partial class Kontroly : ContentPage
{
	private Grid panZalozky;
	private Entry edtFilter;
	private Switch cheBezHzop;
	private Switch cheDupl;
	private Switch cheChyby;

	/// <summary>
	/// Konstruktor
	/// </summary>
	public Kontroly()
	{
		InitializeComponent();
		Shell.SetNavBarIsVisible(this, false);
	}

	/// <summary>
	/// Returns null when there is no current application or the key is missing.
	/// </summary>
	private static object FindResource(string key)
	{
		if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out object value))
			return value;
		return null;
	}

	private void InitializeComponent()
	{
		// šablony položek
		var zadaneTemplate = new DataTemplate(typeof(KontrolyZadaneTemplate));
		var zadaneVyrazeneTemplate = new DataTemplate(typeof(KontrolyZadaneVyrazeneTemplate));
		var nedojeneTemplate = new DataTemplate(typeof(KontrolyNedojeneTemplate));
		var prepisyTemplate = new DataTemplate(typeof(KontrolyPrepisyTemplate));
		var souhrnTemplate = new DataTemplate(typeof(KontrolySouhrnTemplate));
		var souhrnVyrazeneTemplate = new DataTemplate(typeof(KontrolySouhrnVyrazeneTemplate));
		Resources.Add("ZadaneTemplate", zadaneTemplate);
		Resources.Add("ZadaneVyrazeneTemplate", zadaneVyrazeneTemplate);
		Resources.Add("NedojeneTemplate", nedojeneTemplate);
		Resources.Add("PrepisyTemplate", prepisyTemplate);
		Resources.Add("SouhrnTemplate", souhrnTemplate);
		Resources.Add("SouhrnVyrazeneTemplate", souhrnVyrazeneTemplate);

		var kontrolyTemplates = new cKontrolyTemplateSelector
		{
			ZadaneTemplate = zadaneTemplate,
			ZadaneVyrazeneTemplate = zadaneVyrazeneTemplate,
			NedojeneTemplate = nedojeneTemplate,
			PrepisyTemplate = prepisyTemplate,
			SouhrnTemplate = souhrnTemplate,
			SouhrnVyrazeneTemplate = souhrnVyrazeneTemplate
		};
		Resources.Add("KontrolyTemplates", kontrolyTemplates);

		var invertedBoolConverter = new InvertedBoolConverter();
		Resources.Add("ItemTappedEventArgsConverter", new ItemTappedEventArgsConverter());
		Resources.Add("InvertedBoolConverter", invertedBoolConverter);

		// hlavní mřížka
		var hlavni = new Grid
		{
			RowDefinitions =
			{
				new RowDefinition(new GridLength(25)),
				new RowDefinition(new GridLength(38)),
				new RowDefinition(GridLength.Auto),
				new RowDefinition(GridLength.Star),
				new RowDefinition(new GridLength(35))
			},
			VerticalOptions = LayoutOptions.Fill
		};

		// titulek
		var lblNazev = new Label
		{
			BackgroundColor = Colors.Black,
			TextColor = Colors.White,
			Style = (Style)FindResource("MediumLabel"),
			Padding = new Thickness(10, 2),
			Margin = new Thickness(0),
			VerticalTextAlignment = TextAlignment.Center,
			HorizontalTextAlignment = TextAlignment.Start
		};
		lblNazev.SetBinding(Label.TextProperty, "NazevFormu");
		hlavni.Children.Add(lblNazev);

		// záložky
		panZalozky = new Grid
		{
			ColumnDefinitions =
			{
				new ColumnDefinition(GridLength.Star),
				new ColumnDefinition(GridLength.Star),
				new ColumnDefinition(GridLength.Star),
				new ColumnDefinition(GridLength.Star)
			},
			ColumnSpacing = 4,
			Padding = new Thickness(4, 4, 4, 0),
			BackgroundColor = Colors.White
		};
		Grid.SetRow(panZalozky, 1);
		panZalozky.SetBinding(RadioButtonGroup.SelectedValueProperty, new Binding("VybranaZalozka", BindingMode.TwoWay));
		RadioButtonGroup.SetGroupName(panZalozky, "PrehledVyber");
		panZalozky.SetBinding(VisualElement.IsEnabledProperty, "IsReady");

		var rbZadane = new RadioButton
		{
			Style = (Style)FindResource("TabTextStyle"),
			Content = "Zadané",
			IsChecked = true,
			Value = "0"
		};
		Grid.SetColumn(rbZadane, 0);
		rbZadane.SetBinding(VisualElement.IsVisibleProperty, new Binding("JeVzdalenaPomoc", converter: invertedBoolConverter));
		panZalozky.Children.Add(rbZadane);

		var rbNedojene = new RadioButton
		{
			Style = (Style)FindResource("TabTextStyle"),
			Content = "Nedoj.",
			Value = "1"
		};
		Grid.SetColumn(rbNedojene, 1);
		panZalozky.Children.Add(rbNedojene);

		var rbPrepisy = new RadioButton
		{
			Style = (Style)FindResource("TabTextStyle"),
			Content = "Přepisy",
			Value = "2"
		};
		Grid.SetColumn(rbPrepisy, 2);
		rbPrepisy.SetBinding(VisualElement.IsVisibleProperty, new Binding("JeVzdalenaPomoc", converter: invertedBoolConverter));
		panZalozky.Children.Add(rbPrepisy);

		var rbSouhrn = new RadioButton
		{
			Style = (Style)FindResource("TabTextStyle"),
			Content = "Souhrn",
			Value = "3"
		};
		Grid.SetColumn(rbSouhrn, 3);
		panZalozky.Children.Add(rbSouhrn);

		hlavni.Children.Add(panZalozky);

		// filtry
		var panFiltry = new Grid
		{
			Padding = new Thickness(5, 0),
			ColumnSpacing = 5,
			ColumnDefinitions =
			{
				new ColumnDefinition(new GridLength(45)),
				new ColumnDefinition(GridLength.Star),
				new ColumnDefinition(new GridLength(45)),
				new ColumnDefinition(GridLength.Star)
			},
			RowDefinitions =
			{
				new RowDefinition(GridLength.Auto),
				new RowDefinition(GridLength.Auto)
			}
		};
		Grid.SetRow(panFiltry, 2);

		var switchStyle = new Style(typeof(Switch))
		{
			BasedOn = (Style)FindResource("DefaultSwitch")
		};
		switchStyle.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(0, -9, 0, -5) });
		panFiltry.Resources.Add(switchStyle);

		edtFilter = new Entry
		{
			Placeholder = "Hledání",
			ClearButtonVisibility = ClearButtonVisibility.WhileEditing
		};
		edtFilter.SetBinding(Entry.TextProperty, "Filter");
		var borFilter = new Border
		{
			Margin = new Thickness(0),
			VerticalOptions = LayoutOptions.Center,
			HorizontalOptions = LayoutOptions.Fill,
			Content = edtFilter
		};
		Grid.SetColumnSpan(borFilter, 2);
		panFiltry.Children.Add(borFilter);

		var pickRazeni = new Picker
		{
			Title = "Řazení",
			HorizontalTextAlignment = TextAlignment.Start
		};
		pickRazeni.SetBinding(Picker.ItemsSourceProperty, "RazeniSeznam");
		pickRazeni.SetBinding(Picker.SelectedIndexProperty, "Razeni");
		var borRazeni = new Border { Content = pickRazeni };
		Grid.SetColumn(borRazeni, 2);
		Grid.SetColumnSpan(borRazeni, 2);
		panFiltry.Children.Add(borRazeni);

		var imgCombo = new Image
		{
			Style = (Style)FindResource("ComboIcon"),
			HorizontalOptions = LayoutOptions.End,
			VerticalOptions = LayoutOptions.Center
		};
		Grid.SetColumn(imgCombo, 2);
		Grid.SetColumnSpan(imgCombo, 2);
		panFiltry.Children.Add(imgCombo);

		cheBezHzop = new Switch { HorizontalOptions = LayoutOptions.End };
		Grid.SetColumn(cheBezHzop, 0);
		Grid.SetRow(cheBezHzop, 1);
		cheBezHzop.SetBinding(Switch.IsToggledProperty, "BezHzop");
		cheBezHzop.SetBinding(VisualElement.IsVisibleProperty, "FiltrHZOPVisible");
		panFiltry.Children.Add(cheBezHzop);

		var lblBezHzop = new Label
		{
			Margin = new Thickness(0),
			Text = "bez HZOP",
			VerticalOptions = LayoutOptions.Fill
		};
		Grid.SetColumn(lblBezHzop, 1);
		Grid.SetRow(lblBezHzop, 1);
		lblBezHzop.SetBinding(VisualElement.IsVisibleProperty, "FiltrHZOPVisible");
		var tapBezHzop = new TapGestureRecognizer { CommandParameter = cheBezHzop };
		tapBezHzop.SetBinding(TapGestureRecognizer.CommandProperty, "ClickSwitchCommand");
		lblBezHzop.GestureRecognizers.Add(tapBezHzop);
		panFiltry.Children.Add(lblBezHzop);

		cheDupl = new Switch();
		Grid.SetColumn(cheDupl, 2);
		Grid.SetRow(cheDupl, 1);
		cheDupl.SetBinding(Switch.IsToggledProperty, "Dupl");
		cheDupl.SetBinding(VisualElement.IsVisibleProperty, "FiltrDUPLVisible");
		panFiltry.Children.Add(cheDupl);

		var lblDupl = new Label
		{
			Margin = new Thickness(0),
			Text = "DUPL",
			VerticalOptions = LayoutOptions.Fill
		};
		Grid.SetColumn(lblDupl, 3);
		Grid.SetRow(lblDupl, 1);
		lblDupl.SetBinding(VisualElement.IsVisibleProperty, "FiltrDUPLVisible");
		var tapDupl = new TapGestureRecognizer { CommandParameter = cheDupl };
		tapDupl.SetBinding(TapGestureRecognizer.CommandProperty, "ClickSwitchCommand");
		lblDupl.GestureRecognizers.Add(tapDupl);
		panFiltry.Children.Add(lblDupl);

		cheChyby = new Switch();
		Grid.SetColumn(cheChyby, 2);
		Grid.SetRow(cheChyby, 1);
		cheChyby.SetBinding(Switch.IsToggledProperty, "Chyby");
		cheChyby.SetBinding(VisualElement.IsVisibleProperty, "ExportVisible");
		panFiltry.Children.Add(cheChyby);

		var lblChyby = new Label
		{
			Margin = new Thickness(0),
			Text = "výstrahy",
			VerticalOptions = LayoutOptions.Fill
		};
		Grid.SetColumn(lblChyby, 3);
		Grid.SetRow(lblChyby, 1);
		lblChyby.SetBinding(VisualElement.IsVisibleProperty, "ExportVisible");
		var tapChyby = new TapGestureRecognizer { CommandParameter = cheChyby };
		tapChyby.SetBinding(TapGestureRecognizer.CommandProperty, "ClickSwitchCommand");
		lblChyby.GestureRecognizers.Add(tapChyby);
		panFiltry.Children.Add(lblChyby);

		hlavni.Children.Add(panFiltry);

		// seznam
		var boxPozadi = new BoxView { Margin = new Thickness(5, 0) };
		Grid.SetRow(boxPozadi, 3);
		hlavni.Children.Add(boxPozadi);

		var seznam = new CollectionView
		{
			Margin = new Thickness(5, 0, 10, 0),
			ItemTemplate = kontrolyTemplates,
			SelectionMode = SelectionMode.None,
			ItemSizingStrategy = ItemSizingStrategy.MeasureAllItems
		};
		Grid.SetRow(seznam, 3);
		seznam.SetBinding(Element.AutomationIdProperty, "VybranaZalozka");
		seznam.SetBinding(ItemsView.ItemsSourceProperty, "KontrolyData");
		hlavni.Children.Add(seznam);

		// stavový řádek
		var panStav = new StackLayout
		{
			Orientation = StackOrientation.Horizontal,
			Margin = new Thickness(0)
		};
		Grid.SetRow(panStav, 4);

		var imgPocet = new Image
		{
			Margin = new Thickness(5, 0),
			Source = new FontImageSource
			{
				Glyph = "table-list",
				FontFamily = "ico",
				Size = 22,
				Color = Colors.Black
			}
		};
		panStav.Children.Add(imgPocet);

		var lblPocet = new Label
		{
			MinimumWidthRequest = 55,
			VerticalTextAlignment = TextAlignment.Center
		};
		lblPocet.SetBinding(Label.TextProperty, new Binding("PocetZaznamu", stringFormat: "{0:D0}") { TargetNullValue = " ..." });
		panStav.Children.Add(lblPocet);

		var btnPomoc = new Button
		{
			Padding = new Thickness(5, 0),
			Margin = new Thickness(5, 2),
			ImageSource = new FontImageSource
			{
				Glyph = "hand-holding-medical",
				FontFamily = "ico",
				Size = 24,
				Color = Colors.OrangeRed
			},
			ContentLayout = new Button.ButtonContentLayout(Button.ButtonContentLayout.ImagePosition.Top, 0),
			TextColor = Colors.OrangeRed,
			FontSize = 12,
			Text = "",
			BackgroundColor = Colors.Blue
		};
		btnPomoc.SetBinding(VisualElement.IsVisibleProperty, "VzdalenaPomocVisible");
		btnPomoc.SetBinding(Button.CommandProperty, "VzdalenaPomocCommand");
		panStav.Children.Add(btnPomoc);

		var lblHint = new Label
		{
			Padding = new Thickness(-1),
			Margin = new Thickness(5, 0),
			FontSize = 14,
			FontAttributes = FontAttributes.Italic,
			LineBreakMode = LineBreakMode.WordWrap,
			MaxLines = 2,
			VerticalTextAlignment = TextAlignment.Center,
			HorizontalTextAlignment = TextAlignment.Center,
			HorizontalOptions = LayoutOptions.FillAndExpand
		};
		lblHint.SetBinding(Label.TextProperty, "StatusHintText");
		panStav.Children.Add(lblHint);

		var btnExport = new Button
		{
			Padding = new Thickness(5, 0),
			Margin = new Thickness(5, 2),
			ImageSource = new FontImageSource
			{
				Glyph = "file-export",
				FontFamily = "ico",
				Size = 24,
				Color = Colors.Black
			},
			BackgroundColor = Colors.Yellow,
			HorizontalOptions = LayoutOptions.End
		};
		btnExport.SetBinding(VisualElement.IsVisibleProperty, "ExportVisible");
		btnExport.SetBinding(Button.CommandProperty, "ExportCommand");
		panStav.Children.Add(btnExport);

		hlavni.Children.Add(panStav);

		Content = hlavni;
	}
}
