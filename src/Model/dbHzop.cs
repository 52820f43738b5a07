/*
 * Maps one row of the HZOP table, indexed by RefStaj and ZvireCislo, and makes it bindable through
 * PropertyChanged. The stored integer StavInt backs the unstored Stav, whose setter also notifies
 * the derived StavColor and ZobrazitPotvrdit; the three background colours exist only for display.
 * Animal and calf numbers are parsed into MLCisloKravy objects on first read and kept until
 * SaveAsync drops them. Records arrive from an MLHzop through the constructor and go back out
 * through ToMLHzop.
 */
using System;
using System.Threading.Tasks;
using static QuadeTec.SQLdatabase;
using SQLite;
using Newtonsoft.Json;
using Microsoft.Maui.Graphics;
using QuadeTecCommon;
using System.ComponentModel;
using Microsoft.Maui.Controls;

namespace QuadeTec.Model
{
    [Table("HZOP")]
    public class dbHzop : cBaseSqlTable, INotifyPropertyChanged
    {
        [Indexed]
        public long RefStaj { get; set; }

        [Indexed, MaxLength(16)]
        public string ZvireCislo { get; set; }

        public int Zmena { get; set; }

        public DateTime? DatOteleni { get; set; }

        public int? Pohlavi { get; set; }

        public int? Prubeh { get; set; }

        [MaxLength(16)]
        public string TeleCislo { get; set; }

        public DateTime? DatSave { get; set; }



        /// <summary>
        /// Not stored itself; reads and writes go through StavInt, and every set raises change
        /// events for Stav, StavColor, StavInt and ZobrazitPotvrdit so bound views refresh
        /// together.
        /// </summary>
        [Ignore]
        public StavHzop Stav { get => (StavHzop)StavInt; set { StavInt = (int)value; DoPropertyChanged(nameof(Stav)); DoPropertyChanged(nameof(StavColor)); DoPropertyChanged(nameof(StavInt)); DoPropertyChanged(nameof(ZobrazitPotvrdit)); } }
        /// <summary>
        /// The column that persists the state; it starts at -1 until a state is assigned.
        /// </summary>
        public int StavInt { get; set; } = -1;
        /// <summary>
        /// Novy gives light steel blue, Ok gives green, and every other state gives red.
        /// </summary>
        [Ignore, JsonIgnore]
        public Color StavColor => Stav switch
        {
            StavHzop.Novy => Colors.LightSteelBlue,
            StavHzop.Ok => Colors.Green,
            _ => Colors.Red,
        };


        [Ignore, JsonIgnore]
        public bool ZobrazitPotvrdit => Stav == StavHzop.Ceka;


        #region PropertyChanged

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void DoPropertyChanged(string AProp) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(AProp));

        #endregion
        #region PropertyChanged

        [Ignore, JsonIgnore]
        public Color ZmenaPozadi { get => FZmenaPozadi; set { FZmenaPozadi = value; DoPropertyChanged(nameof(ZmenaPozadi)); } }
        private Color FZmenaPozadi = Colors.Transparent;

        [Ignore, JsonIgnore]
        public Color PohlaviPozadi { get => FPohlaviPozadi; set { FPohlaviPozadi = value; DoPropertyChanged(nameof(PohlaviPozadi)); } }
        private Color FPohlaviPozadi = Colors.Transparent;

        [Ignore, JsonIgnore]
        public Color TelePozadi { get => FTelePozadi; set { FTelePozadi = value; DoPropertyChanged(nameof(TelePozadi)); } }
        private Color FTelePozadi = Colors.Transparent;

        #endregion

        #region Cislo krav

        private MLCisloKravy? __Krava;
        /// <summary>
        /// Parsed on first read and then reused, so a change to ZvireCislo shows here only after
        /// SaveAsync clears the cache.
        /// </summary>
        private MLCisloKravy FKrava => __Krava ?? (__Krava = new MLCisloKravy(ZvireCislo, MLTypZvirat.Kravy));

        /// <summary> Zkratka zeme </summary>
        [Ignore, JsonIgnore]
        public string KodZeme => FKrava.KodZeme;

        /// <summary> Pouze cislo s oddelovaci </summary>
        [Ignore, JsonIgnore]
        public string FormatovaneCislo => FKrava.FormatovaneCislo(true, false);

        /// <summary> Kod zeme + cislo </summary>
        [Ignore, JsonIgnore]
        public string CisloProDB => FKrava.GetCeleCisloProDB();


        private MLCisloKravy? __Tele;
        private MLCisloKravy FTele => __Tele ?? (__Tele = new MLCisloKravy(TeleCislo, MLTypZvirat.Kravy));

        /// <summary> Formatovane cislo telete </summary>
        [Ignore, JsonIgnore]
        public string FormatovaneTeleCislo => Zmena != 70 ? FTele.FormatovaneCislo(true, true) : TeleCislo;

        #endregion

        /// <summary>
        /// Stamps DatSave for any state but Novy, then drops both cached number parsers before
        /// saving.
        /// </summary>
        public override Task<bool> SaveAsync(bool AForceNew = false)
        {
            if (Stav != StavHzop.Novy)
                DatSave = DateTime.Now;
            __Krava = null;
            __Tele = null;
            return base.SaveAsync(AForceNew);
        }

        /// <summary>
        /// True for change codes 25 to 39 inclusive with a calving date and the same animal number:
        /// code 30 with a date matches, 40 does not.
        /// </summary>
        public bool PlatiPro(dbKontrolaPol APol) => Zmena >= 25 && Zmena <= 39 && DatOteleni.HasValue && APol.ZvireCislo == ZvireCislo;

        /// <summary>
        /// Obvod is always sent as 0; ID, RefStaj, Stav and DatSave are not carried over.
        /// </summary>
        public MLHzop ToMLHzop() => new MLHzop()
        {
            ZvireCislo = ZvireCislo,
            Zmena = Zmena,
            DatOteleni = DatOteleni,
            Obvod = 0,
            Pohlavi = Pohlavi,
            Prubeh = Prubeh,
            TeleCislo = TeleCislo,
        };


        public dbHzop() { }
        public dbHzop(long ARefStaj) : this() { RefStaj = ARefStaj; }
        public dbHzop(long ARefStaj, MLHzop AHzop) : this(ARefStaj)
        {
            ZvireCislo = AHzop.ZvireCislo;
            Zmena = AHzop.Zmena;
            DatOteleni = AHzop.DatOteleni;
            Pohlavi = AHzop.Pohlavi;
            Prubeh = AHzop.Prubeh;
            TeleCislo = AHzop.TeleCislo;
            // Imported records start as Ceka, which makes ZobrazitPotvrdit true.
            Stav = StavHzop.Ceka;
        }

    }
}
