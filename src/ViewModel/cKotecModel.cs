/*
 * Presents one pen slot of a grid as bindable state: the animal record, the control record, the
 * selection flag and the completion flag. From these it derives the label text, whether the
 * country code shows, the row count, the font size and the background colour. Each generated
 * property lists the derived properties it depends on, so the UI re-reads them when a source value
 * changes.
 */
using System;
using QuadeTec.Model;
using QuadeTecCommon;
using CommunityToolkit.Mvvm.ComponentModel;
using static QuadeTecCommon.MLConstants;
using TorteFen;
using Microsoft.Maui.Graphics;

namespace QuadeTec.ViewModel
{
    public partial class cKotecModel : ObservableObject
    {
        public int RowNo { get; set; }
        public int ColNo { get; set; }

        public int? Pozice => (KontrolaPol?.Pozice);
        /// <summary>
        /// Country code is read from the animal number parsed as a cow number; an empty slot gives
        /// null.
        /// </summary>
        public string? Zeme => (!JePrazdneMisto) ? (new MLCisloKravy(Zvire!.Cislo, MLTypZvirat.Kravy)).KodZeme : null;

        /// <summary>
        /// Order of precedence: an empty slot gives a placeholder, a pool sample gives its
        /// formatted number, collar mode gives the collar if one exists, and otherwise the piece
        /// code (defaulting via ToStringDef to "OBO" plus the collar) with leading zeros removed.
        /// </summary>
        public string  Kod => (JePrazdneMisto) ? " --- XXX ---" : ((JeBazen) ? Zvire!.FormatovaneCislo : ((ZobrazitObojky && MaObojek) ? Zvire!.Obojek!.ToString() : Zvire!.KodKusu.ToStringDef("OBO"+Zvire!.Obojek.ToStringDef("")).TrimStart('0') ));

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Zeme),nameof(VisibilityZeme),nameof(KodRowCount),nameof(Kod),nameof(MaObojek),nameof(FontSize))]
        private bool zobrazitObojky = false;

        [ObservableProperty]
        [NotifyPropertyChangedFor(
            nameof(JePrazdneMisto),
            nameof(MaObojek), 
            nameof(KodRowCount),
            nameof(Kod),
            nameof(VisibilityZeme),
            nameof(Zeme),
            nameof(JeBazen),
            nameof(FontSize)
            )]
        private dbZvire? zvire = null;

        public bool JePrazdneMisto => Zvire == null;
        /// <summary>
        /// A null country counts as cCeskeZvire, so the country is hidden for that value, for pool
        /// samples, and when a collar is shown instead of the code.
        /// </summary>
        public bool VisibilityZeme => (!ZobrazitObojky || !MaObojek) && (!JeBazen) && (Zeme.ToStringDef(MLConstants.cCeskeZvire) != MLConstants.cCeskeZvire);
        /// <summary>
        /// One text row when the country line is visible, otherwise two.
        /// </summary>
        public int KodRowCount => (!JePrazdneMisto && VisibilityZeme) ? 1 : 2;
        public int FontSize => (VisibilityZeme) ? 19 : 22;

        public bool MaObojek => (Zvire?.Obojek != null);
        public bool JeBazen => (Zvire?.JeBazenovyVzorek == true);

        [ObservableProperty]
        [NotifyPropertyChangedFor(
            nameof(Pozice),
            nameof(BarvaPozadi)
            )]
        private dbKontrolaPol? kontrolaPol = null;

        [ObservableProperty]
        [NotifyPropertyChangedFor(
            nameof(Pozice),
            nameof(BarvaPozadi)
            )]
        private bool jeKompletneZadana = false;
        
        [ObservableProperty]
        [NotifyPropertyChangedFor(
            nameof(BarvaPozadi)
        )]
        private bool jeVybran = false;

        /// <summary>
        /// Precedence: selection beats the removed state, which beats the completed state;
        /// otherwise the background is transparent.
        /// </summary>
        public Color BarvaPozadi => (JeVybran) ? App.GetResoucesColor("DojirnaVybranyKotec") : ((KontrolaPol?.JeVyrazena()==true) ? App.GetResoucesColor("DojirnaVyrazeno") : ((JeKompletneZadana) ? App.GetResoucesColor("DojirnaOdebrano") : Colors.Transparent ));

        public cKotecModel()
        {
        }
    }
}
