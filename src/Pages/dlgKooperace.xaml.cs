/*
 * Popup that lists the given MLKoop rows with summary rows filtered out, binds to itself, and
 * closes with result 1 or 2 depending on which command runs.
 */
using System.Linq;
using Microsoft.Maui.Controls;
using QuadeTecCommon;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;


namespace QuadeTec.Pages;

public partial class dlgKooperace : Popup
{

    public long OtevrenaStaj { get; set; }
    public int KoopPocet => Kooperace.Count;
    /// <summary>
    /// Read from the unfiltered BaseSource, because the filter hides the summary row; 0 when no
    /// summary row exists.
    /// </summary>
    public int KoopPolozek => Kooperace.BaseSource.FirstOrDefault(x => x.JeSumarizace)?.PocetPolozek ?? 0;

    public FiltredObservableCollection<MLKoop> Kooperace { get; } = new();


    public dlgKooperace(long AOtevrenaStaj, List<MLKoop> AData)
    {
        InitializeComponent();
        OtevrenaStaj = AOtevrenaStaj;

        Kooperace.BaseSource = AData;

        Kooperace.Filter(x => !x.JeSumarizace, 0);



        BindingContext = this;

    }

    [RelayCommand]
    private void Odeslat()
    {
        // The caller awaiting the popup receives 1.
        Close(1);
    }

    [RelayCommand]
    private void Stahnout()
    {
        // The caller receives 2.
        Close(2);
    }

}
