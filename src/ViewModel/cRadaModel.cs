/*
 * Holds one row's pens, keyed by pen number, and shows them two at a time. PageRady picks the
 * pair: page p shows pens 2p+1 and 2p+2, so page 0 shows pens 1 and 2 and page 3 shows pens 7 and
 * 8.
 */
using QuadeTec.Model;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Maui.Graphics;
using TorteFen;

namespace QuadeTec.ViewModel
{
    public partial class cRadaModel : ObservableObject
    {
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(KotecA),nameof(KotecB),nameof(JeKotecA),nameof(JeKotecB),nameof(JePrazdnyKotecA),nameof(JePrazdnyKotecB))]
        private int pageRady;

        /// <summary>
        /// Odd and even row numbers get alternating colours.
        /// </summary>
        public Color RowColor => (RowNo%2!=0)?App.GetResoucesColor("DojirnaRowOdd"):App.GetResoucesColor("DojirnaRowEven");

        /// <summary>
        /// An empty row reports 1.
        /// </summary>
        public int MaxCisloRady => (Kotce.Count > 0) ? Kotce.Max(x => x.Key) : 1;

        public ObservableDictionary<int, cKotecModel> Kotce { get; } = new ObservableDictionary<int, cKotecModel>();

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(RowColor))]
        private int rowNo = 1;

        public cRadaModel()
        {
            Kotce.CollectionChanged += (s,e) => 
            { 
                // The generated setter raises notifications only when the value changes. Switching
                // to another page and back makes KotecA, KotecB and their flags re-read after the
                // dictionary changes, while the page stays the same.
                var oldPage = PageRady;
                PageRady = (oldPage == 3) ? 0 : 3;
                PageRady = oldPage; 
            };
        }

        public cRadaModel(int ARowNo) : this()
        {
            this.RowNo = ARowNo ;
        }

        private int KotecACislo => PageRady * 2 + 1;
        private int KotecBCislo => PageRady * 2 + 2;

        public bool JeKotecA => Kotce.ContainsKey(KotecACislo);
        public bool JePrazdnyKotecA => !JeKotecA;

        /// <summary>
        /// Null when the current page has no pen under that number.
        /// </summary>
        public cKotecModel KotecA => (JeKotecA) ? Kotce[KotecACislo] : null;

        public bool JeKotecB => Kotce.ContainsKey(KotecBCislo);
        public bool JePrazdnyKotecB => !JeKotecB;

        public cKotecModel KotecB => (JeKotecB) ? Kotce[KotecBCislo] : null;
    }
}
