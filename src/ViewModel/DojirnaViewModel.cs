/*
 * Places animals from a searchable list into a grid of cRadaModel rows, whose Kotce dictionaries
 * are keyed by column number, and uses an in-page dialog to record each occupied cKotecModel's
 * dbKontrolaPol entry: sample box, position, Nadoj or exclusion code. Each edit of Hledani
 * restarts a one-shot 400 ms timer whose handler filters HledaniData and labels unmatched input,
 * and VlozitZvire uses those labels to pick, create or reject an animal before dropping it into
 * the selected kotec or the next free one. Opening the dialog sets DialogModel, which disables the
 * grid commands, and ZadatVzorek then waits on a TaskCompletionSource that only DialogClosePopup
 * completes. After each grid change DojirnaCheckRadky keeps one empty trailing row and writes a
 * JSON backup, which RestoreData rebuilds when the page hands over its parameters. The dialog and
 * scrolling code read HledatEdit, DataGrid, DialogVzorekEdit and DialogNadojEdit, which the page
 * has to assign.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using TorteFen;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using QuadeTec.Model;
using QuadeTec.Pages;
using QuadeTecCommon;
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using Point = System.Drawing.Point;

namespace QuadeTec.ViewModel
{
    public partial class DojirnaViewModel : cBaseViewModel
    {
        public DojirnaViewModel()
        {
            // The timer starts disabled with AutoReset off, so it fires once per Start; because
            // OnHledaniChanged restarts it on every edit, the filter only runs after typing pauses
            // for cSEARCH_INTERVAL.
            FFilterTimer = new System.Timers.Timer(cSEARCH_INTERVAL);
            FFilterTimer.Enabled = false;
            FFilterTimer.AutoReset = false;
            FFilterTimer.Elapsed += FFilterTimer_Elapsed;
            WeakReferenceMessenger.Default.Register<BarcodeMessage>(this, (r, m) =>
            {
                DoLogDebug("BarcodeMessage", $"nacteni kodu {m}...");
                // A barcode that arrives while no dialog is open is rejected with the failure
                // sound and does not reach the search field.
                if (!DialogVisible)
                {
                    App.PlaySound(false);
                    return;
                }
                // While the sample field is still editable, a scan becomes the Vzorkovnice and is
                // checked at once; once that code is confirmed, scanning the same label again
                // saves the dialog, so two scans of one label enter and commit it. A scan that
                // fits neither case is ignored.
                if (PovolitVzorek)
                {
                    Vzorkovnice = m.Value.Trim();
                    _ = DialogOveritVzorkovnici();
                }
                else if (PotvrzenaVzorkovnice && Vzorkovnice == m.Value.Trim())
                {
                    _ = DialogUlozit();
                }
            });
        }

        #region parametry z page

        [ObservableProperty]
        #region [ Restoring ]
        private bool restoring;

        #endregion [ Restoring ]
        [ObservableProperty]
        #region [ PoradiVzorku ]
        private int poradiVzorku;

        #endregion [ PoradiVzorku ]
        /// <summary>
        /// Reads the page parameters by fixed keys, and each cast requires the stored value to be
        /// exactly that type. Zvirata is assigned before RestoreData starts, so TypHledani has
        /// already been chosen from the animal list when the restored kotce read it for
        /// ZobrazitObojky.
        /// </summary>
        protected override void ParamsDictChanged(alnenexXmlDictionary<string, object> AValue)
        {
            base.ParamsDictChanged(AValue);
            OtevrenaStaj = (dbStaj)AValue["Staj"];
            Kontrola = (dbKontrola)AValue["Kontrola"];
            PoradiVzorku = (int)AValue["Vzorek"];
            Zvirata = (List<dbZvire>)AValue["Zvirata"];
            BezRad = (bool)AValue["BezRad"];
            BezVzorkuGlobal = (bool)AValue["BezVzorku"];
            BezNadojuGlobal = (bool)AValue["BezNadoju"];
            RestoreData();
        }

        /// <summary>
        /// Runs as async void, started without waiting by ParamsDictChanged. The backup maps a
        /// Point, holding RowNo in X and column number in Y as DojirnaZaloha writes it, to the
        /// animal or null. Example: keys (1,1), (1,2), (2,1) and (1,3) give a highest Y of 3, so
        /// PocetRad becomes 3 and rows 1 and 2 are created with each kotec stored under its Y.
        /// Restoring stays true until the very end, so the DojirnaZaloha call made by
        /// DojirnaCheckRadky in the finally block returns early and cannot overwrite the backup
        /// being read.
        /// </summary>
        private async void RestoreData()
        {
            if (App.Nastaveni.DojirnaBackup != null)
            {
                try
                {
                    DoLogDebug("NastaveniChanged", "Nalezena data pro obnovu rozpracovane kontroly: " + App.Nastaveni.DojirnaBackup);
                    var oObnova = JsonConvert.DeserializeObject<alnenexXmlDictionary<Point, dbZvire>>(App.Nastaveni.DojirnaBackup);
                    if ((oObnova?.Count ?? 0) > 0)
                    {
                        Restoring = true;
                        WorkingText = "Probíhá obnova, prosím čekejte...";
                        DoLogDebug("NastaveniChanged", "Cistim dojirnu...");
                        DojirnaData.Clear();
                        DoLogDebug("NastaveniChanged", "Spoustim obnovu...");
                        // PocetRad is raised here only when the backup uses a column above 2;
                        // otherwise it keeps its current value.
                        int iRada = oObnova.Max(x => x.Key.Y);
                        if (iRada > 2)
                        {
                            PocetRad = iRada;
                        }
                        // Ordering by X and looking the row up by RowNo means rows are added to
                        // DojirnaData in ascending RowNo, one per distinct X.
                        foreach (var oBackup in oObnova.OrderBy(x => x.Key.X))
                        {
                            var oRada = DojirnaData.FirstOrDefault(x => x.RowNo == oBackup.Key.X);
                            if (oRada == null)
                            {
                                DoLogDebug("NastaveniChanged", $"Zakladam radek {oBackup.Key.X}. dojirny...");
                                oRada = new cRadaModel(oBackup.Key.X);
                                DojirnaData.Add(oRada);
                            }
                            // An entry with a null animal still becomes a kotec, so empty places
                            // in the grid come back where they were.
                            DoLogDebug("NastaveniChanged", $"Vytvarim kotec (Zvire = {oBackup.Value?.Cislo ?? "-X-"}, X/Y = {oBackup.Key.X}/{oBackup.Key.Y})...");
                            var oKotec = new cKotecModel
                            {
                                Zvire = oBackup.Value,
                                ZobrazitObojky = TypHledani == TypyHledani.Obojek,
                                RowNo = oBackup.Key.X,
                                ColNo = oBackup.Key.Y
                            };
                            oRada.Kotce.Add(oBackup.Key.Y, oKotec);
                            if (oKotec.Zvire != null)
                            {
                                DoLogDebug("NastaveniChanged", "Vyhledani kontroly pro " + oKotec.Zvire.Cislo + "...");
                                // For an occupied kotec, the first stored record for that animal
                                // is reloaded, marked as being entered now and checked with JeOk
                                // to set JeKompletneZadana. If no record exists, NovaKontrola
                                // creates and saves a fresh one, and JeKompletneZadana is left
                                // untouched in that branch.
                                var tKontroly = await OtevrenaStaj.GetKontrolaPol(oKotec.Zvire);
                                if (tKontroly?.Count > 0)
                                {
                                    oKotec.KontrolaPol = tKontroly[0];
                                    oKotec.KontrolaPol.JeNoveZadavana = true;
                                    oKotec.JeKompletneZadana = oKotec.KontrolaPol.JeOk(PoradiVzorku, BezVzorkuGlobal, BezNadojuGlobal);
                                }
                                else
                                {
                                    oKotec.KontrolaPol = await NovaKontrola(oKotec.Zvire);
                                }
                            }
                        }
                    }
                    else
                    {
                        DoLogInfo("NastaveniChanged", "Obnova rozpracované kontroly neobsahuje žádný záznam.", "Informace", LogMessageType.Toast);
                    }
                }
                catch (Exception oErr)
                {
                    // Any failure while parsing or rebuilding is only logged; the rows built up to
                    // that point stay in DojirnaData.
                    DoLogError("NastaveniChanged", @"Obnovení rozpracované kontroly selhalo (" + oErr.Message + @")!");
                }
                finally
                {
                    // Runs after success and after failure alike, so even a failed restore ends
                    // with the trailing empty row in place.
                    DoLogDebug("NastaveniChanged", "Finalizace obnovy - kontrola radku...");
                    DojirnaCheckRadky();
                    Restoring = false;
                }
            }
            else
            {
                // With no backup, DojirnaCheckRadky adds the first empty row, and the
                // DojirnaZaloha call inside it sees a single row and stores null.
                DojirnaCheckRadky();
            }
        }

        #region [ OtevrenaStaj ]
        public dbStaj OtevrenaStaj { get; set; }

        #endregion [ OtevrenaStaj ]
        #region [ Kontrola ]
        public dbKontrola Kontrola { get; set; }

        #endregion [ Kontrola ]
        #region [ BezVzorkuGlobal ]
        public bool BezVzorkuGlobal { get; set; }

        #endregion [ BezVzorkuGlobal ]
        #region [ BezNadojuGlobal ]
        public bool BezNadojuGlobal { get; set; }

        #endregion [ BezNadojuGlobal ]
        #region [ Zvirata ]
        /// <summary>
        /// The getter builds a new list from HledaniData's full source, not from the filtered view.
        /// The setter replaces that source, resets the filter and picks the search mode: Obojek
        /// when any animal has an Obojek above zero, otherwise Cislo.
        /// </summary>
        public List<dbZvire> Zvirata
        {
            get => HledaniData.BaseSource.ToList();
            set
            {
                HledaniData.BaseSource = value;
                HledaniData.Filter(x => x.Cislo == "");
                TypHledani = TypyHledani.Obojek;
                if (!value.Any(x => x.Obojek > 0))
                {
                    TypHledani = TypyHledani.Cislo;
                }
            }
        }
        #endregion [ Zvirata ]

        /// <summary>
        /// IDs of every animal currently standing in any kotec, rebuilt on each read; both search
        /// filters use it to hide animals already in the grid.
        /// </summary>
        private long[] FIdZviratDojirna => DojirnaData.SelectMany(x => x.Kotce.Values).Where(x => x.Zvire != null).Select(x => x.Zvire.ID).ToArray();

        #endregion parametry z page

        #region [ HledaniData ]
        public FiltredObservableCollection<dbZvire> HledaniData { get; } = [];
        /// <summary>
        /// True until the first timer run, which switches both display flags on once before
        /// clearing them.
        /// </summary>
        private bool FHledaniFirst = true;
        #endregion [ HledaniData ]

        #region [ HledatEdit ]
        public Entry HledatEdit { get; set; }

        #endregion [ HledatEdit ]

        public ListView DataGrid;

        [ObservableProperty]
        #region [ HledaniPlaceholder ]
        private string hledaniPlaceholder;

        #endregion [ HledaniPlaceholder ]

        [ObservableProperty]
        #region [ Hledani ]
        private string hledani;

        /// <summary>
        /// Each edit marks a running search as cancelled and restarts the full wait, so three
        /// keystrokes 100 ms apart give one filter run 400 ms after the last. While the dialog is
        /// open the timer is stopped and not restarted, so the list keeps its previous state.
        /// </summary>
        partial void OnHledaniChanged(string value)
        {
            FSearchCanceled = true;
            FFilterTimer.Stop();
            FFilterTimer.Interval = cSEARCH_INTERVAL;
            if (!DialogVisible)
            {
                FFilterTimer.Start();
            }
        }

        #endregion [ Hledani ]

        #region [ TypHledani ]
        public enum TypyHledani { [System.ComponentModel.Description("ČÍS")] Cislo = 0, [System.ComponentModel.Description("OBO")] Obojek = 1 };

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(TypHledaniText), nameof(TypHledaniBarva), nameof(HledaniZvireFA), nameof(HledaniObojkyFA))]
        #region [ TypHledani ]
        private TypyHledani typHledani;

        /// <summary>
        /// The placeholder appears only in Cislo mode, which matches the two-character minimum the
        /// filter applies there. Every existing kotec shows or hides its Obojek along with the
        /// mode.
        /// </summary>
        partial void OnTypHledaniChanged(TypyHledani value)
        {
            HledaniPlaceholder = value == TypyHledani.Cislo ? "min 2 číslice" : "";
            foreach (var oKotec in DojirnaData.SelectMany(x => x.Kotce))
            {
                oKotec.Value.ZobrazitObojky = value == TypyHledani.Obojek;
            }
        }

        #endregion [ TypHledani ]
        public string TypHledaniText => TypHledani.GetDescription();
        public Color TypHledaniBarva => TypHledani == TypyHledani.Obojek ? Colors.LimeGreen : Colors.Yellow;
        public FontAttributes HledaniZvireFA => TypHledani == TypyHledani.Cislo ? FontAttributes.Bold : FontAttributes.None;
        public FontAttributes HledaniObojkyFA => TypHledani == TypyHledani.Obojek ? FontAttributes.Bold : FontAttributes.None;

        #endregion [ TypHledani ]
        [ObservableProperty]
        #region [ HledaniZobrazitData ]
        private bool hledaniZobrazitData;

        #endregion [ HledaniZobrazitData ]

        [ObservableProperty]
        #region [ HledaniZobrazitChybu ]
        private bool hledaniZobrazitChybu;

        #endregion [ HledaniZobrazitChybu ]

        [ObservableProperty]
        #region [ HledaniChyba ]
        private string hledaniChyba;

        #endregion [ HledaniChyba ]

        [ObservableProperty]
        #region [ HledaniKod ]
        private string hledaniKod = "";

        #endregion [ HledaniKod ]

        [ObservableProperty]
        #region [ HledaniBarva ]
        private Color hledaniBarva = App.GetResoucesColor("SemitransparentGreen");

        #endregion [ HledaniBarva ]

        [ObservableProperty]
        #region [ PanelHledaniBarva ]
        private Color panelHledaniBarva = Colors.Transparent;

        #endregion [ PanelHledaniBarva ]

        [ObservableProperty]
        #region [ JeVybranKotec ]
        private bool jeVybranKotec;

        #endregion [ JeVybranKotec ]

        private cKotecModel __KotecVyber = null;
        /// <summary>
        /// The empty kotec that VybratKotec picked as the target of the next VlozitZvire; null
        /// means the next animal goes into the first free row of the cursor column. The setter
        /// clears JeVybran on the old kotec before marking the new one, so at most one kotec is
        /// marked through it.
        /// </summary>
        private cKotecModel FKotecVyber
        {
            get => __KotecVyber;
            set
            {
                if (__KotecVyber != null)
                {
                    DoLogDebug("FKotecVyber_set", $"Rusim vyber kotce {__KotecVyber.RowNo}/{__KotecVyber.ColNo}...");
                    __KotecVyber.JeVybran = false;
                }
                __KotecVyber = value;
                if (value != null)
                {
                    DoLogDebug("FKotecVyber_set", $"Vyber kotce {value.RowNo}/{value.ColNo}...");
                    value.JeVybran = true;
                }
                // PovolitPrepinaniRad becomes true exactly when nothing is selected, and
                // JeVybranKotec takes the opposite value, so switching columns is blocked while a
                // target kotec is chosen.
                JeVybranKotec = !(PovolitPrepinaniRad = value == null);
                PanelHledaniBarva = PovolitPrepinaniRad ? Colors.Transparent : App.GetResoucesColor("DojirnaVybranyKotec");
            }
        }

        #region [ Radky ]
        public ObservableCollection<cRadaModel> DojirnaData { get; } = [];

        [ObservableProperty]
        #region [ PovolitPrepinaniRad ]
        private bool povolitPrepinaniRad = true;

        #endregion [ PovolitPrepinaniRad ]

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ZobrazitRady))]
        #region [ BezRad ]
        private bool bezRad;

        /// <summary>
        /// Turning BezRad on sets PocetRad to 0, which hides RadaB and makes ZmenitKurzorRady do
        /// nothing; turning it off does not restore the old count.
        /// </summary>
        partial void OnBezRadChanged(bool value)
        {
            if (value)
            {
                PocetRad = 0;
            }
        }

        public bool ZobrazitRady => !BezRad;
        #endregion [ BezRad ]

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(VisibleRadaB))]
        #region [ PocetRad ]
        private int pocetRad = 2;

        #endregion [ PocetRad ]


        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(BackRadaA), nameof(BackRadaB), nameof(ValRadaA), nameof(ValRadaB), nameof(PageRady), nameof(VisibleRadaB))]
        #region [ KurzorRady ]
        private int kurzorRady = 1;

        /// <summary>
        /// Rows are assigned the new page only when theirs differs, and the list then scrolls to
        /// the last occupied row of the new cursor column.
        /// </summary>
        partial void OnKurzorRadyChanged(int value)
        {
            foreach (var oRada in DojirnaData)
            {
                if (oRada.PageRady != PageRady)
                {
                    oRada.PageRady = PageRady;
                }
            }
            GotoEndOfList();
        }

        /// <summary>
        /// Columns are shown two per page: a cursor of 1 or 2 is page 0 with labels 1 and 2, and a
        /// cursor of 3 or 4 is page 1 with labels 3 and 4. Example: PocetRad 3 with cursor 3 gives
        /// ValRadaA 3 and ValRadaB 4, and since 4 is above 3 the second label is hidden.
        /// </summary>
        public int PageRady => KurzorRady <= 2 ? 0 : 1;
        /// <summary>
        /// The left label is highlighted for odd cursor values and the right label for even ones.
        /// </summary>
        public Color BackRadaA => KurzorRady.IsInSetOfValues(new int[] { 1, 3 }) ? App.GetResoucesColor("DojirnaRadaVybrano") : Colors.Transparent;
        public int ValRadaA => PageRady * 2 + 1;
        public Color BackRadaB => KurzorRady.IsInSetOfValues(new int[] { 2, 4 }) ? App.GetResoucesColor("DojirnaRadaVybrano") : Colors.Transparent;
        public int ValRadaB => ValRadaA + 1;
        public bool VisibleRadaB => ValRadaB <= PocetRad;

        #endregion [ Kurzor ]

        #endregion [ Radky ]

        #region [ Dialog ]

        /// <summary>
        /// The kotec being edited; a non-null value means the dialog is open. A change refreshes
        /// the visibility flags and the CanExecute of the grid commands bound to ControlsEnable, so
        /// the grid cannot change while a dialog waits.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(DialogVisible), nameof(ControlsEnable), nameof(VzorekVisible), nameof(NadojVisible), nameof(NadojBackVisible), nameof(VyrazeniVisible), nameof(OdebratVisible))]
        [NotifyCanExecuteChangedFor(nameof(ZmenTypHledaniCommand), nameof(VlozitBazenCommand), nameof(ZmenitRadyCommand), nameof(ZmenitKurzorRadyCommand), nameof(VycistitRaduCommand), nameof(VybratKotecCommand))]
        #region [ DialogModel ]
        private cKotecModel dialogModel;

        public bool DialogVisible => DialogModel != null;
        public bool ControlsEnable => !DialogVisible;
        public bool VzorekVisible => !BezVzorkuGlobal;
        /// <summary>
        /// Nadoj entry and exclusion are both hidden for a JeBazen kotec, and Nadoj entry is also
        /// hidden when it is off globally.
        /// </summary>
        public bool NadojVisible => !BezNadojuGlobal && !(DialogModel?.JeBazen ?? false);
        public bool NadojBackVisible => NadojVisible && !ZakazatNadoj;
        public bool VyrazeniVisible => !(DialogModel?.JeBazen ?? false);
        /// <summary>
        /// Needs a RowNo above 0; the BezRad path in VlozitZvire never assigns RowNo, because that
        /// kotec is not placed in a row.
        /// </summary>
        public bool OdebratVisible => DialogModel?.RowNo > 0;
        #endregion [ DialogModel ]

        #region [ Vzorkovnice ]

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PozadiEditVzorek))]
        #region [ Vzorkovnice ]
        private string vzorkovnice;

        /// <summary>
        /// Any edit of the box code drops the previous error mark, so the red background stays only
        /// for the exact code that failed.
        /// </summary>
        partial void OnVzorkovniceChanged(string value)
        {
            ChybaVzorkovnice = false;
        }

        #endregion [ Vzorkovnice ]

        [ObservableProperty]
        #region [ Pozice ]
        private int? pozice;

        #endregion [ Pozice ]

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PovolitVzorek), nameof(PozadiEditVzorek))]
        #region [ BezVzorkuLocal ]
        private bool bezVzorkuLocal;

        #endregion [ BezVzorkuLocal ]

        private bool FCleaning = false;
        /// <summary>
        /// While FCleaning is set, DialogClearData's resets pass through without effect. Turning
        /// BezVzorkuLocal on drops the confirmation, box code and position; turning it off with no
        /// position fetches the next free position from the database after the setter has already
        /// returned.
        /// </summary>
        async partial void OnBezVzorkuLocalChanged(bool value)
        {
            if (FCleaning)
            {
                return;
            }
            PotvrzenaVzorkovnice = false;
            if (BezVzorkuLocal)
            {
                Vzorkovnice = "";
                Pozice = null;
            }
            else if (Pozice == null)
            {
                Pozice = await GetPozice(DialogModel);
            }
        }


        /// <summary>
        /// The sample field is editable only while a sample is required locally and its code is not
        /// yet confirmed.
        /// </summary>
        public bool PovolitVzorek => !BezVzorkuLocal && !PotvrzenaVzorkovnice;
        /// <summary>
        /// Red only while the field is editable and focused and the code either isn't 6 characters
        /// or failed its check: a focused "12345" is red, and "123456" is white unless
        /// ChybaVzorkovnice is set. DialogFocusedControl announces this property, so a change of
        /// focus repaints it.
        /// </summary>
        public Color PozadiEditVzorek
        {
            get
            {
                if (PovolitVzorek)
                {
                    if ((Vzorkovnice?.Length != 6 || ChybaVzorkovnice) && DialogVzorekEdit.IsFocused)
                    {
                        return Colors.PaleVioletRed;
                    }
                    else
                    {
                        return Colors.White;
                    }
                }
                else
                {
                    return App.GetResoucesColor("DialogDisabledBack");
                }
            }
        }

        #endregion [ Vzorkovnice ]

        #region [ Nadoj ]

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PozadiEditNadoj))]
        #region [ Nadoj ]
        private double? nadoj;

        #endregion [ Nadoj ]

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(JeVyrazena))]
        #region [ KodVyrazeni ]
        private int? kodVyrazeni;

        #endregion [ KodVyrazeni ]

        public bool JeVyrazena => KodVyrazeni.ToStringDef() != "";

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PovolitNadoj), nameof(PozadiEditNadoj))]
        #region [ BezNadojeLocal ]
        private bool bezNadojeLocal;

        #endregion [ BezNadojeLocal ]

        public bool PovolitNadoj => !BezNadojeLocal;
        /// <summary>
        /// Same scheme for Nadoj: red while focused when JeNadojEkuOK rejects the value, with an
        /// empty Nadoj checked as 0.
        /// </summary>
        public Color PozadiEditNadoj
        {
            get
            {
                if (!BezNadojeLocal)
                {
                    if (!Nadoj.GetValueOrDefault().JeNadojEkuOK(MLTypZvirat.Kravy) && DialogNadojEdit.IsFocused)
                    {
                        return Colors.PaleVioletRed;
                    }
                    else
                    {
                        return Colors.White;
                    }
                }
                else
                {
                    return App.GetResoucesColor("DialogDisabledBack");
                }
            }
        }

        #endregion [ Nadoj ]

        #region [ Potvrzeni ]
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PozadiEditVzorek), nameof(PovolitVzorek))]
        #region [ PotvrzenaVzorkovnice ]
        private bool potvrzenaVzorkovnice;

        #endregion [ PotvrzenaVzorkovnice ]

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PozadiEditVzorek))]
        #region [ ChybaVzorkovnice ]
        private bool chybaVzorkovnice;

        #endregion [ ChybaVzorkovnice ]

        [ObservableProperty]
        #region [ PovolitPozici ]
        private bool povolitPozici;

        #endregion [ PovolitPozici ]

        /// <summary>
        /// Set by ZadatVzorek when the kotec already holds a positive Nadoj; the value then shows
        /// in blue without its edit background until DialogNadojClick unlocks it.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(TextNadoj), nameof(NadojBackVisible))]
        #region [ ZakazatNadoj ]
        private bool zakazatNadoj;

        #endregion [ ZakazatNadoj ]

        #endregion [ Potvrzeni ]

        #region [ Input ]

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PozadiEditVzorek), nameof(PozadiEditNadoj))]
        #region [ DialogFocusedControl ]
        private Guid dialogFocusedControl;

        #endregion [ DialogFocusedControl ]

        public Entry DialogVzorekEdit;
        public Entry DialogNadojEdit;
        public Color TextNadoj => ZakazatNadoj ? Colors.Blue : Colors.Black;

        #endregion [ Input ]

        #region [ Button ]
        /// <summary>
        /// When true the OK button reads Další, and after a confirmed save ZadatVzorek opens the
        /// occupied kotec of the same column in the next row.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(DialogButtonOkText))]
        #region [ DialogPokracovat ]
        private bool dialogPokracovat;

        #endregion [ DialogPokracovat ]

        public Button DialogOkButton;
        public string DialogButtonOkText => DialogPokracovat ? "Další" : "Uložit";

        #endregion [ Button ]

        #region [ Messages ]

        [ObservableProperty]
        #region [ DialogMessage ]
        private string dialogMessage;

        [ObservableProperty]
        #region [ DialogMessageColor ]
        private Color dialogMessageColor = Colors.Black;

        #endregion [ DialogMessageColor ]

        private void DialogLogInfo(string AFrom, string AMsg)
        {
            DoLogDebug(AFrom, AMsg);
            DialogMessage = AMsg;
            DialogMessageColor = Colors.Black;
        }
        /// <summary>
        /// The log entry carries the full exception report, while the dialog shows only the short
        /// text, or the exception's own message when AMsg is null.
        /// </summary>
        private void DialogLogErr(string AFrom, string AMsg, Exception ADetail = null)
        {
            DoLogErrorSilent(AFrom, AMsg + (ADetail != null ? ADetail.GetFullReport() : null));
            DialogMessage = AMsg ?? ADetail?.Message;
            DialogMessageColor = Colors.Red;
        }
        private void DialogLogClear()
        {
            DialogMessage = "";
            DialogMessageColor = Colors.Black;
        }

        #endregion [ DialogMessage ]

        #endregion [ Messages ]

        #endregion [ Dialog ]

        /// <summary>
        /// Setting TypHledani runs OnTypHledaniChanged, but the current search text is not filtered
        /// again, because only edits of Hledani restart the filter timer.
        /// </summary>
        [RelayCommand(CanExecute = nameof(ControlsEnable))]
        private void ZmenTypHledani()
        {
            if (TypHledani == TypyHledani.Cislo)
            {
                TypHledani = TypyHledani.Obojek;
            }
            else
            {
                TypHledani = TypyHledani.Cislo;
            }
        }

        public const string cBednaVJineKontrole = "Bedna je již přiřazena jiné neodeslané kontrole, přesunout sem?";
        internal const string cBazen = "777777"; // bazenovy vzorek
        /// <summary>
        /// Putting cBazen into Hledani starts the usual debounced filter; the cursor is moved
        /// behind the text so typing can continue.
        /// </summary>
        [RelayCommand(CanExecute = nameof(ControlsEnable))]
        private void VlozitBazen()
        {
            Hledani = cBazen;
            if (HledatEdit != null)
            {
                HledatEdit.Focus();
                HledatEdit.CursorPosition = HledatEdit.Text.Length;
            }
        }

        #region [ FilterTimer ]
        /// <summary>
        /// Debounce delay in milliseconds, used when the timer is built and on every restart.
        /// </summary>
        internal const int cSEARCH_INTERVAL = 400;
        /// <summary>
        /// Set by each edit and cleared at the start and end of every run; a run checks it before
        /// filtering and again before publishing its result flags.
        /// </summary>
        private bool FSearchCanceled = false;
        #region [ FFilterTimer ]
        private readonly System.Timers.Timer FFilterTimer;

        /// <summary>
        /// Runs on a timer thread after the debounce, and VlozitZvire also calls it directly with
        /// null arguments. Both flags are cleared first, so cancelled or too-short input leaves
        /// neither the list nor a message visible.
        /// </summary>
        private void FFilterTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            #region [ OnHledaniChanged ]
            Working = true;
            FSearchCanceled = false;
            try
            {
                DoLogDebug("OnHledaniChanged", "Zmena vyhledavani...");
                if (FHledaniFirst)
                {
                    HledaniZobrazitChybu = true;
                    HledaniZobrazitData = true;
                    FHledaniFirst = false;
                }
                HledaniZobrazitChybu = false;
                HledaniZobrazitData = false;
                var sFilter = Hledani.ToStringDef().Trim();
                HledaniKod = sFilter;
                // Filtering needs at least 2 characters in Cislo mode or 1 in Obojek mode: "7" is
                // searched only in Obojek mode, while "12" is searched in both.
                var bFiltrovat = sFilter.Length > 1 || (sFilter.Length > 0 && TypHledani == TypyHledani.Obojek);
                if (bFiltrovat)
                {
                    if (FSearchCanceled)
                    {
                        DoLogDebug("OnHledaniChanged", $"Preruseni hledani (filtr)...");
                        return;
                    }
                    DoLogDebug("OnHledaniChanged", $"Vyhledavam {TypHledaniText} {sFilter}...");
                    if (TypHledani == TypyHledani.Cislo)
                    {
                        // Cislo mode keeps unplaced animals whose KodKusu contains the text
                        // anywhere, passing 15 as the second Filter argument.
                        HledaniData.Filter(x => !x.ID.IsInSetOfValues(FIdZviratDojirna) && x.KodKusu.ToStringDef().Contains(sFilter), 15);
                    }
                    else
                    {
                        // Obojek mode keeps unplaced animals with an exact Obojek match, or, once
                        // the text reaches the minimum cow-number length, those whose Cislo ends
                        // with it.
                        HledaniData.Filter(x => !x.ID.IsInSetOfValues(FIdZviratDojirna) && (x.Obojek.ToString() == sFilter || (sFilter.Length >= MLConstants.MinDelkaCisla(MLTypZvirat.Kravy) && x.Cislo.EndsWith(sFilter))));
                    }
                    DoLogDebug("OnHledaniChanged", $"Vyhledano ({HledaniData.Count})...");
                }
                if (FSearchCanceled)
                {
                    DoLogDebug("OnHledaniChanged", $"Preruseni hledani (zobrazeni)...");
                    return;
                }
                // The HledaniChyba labels set below are compared by VlozitZvire to decide whether
                // a new animal may be created, so their exact text matters. A message shows only
                // when a filter ran and found nothing.
                HledaniZobrazitChybu = bFiltrovat && HledaniData.Count == 0;
                HledaniZobrazitData = bFiltrovat && !HledaniZobrazitChybu;
                if (HledaniZobrazitChybu)
                {
                    DoLogDebug("OnHledaniChanged", $"Zobrazuji 'chybu'...");
                    MLCisloKravy oKrava = new (sFilter, MLTypZvirat.Kravy);
                    HledaniChyba = "";
                    // Text below the minimum length is marked orange; in Obojek mode it turns red
                    // with DUPLICITA: when some placed animal already has that Obojek, and
                    // non-numeric text is compared as -1.
                    if (sFilter.Length < MLConstants.MinDelkaCisla(MLTypZvirat.Kravy))
                    {
                        HledaniBarva = App.GetResoucesColor("SemitransparentOrange");
                        if (TypHledani == TypyHledani.Obojek)
                        {
                            HledaniChyba = "???";
                            if (DojirnaData.Any(x => x.Kotce.Values.Any(y => y.Zvire?.Obojek == sFilter.ParseAsInt(-1))))
                            {
                                HledaniBarva = App.GetResoucesColor("SemitransparentRed");
                                HledaniChyba = "DUPLICITA:";
                            }
                        }
                        else
                        {
                            // In Cislo mode, short text starting with cBazen shows BAZEN as the
                            // code and gets no label.
                            if (Hledani.StartsWith(cBazen))
                            {
                                HledaniKod = "BAZEN";
                            }
                            else
                            {
                                HledaniChyba = "???";
                            }
                        }
                    }
                    else
                    {
                        // Full-length text shows the formatted number. It is red with DUPLICITA:
                        // when that number is already in the grid, red with SPOJENÉ: when the open
                        // stable JeSpojena and it is not a bazen sample, and otherwise green with
                        // NOVÁ: for a cow or NOVÝ: for a bazen sample.
                        HledaniKod = oKrava.FormatovaneCislo(false, true);
                        HledaniBarva = App.GetResoucesColor("SemitransparentRed");
                        if (DojirnaData.Any(x => x.Kotce.Values.Any(y => y.Zvire?.CisloProDB == oKrava.GetCeleCisloProDB())))
                        {
                            HledaniChyba = "DUPLICITA:";
                        }
                        else if (OtevrenaStaj.JeSpojena && !oKrava.JeBazenovyVzorek)
                        {
                            HledaniChyba = "SPOJENÉ:";
                        }
                        else
                        {
                            HledaniBarva = App.GetResoucesColor("SemitransparentGreen");
                            if (!oKrava.JeBazenovyVzorek)
                            {
                                HledaniChyba = "NOVÁ:";
                            }
                            else
                            {
                                HledaniChyba = "NOVÝ:";
                            }
                        }
                    }
                }
                else if (HledaniZobrazitData)
                {
                    DoLogDebug("OnHledaniChanged", $"Zobrazuji data...");
                }
            }
            finally
            {
                Working = false;
                FSearchCanceled = false;
            }
            #endregion [ OnHledaniChanged ]
        }
        #endregion [ FFilterTimer ]
        #endregion [ FilterTimer ]

        #region [ NastaveniChanged ]

        #region [ DojirnaZaloha ]
        /// <summary>
        /// Cycles the column count: below 4 it grows by one, and at 4 it drops back to the highest
        /// MaxCisloRady of any row but not below 2. Example: 2, 3, 4, then 3 if column 3 is the
        /// highest in use, or 2 if nothing goes past column 2; a cursor beyond the new count
        /// returns to 1.
        /// </summary>
        [RelayCommand(CanExecute = nameof(ControlsEnable))]
        private void ZmenitRady()
        {
            if (PocetRad < 4)
            {
                PocetRad++;
            }
            else
            {
                var iMinRady = 0;
                if (DojirnaData.Any())
                {
                    iMinRady = DojirnaData.Max(x => x.MaxCisloRady);
                }
                if (iMinRady < 2)
                {
                    iMinRady = 2;
                }
                PocetRad = iMinRady;
                if (KurzorRady > PocetRad)
                {
                    KurzorRady = 1;
                }
            }
        }
        /// <summary>
        /// Moves the cursor to the next column, wrapping from PocetRad back to 1; with PocetRad 0,
        /// as in BezRad mode, nothing moves.
        /// </summary>
        [RelayCommand(CanExecute = nameof(ControlsEnable))]
        private void ZmenitKurzorRady()
        {
            if (PocetRad != 0)
            {
                if (KurzorRady == PocetRad)
                {
                    KurzorRady = 1;
                }
                else
                {
                    KurzorRady++;
                }
                OnPropertyChanged(nameof(BackRadaA));
                OnPropertyChanged(nameof(BackRadaB));
            }
        }

        /// <summary>
        /// Removes column ACislo from every row only if each occupied kotec in it is complete; one
        /// occupied, incomplete kotec cancels the whole action without a message. Only the grid
        /// entries go; their records are not deleted. DojirnaCheckRadky then trims trailing rows
        /// left empty down to one and saves the backup.
        /// </summary>
        [RelayCommand(CanExecute = nameof(ControlsEnable))]
        private void VycistitRadu(int ACislo)
        {
            if (Working)
            {
                return;
            }
            Working = true;
            try
            {
                if (DojirnaData.Where(x => x.Kotce.ContainsKey(ACislo)).Any(x => !x.Kotce[ACislo].JePrazdneMisto && !x.Kotce[ACislo].JeKompletneZadana))
                {
                    return;
                }
                DoLogDebug("VycistitRadu", $"Spoustim cistreni rady {ACislo}...");
                foreach (var oRada in DojirnaData)
                {
                    if (oRada.Kotce.ContainsKey(ACislo))
                    {
                        oRada.Kotce.Remove(ACislo);
                    }
                }
                DojirnaCheckRadky();
                DoLogDebug("VycistitRadu", "Vycisteno, uvolnovani pameti...");
                GC.Collect();
                DoLogDebug("VycistitRadu", "Hotovo...");
            }
            finally
            {
                Working = false;
            }
        }

        /// <summary>
        /// Writes every kotec, empty ones included, as Point(RowNo, ColNo) mapped to its animal
        /// into App.Nastaveni.DojirnaBackup and saves the settings; RestoreData reads the same
        /// shape. Nothing is written during a restore or in BezRad mode, and errors are only logged
        /// silently so grid work goes on.
        /// </summary>
        private async Task DojirnaZaloha()
        {
            if (Restoring || BezRad)
            {
                return;
            }
            if (App.Nastaveni != null)
            {
                try
                {
                    DoLogDebug("DojirnaZaloha", "Spoustim zalohu...");
                    // When called after DojirnaCheckRadky, a single row is the empty trailing one,
                    // so with one row or none the backup is cleared.
                    if (DojirnaData.Count > 1)
                    {
                        alnenexXmlDictionary<Point, dbZvire> oBackup = [];
                        foreach (var oKotec in DojirnaData.SelectMany(x => x.Kotce.Values))
                        {
                            oBackup.Add(new Point(oKotec.RowNo, oKotec.ColNo), oKotec.Zvire);
                        }
                        App.Nastaveni.DojirnaBackup = JsonConvert.SerializeObject(oBackup);
                    }
                    else
                    {
                        App.Nastaveni.DojirnaBackup = null;
                    }
                    await App.Nastaveni.SaveAsync(false);
                }
                catch (Exception oErr)
                {
                    DoLogErrorSilent(oErr, "DojirnaZaloha");
                }
            }
        }
        #endregion [ DojirnaZaloha ]

        #region [ DojirnaCheckRadky ]
        /// <summary>
        /// Returns the lowest-RowNo row that lacks a kotec in column ARada, or the first row when
        /// no row uses that column. Example: column 1 used in rows 1 and 2 with row 3 empty gives
        /// row 3. First throws when every row already has the column, so callers depend on
        /// DojirnaCheckRadky keeping an empty last row; the fallback needs at least one row.
        /// </summary>
        private cRadaModel GetPrvniPradnyRadekRady(int ARada)
        {
            if (DojirnaData.Any(x => x.Kotce.ContainsKey(ARada)))
            {
                return DojirnaData.OrderBy(x => x.RowNo).First(x => !x.Kotce.ContainsKey(ARada));
            }
            else
            {
                return DojirnaData[0];
            }
        }
        /// <summary>
        /// A new row gets one more than the highest RowNo, or 1 for an empty grid.
        /// </summary>
        private void DojirnaNovyRadek()
        {
            DojirnaData.Add(new cRadaModel(DojirnaData.Any() ? DojirnaData.Max(x => x.RowNo) + 1 : 1));
        }
        /// <summary>
        /// Keeps exactly one empty row at the end. It adds a row when the last one holds a kotec,
        /// and while the row before the last is also empty it removes the last and runs again.
        /// Example: kotce counts [2,0,0] shrink to [2,0], and [2] grows to [2,0]. Each pass also
        /// starts a backup that is not awaited, and scrolls. Nothing happens in BezRad mode.
        /// </summary>
        private void DojirnaCheckRadky()
        {
            if (BezRad)
            {
                return;
            }
            if (DojirnaData.Count == 0 || DojirnaData.Last().Kotce.Count > 0)
            {
                DojirnaNovyRadek();
            }
            else if (DojirnaData.Count > 1 && DojirnaData[DojirnaData.Count - 2].Kotce.Count == 0)
            {
                DojirnaData.Remove(DojirnaData.Last());
                DojirnaCheckRadky();
            }
            DojirnaZaloha();
            GotoEndOfList();
        }
        /// <summary>
        /// Scrolls to the last row that holds a kotec in the cursor column, using RowNo - 1 as the
        /// index into DojirnaData; that matches when rows are numbered 1, 2, 3 in collection order.
        /// With no such kotec it scrolls to index 0. Any exception, such as DataGrid not being
        /// assigned yet, is ignored.
        /// </summary>
        private void GotoEndOfList()
        {
            try
            {
                var iMaxRow = 0;
                if (DojirnaData.Any(x => x.Kotce.ContainsKey(KurzorRady)))
                {
                    iMaxRow = DojirnaData.Where(x => x.Kotce.ContainsKey(KurzorRady)).Max(x => x.Kotce[KurzorRady].RowNo) - 1;
                }
                DataGrid.ScrollTo(DojirnaData[iMaxRow], ScrollToPosition.Start, true);
            }
            catch (Exception) { }
        }
        #endregion [ DojirnaCheckRadky ]
        #endregion [ NastaveniChanged ]

        #region [ Dialog ]

        /// <summary>
        /// ZadatVzorek creates a new one for each dialog, and DialogClosePopup completes it;
        /// SetResult on a source that is already complete throws, and the catch there logs it.
        /// </summary>
        private TaskCompletionSource<bool> DialogTaskResult;

        /// <summary>
        /// JeKompletneZadana is first flipped and then set to the recomputed value, so the final
        /// assignment differs from the one just before it even when the result equals the original.
        /// Completing DialogTaskResult resumes ZadatVzorek, which hides the dialog and clears its
        /// fields.
        /// </summary>
        private void DialogClosePopup(bool ASave = false)
        {
            try
            {
                DoLogDebug("DialogClosePopup", "start...");
                DialogModel.JeKompletneZadana = !DialogModel.JeKompletneZadana;
                DialogModel.JeKompletneZadana = JeKompletneZadana;
                OnPropertyChanged("BarvaPozadi");
                DialogTaskResult.SetResult(ASave);
            }
            catch (Exception oErr)
            {
                DoLogErrorSilent(oErr, "DialogClosePopup", "DialogModel=" + (DialogModel == null ? "null" : "<data>") + ", DialogTaskResult=" + (DialogTaskResult == null ? "null" : "<data>") + "; ");
            }
        }

        #region [ vzorky ]
        /// <summary>
        /// Resets every dialog field with FCleaning set, so OnBezVzorkuLocalChanged ignores the
        /// reset. AClearKontrola also detaches the record from the kotec; callers pass it after the
        /// record has been deleted.
        /// </summary>
        private void DialogClearData(bool AClearKontrola)
        {
            DoLogDebug("DialogClearData", "start...");
            FCleaning = true;
            try
            {
                PotvrzenaVzorkovnice = ZakazatNadoj = ChybaVzorkovnice = BezVzorkuLocal = BezNadojeLocal = false;
                KodVyrazeni = Pozice = null;
                Nadoj = null;
                Vzorkovnice = null;
                if (AClearKontrola && DialogModel != null)
                {
                    DialogModel!.KontrolaPol = null;
                }
                DialogLogClear();
            }
            finally
            {
                FCleaning = false;
            }
        }
        /// <summary>
        /// The next position is one above the highest Pozice below 2000 among this stable's
        /// records, unless the kotec's own record already holds that highest value. Example: with
        /// 41 as the highest, a new entry gets 42, while a kotec whose record is at 41 keeps 41.
        /// </summary>
        private async Task<int> GetPozice(cKotecModel AKotec)
        {
            var iMaxPozice = (await SQLdatabase.Current.GetScalarAsync<int>($"select max(Pozice) from KontrolaPol where {OtevrenaStaj.GetKontrolaPolSqlWhere()} and (Pozice < 2000)")) + 1;
            if ((AKotec?.KontrolaPol?.Pozice).GetValueOrDefault(-1) == iMaxPozice - 1) // jde o aktualizaci polozky - hodnotu pozice nemenit
            {
                iMaxPozice--;
            }
            return iMaxPozice;
        }

        #endregion [ vzorky ]

        /// <summary>
        /// True only when the dialog's record passes JeOk for the current PoradiVzorku and the
        /// global flags; a missing model or record gives false.
        /// </summary>
        private bool JeKompletneZadana => DialogModel?.KontrolaPol?.JeOk(PoradiVzorku, BezVzorkuGlobal, BezNadojuGlobal) == true;

        /// <summary>
        /// True when the kotec should only leave the grid and its record should stay: rows must be
        /// in use, the dialog's record must be complete, and either the kotec's record was
        /// processed exactly once or Nadoj is not off globally. It is always false in BezRad mode,
        /// and always false when no dialog is open, because JeKompletneZadana reads DialogModel.
        /// </summary>
        private bool OdebratJenZRady(cKotecModel AKotec = null)
        {
            return !BezRad && JeKompletneZadana && ((AKotec ?? DialogModel)?.KontrolaPol?.GetPocetZpracovani() == 1 || !BezNadojuGlobal);
        }

        /// <summary>
        /// Deletes the record for this PoradiVzorku unless OdebratJenZRady says to keep it, then
        /// empties the kotec and resets the dialog, detaching the record.
        /// </summary>
        private async Task OdebratKotec(cKotecModel AKotec)
        {
            var bOdebratJenZRady = OdebratJenZRady(AKotec);
            DoLogDebug("OdebratKotec", $"potvrzeno - {(bOdebratJenZRady ? "odebrani" : "vymaz")} {AKotec.Zvire}/P:{AKotec.KontrolaPol.Pozice}/V:{AKotec.KontrolaPol.Vzorkovnice}/N:{AKotec.KontrolaPol.GetNadoj(PoradiVzorku)}...");
            if (!bOdebratJenZRady)
            {
                await AKotec.KontrolaPol.Smazat(PoradiVzorku);
            }
            AKotec.Zvire = null;
            DialogClearData(true);
        }

        /// <summary>
        /// Handles three kinds of code. A box code that CheckKodBedny accepts is checked against
        /// Kontrola's list and KontrolaPouzitiBedny, then added and saved, and the field is cleared
        /// for the next scan. A 6-character code must not be used by any open record other than
        /// this kotec's before it is confirmed. Anything else is an error, and every failure goes
        /// through the catch.
        /// </summary>
        [RelayCommand]
        private async Task DialogOveritVzorkovnici()
        {
            if (!DialogVisible)
            {
                return;
            }
            var bResult = false;
            try
            {
                DialogVzorekEdit.IsReadOnly = true; // proti vicenasobnemu vyvolani testu pri predani cisla ze ctecky
                DoLogDebug("DialogOveritVzorkovnici", $"spoustim kontrolu vzorkovnice {Vzorkovnice}...");
                if (MLConstants.CheckKodBedny(Vzorkovnice))
                {
                    DoLogDebug("DialogOveritVzorkovnici", $"Kod bedny {Vzorkovnice}...");
                    if (Kontrola.SeznamBeden.Any(x => x == Vzorkovnice))
                    {
                        throw new Exception($"Bedna {Vzorkovnice} je již vložena!");
                    }
                    var bBednaLzeZadat = await BednyViewModel.KontrolaPouzitiBedny(Vzorkovnice, Kontrola.ID);
                    if (bBednaLzeZadat)
                    {
                        Kontrola.PridatBednu(Vzorkovnice);
                        await Kontrola.SaveAsync(false);
                        bResult = true;
                        DialogLogInfo("DialogOveritVzorkovnici", "Bedna byla přidána.");
                        Vzorkovnice = "";
                    }
                    else
                    {
                        throw new Exception("Chyba kontroly bedny!");
                    }
                }
                else if (Vzorkovnice?.Length == 6)
                {
                    DoLogDebug("DialogOveritVzorkovnici", $"Kod vzorkovnice {Vzorkovnice}...");
                    // With no record yet, the excluded ID is -2, so every open record using the
                    // same code counts as a duplicate.
                    var iKontPolId = DialogModel.KontrolaPol?.ID ?? -2;
                    var oVzorkKont = await SQLdatabase.Current.GetTableAsync<dbKontrolaPol>(x => !x.Uzavreno && x.Vzorkovnice == Vzorkovnice && x.ID != iKontPolId);
                    if (oVzorkKont.Count() > 0)
                    {
                        DoLogDebug("DialogOveritVzorkovnici", $"Duplicita vzorkovnice '{Vzorkovnice}' (ID={DialogModel.KontrolaPol?.ID ?? -2}, Zvire=ID={DialogModel.Zvire}): {JsonConvert.SerializeObject(oVzorkKont)}");
                        throw new Exception("Tato vzorkovnice je již použita!");
                    }
                    else
                    {
                        DoLogDebug("DialogOveritVzorkovnici", $"Vzorkovnice '{Vzorkovnice}' (ID={DialogModel.KontrolaPol?.ID ?? -2}, Zvire=ID={DialogModel.Zvire}) je unikatni.");
                        bResult = true;
                        DialogLogInfo("DialogOveritVzorkovnici", "Vzorkovnice ověřena.");
                        PotvrzenaVzorkovnice = true;
                        // After confirmation the focus moves to Nadoj when it can be edited;
                        // otherwise the dialog saves at once, so one scan can finish an entry that
                        // needs no Nadoj.
                        if (DialogNadojEdit.IsVisible && DialogNadojEdit.IsEnabled)
                        {
                            DialogNadojEdit.Focus();
                            DialogLogClear();
                        }
                        else
                        {
                            DoLogDebug("DialogOveritVzorkovnici", $"ukladam...");
                            await DialogUlozit();
                        }
                    }
                }
                else
                {
                    throw new Exception("Kód nerozpoznán!");
                }
            }
            catch (Exception oErr)
            {
                // The failed code is selected so the next scan or keystroke replaces it, and the
                // error flag turns the field red.
                DialogVzorekEdit.Focus();
                DialogVzorekEdit.CursorPosition = 0;
                DialogVzorekEdit.SelectionLength = Vzorkovnice?.Length ?? 0;
                DialogLogErr("DialogOveritVzorkovnici", oErr.Message ?? "Interní chyba ověření kódu!");
                ChybaVzorkovnice = true;
                PotvrzenaVzorkovnice = false;
            }
            finally
            {
                // The field is unlocked on every path, and the sound reports whether a box or code
                // was accepted.
                DialogVzorekEdit.IsReadOnly = false;
                App.PlaySound(bResult);
            }
        }

        /// <summary>
        /// Unlocks an existing Nadoj that ZadatVzorek locked through ZakazatNadoj.
        /// </summary>
        [RelayCommand]
        private void DialogNadojClick()
        {
            if (!DialogVisible)
            {
                return;
            }
            DoLogDebug("DialogNadojClick", "povolit editaci nadoje...");
            ZakazatNadoj = false;
            DialogNadojEdit?.Focus();
        }
        /// <summary>
        /// Asks for an exclusion code: a non-numeric answer counts as cancel, and an invalid number
        /// only shows an error. A valid code goes into KodVyrazeni and is saved at once through the
        /// exclusion path of DialogUlozit.
        /// </summary>
        [RelayCommand]
        private async Task DialogVyradit()
        {
            if (!DialogVisible)
            {
                return;
            }
            DoLogDebug("DialogVyradit", $"start...");
            var sResult = await CustomDialog.TextQuestion("Vyřazovací kód", "Ano", "Ne");
            if (sResult.ParseAsNullableInt() is int iKod)
            {
                if (MLConstants.CheckVyrazovaciKod(iKod, MLTypZvirat.Kravy))
                {
                    DoLogDebug("DialogVyradit", $"zapsat kod {iKod}...");
                    KodVyrazeni = iKod;
                    await DialogUlozit();
                }
                else
                {
                    DialogLogErr("DialogVyradit", "Chybný vyřazovací kód!");
                }
            }
            else
            {
                DoLogDebug("DialogVyradit", "storno");
            }
        }
        /// <summary>
        /// The question's wording follows OdebratJenZRady; on Ano the kotec is emptied and the
        /// dialog closes as not saved.
        /// </summary>
        [RelayCommand]
        private async Task DialogOdebratZvire()
        {
            if (!DialogVisible)
            {
                return;
            }
            DoLogDebug("DialogOdebratZvire", $"start...");
            var sMessage = OdebratJenZRady() ? "Odebrat zvíře z řady?" : "Smazat záznam o sběru?";
            if (await DoLogQuestion("DialogOdebratZvire", sMessage) == DialogResult.Ano)
            {
                await OdebratKotec(DialogModel);
                DialogLogClear();
                DialogClosePopup(false);
            }
        }

        /// <summary>
        /// Refuses to save while a typed box code is still unconfirmed, unless the animal is
        /// excluded or sampling is off globally or locally. A positive Nadoj that JeNadojEkuOK
        /// rejects is refused too, while an empty or zero Nadoj passes.
        /// </summary>
        [RelayCommand]
        private async Task DialogUlozit()
        {
            if (!DialogVisible)
            {
                return;
            }
            DoLogDebug("DialogUlozit", $"start...");
            if (!JeVyrazena && !BezVzorkuGlobal && PovolitVzorek && Vzorkovnice.ToStringDef() != "")
            {
                DialogLogErr("DialogUlozit", "Vzorkovnice není potvrzena ENTERem!");
                DialogVzorekEdit.Focus();
                App.PlaySound(false);
            }
            else if (!JeVyrazena && NadojVisible && PovolitNadoj && Nadoj > 0 && !Nadoj.GetValueOrDefault().JeNadojEkuOK(MLTypZvirat.Kravy))
            {
                DialogLogErr("DialogUlozit", "Chybný nádoj!");
                DialogNadojEdit.Focus();
            }
            else
            {
                DialogLogClear();
                if (JeVyrazena)
                {
                    // Each Nadoj slot that holds a value is cleared only after ZapsatPrepis has
                    // been awaited for that slot number.
                    if (DialogModel.KontrolaPol.Nadoj1 != null)
                    {
                        await DialogModel.KontrolaPol.ZapsatPrepis(1);
                        DialogModel.KontrolaPol.Nadoj1 = null;
                    }
                    if (DialogModel.KontrolaPol.Nadoj2 != null)
                    {
                        await DialogModel.KontrolaPol.ZapsatPrepis(2);
                        DialogModel.KontrolaPol.Nadoj2 = null;
                    }
                    if (DialogModel.KontrolaPol.Nadoj3 != null)
                    {
                        await DialogModel.KontrolaPol.ZapsatPrepis(3);
                        DialogModel.KontrolaPol.Nadoj3 = null;
                    }
                    // The exclusion is stored as a negative Nadoj for this PoradiVzorku: code 12
                    // becomes -12, which ZadatVzorek later reads back as KodVyrazeni 12. The
                    // sample data is cleared and the record is bound to the animal's number.
                    DialogModel.KontrolaPol.SetNadoj(PoradiVzorku, -(KodVyrazeni ?? 0));
                    DialogModel.KontrolaPol.BezVzorku = false;
                    DialogModel.KontrolaPol.Vzorkovnice = null;
                    DialogModel.KontrolaPol.Pozice = null;
                    DialogModel.KontrolaPol.Vazba = 0;
                    DialogModel.KontrolaPol.ZvireCislo = DialogModel.Zvire!.CisloProDB;
                    DialogModel.KontrolaPol.OboCislo = null;
                    // Codes that JeVyrazovaciZnakProVymazObojku accepts also remove the animal's
                    // Obojek, and the animal is saved.
                    if (dbZvire.JeVyrazovaciZnakProVymazObojku(KodVyrazeni ?? 0))
                    {
                        DoLogDebug("DialogUlozit", $"detekovan vyrazovaci znak ({KodVyrazeni}) -> krave ({DialogModel.Zvire}) mazu obojek ({DialogModel.Zvire.Obojek})...");
                        DialogModel.Zvire.Obojek = null;
                        await DialogModel.Zvire.SaveAsync(false);
                    }
                    DoLogDebug("DialogUlozit", $"Vyrazuji kravu {DialogModel.Zvire} kodem {KodVyrazeni}...");
                    // Resets the dialog fields but keeps KontrolaPol, which is still saved below.
                    DialogClearData(false);
                }
                else
                {
                    DialogModel.KontrolaPol.SetNadoj(PoradiVzorku, Nadoj, BezNadojeLocal);
                    DialogModel.KontrolaPol.BezVzorku = BezVzorkuLocal;
                    // With sampling off, the box code and position are cleared before being
                    // copied, so the record holds neither.
                    if (DialogModel.KontrolaPol.BezVzorku)
                    {
                        Vzorkovnice = null;
                        Pozice = null;
                    }
                    DialogModel.KontrolaPol.Vzorkovnice = Vzorkovnice;
                    DialogModel.KontrolaPol.Pozice = Pozice;
                    DoLogDebug("DialogUlozit", $"Zadavam kontrolu na {DialogModel.Zvire}: {JsonConvert.SerializeObject(DialogModel.KontrolaPol)}");
                }
                DoLogDebug("DialogUlozit", "Ukladam data...");
                // A failed save is retried once with true. If both attempts fail, the error is
                // shown and the method returns before DialogClosePopup, so the dialog stays open
                // with its data.
                if (!await DialogModel.KontrolaPol.SaveAsync())
                {
                    if (!await DialogModel.KontrolaPol.SaveAsync(true))
                    {
                        await DoLogError("DialogUlozit", $"Záznam se nepodařilo uložit!\r\nK:{DialogModel.Zvire.FormatovaneCislo}\r\nP:{DialogModel.KontrolaPol.Pozice:D3}/V:{DialogModel.KontrolaPol.Vzorkovnice}, N:{DialogModel.KontrolaPol.GetNadoj(PoradiVzorku):N1}");
                        return;
                    }
                }
                DialogClosePopup(true);
            }
        }

        [RelayCommand]
        private async Task DialogExit()
        {
            // In BezRad mode the kotec exists only for this dialog, so leaving deletes its record
            // through OdebratKotec, where OdebratJenZRady is always false. With rows in use the
            // kotec and its data stay as they are.
            DoLogDebug("DialogExit", $"start...");
            if (!DialogVisible)
            {
                return;
            }
            if (BezRad)
            {
                await OdebratKotec(DialogModel);
            }
            DialogLogClear();
            DialogClosePopup(false);
        }

        #endregion [ Dialog ]

        #region [ PrepinaniRad ]


        /// <summary>
        /// vkladani zvirete
        /// </summary>
        /// <param name="AData">dbZvire nebo retezec vyhledavani</param>
        [RelayCommand]
        private async Task VlozitZvire(object AData)
        {
            // While a dialog is open this command acts as Enter: the focus moves to the first
            // editable field, box code before Nadoj, and when neither is editable the dialog
            // saves.
            if (DialogVisible)
            {
                if (DialogVzorekEdit.IsVisible && DialogVzorekEdit.IsEnabled) // zadavani vzorkovnice / vazby na zvire
                {
                    DialogVzorekEdit.Focus();
                }
                else if (DialogNadojEdit.IsVisible && DialogNadojEdit.IsEnabled && !DialogNadojEdit.IsReadOnly) // zadavani nadoje
                {
                    DialogNadojEdit.Focus();
                }
                else
                {
                    await DialogUlozit();
                }
            }
            else
            {
                // Otherwise the busy flag rejects overlapping inserts with the failure sound.
                if (Working)
                {
                    App.PlaySound(false);
                    return;
                }
                // When called without data while a debounce is pending, the timer is stopped and
                // the filter runs on this thread, so the insert uses the latest text and not the
                // last finished search.
                if (AData == null && FFilterTimer.Enabled)
                {
                    FFilterTimer.Stop();
                    FFilterTimer_Elapsed(null, null);
                }
                Working = true;
                try
                {
                    DoLogDebug("VlozitZvire", $"Vlozeni zvirete (data = {AData.ToStringDef("<null>")})...");
                    dbZvire oZvire = null;
                    if (AData != null && AData is dbZvire)
                    {
                        oZvire = (dbZvire)AData;
                    }
                    else if (AData.ToStringDef() == "XXX") // scan prazdneho kontrolovaneho vzorku
                    {
                        Hledani = "";
                    }
                    var sFiltr = Hledani.ToStringDef().Trim();
                    // Text at least as long as a full cow number forces a newly created record to
                    // bind by animal number, as in NovaKontrola.
                    var bVynutitVazbuZvire = sFiltr.Length >= MLConstants.MinDelkaCisla(MLTypZvirat.Kravy);
                    if (oZvire == null && sFiltr != "")
                    {
                        // A lone character in Cislo mode returns without inserting; the finally
                        // block still clears Working.
                        if (sFiltr.Length == 1 && TypHledani == TypyHledani.Cislo)
                        {
                            return; // chybí číslice
                        }
                        else if (HledaniZobrazitData && !HledaniZobrazitChybu)
                        {
                            // With a result list on show, its first entry is inserted.
                            oZvire = HledaniData[0];
                            DoLogDebug("VlozitZvire", $"Vkladam vyhledane na pozici 0 ({oZvire.Cislo})...");
                        }
                        else if (HledaniChyba.IsInSetOfValues(new string[] { "NOVÁ:", "NOVÝ:" }) || TypHledani == TypyHledani.Obojek && HledaniChyba != "DUPLICITA:" && !OtevrenaStaj.JeSpojena)
                        {
                            #region [ Nove zvire ]
                            // A new animal is allowed only from the filter's NOVÁ: or NOVÝ:
                            // labels, or in Obojek mode when the text isn't marked DUPLICITA: and
                            // the stable is not joined. Short Obojek input asks first and creates
                            // an animal known only by that Obojek. Any other input is turned into
                            // the database number by GetCeleCisloProDB, and a NOVÝ: entry gets an
                            // empty sBarva in place of H99.
                            var sBarva = "H99"; //nove zvire
                            DoLogDebug("VlozitZvire", $"Zakladam zvire {sFiltr} ({sBarva})...");
                            if (TypHledani == TypyHledani.Obojek && sFiltr.Length < MLConstants.MinDelkaCisla(MLTypZvirat.Kravy))
                            {
                                var iObo = sFiltr.ParseAsInt(-1);
                                if (await DoLogWarning("NoveZvire", $"Obojek číslo {iObo} nebyl nalezen! Založit nový?") != DialogResult.Ano)
                                {
                                    return;
                                }
                                oZvire = new dbZvire(OtevrenaStaj, iObo);
                            }
                            else
                            {
                                if (HledaniChyba == "NOVÝ:")
                                {
                                    sBarva = "";
                                }
                                sFiltr = new MLCisloKravy(sFiltr, MLTypZvirat.Kravy).GetCeleCisloProDB();
                                oZvire = new dbZvire(sFiltr, sBarva, OtevrenaStaj, null, null, null, true);
                                DoLogDebug("VlozitZvire", $"Ukladam nove zvire ({JsonConvert.SerializeObject(oZvire)})...");
                            }
                            // The new animal is saved and added to the search source, so later
                            // filters include it.
                            await oZvire.SaveAsync(false);
                            HledaniData.Add(oZvire);
                            if (oZvire != null)
                            {
                                DoLogDebug("VlozitZvire", $"Vkladam nove ({oZvire.Cislo})...");
                            }
                            #endregion [ Nove zvire ]
                        }
                    }
                    // Clearing the search restarts the debounce, and that run finds no text and
                    // hides the list and message.
                    Hledani = "";

                    dbKontrolaPol oKont = null;
                    if (oZvire != null)
                    {
                        #region [ Kontrola ]
                        DoLogDebug("VlozitZvire", $"Hledam zadanou kontrolu na ({oZvire.Cislo})...");
                        // Looks up the animal's existing record for the current search mode,
                        // passed as its integer value.
                        var tKontroly = await OtevrenaStaj.GetKontrolaPol(oZvire, (int)TypHledani);

                        oKont = tKontroly?.FirstOrDefault();
                        if (oKont != null)
                        {
                            #region [ Smaz existujici ]
                            DoLogDebug("VlozitZvire", $"Nalezena zadana kontrola/vyrazeni ({JsonConvert.SerializeObject(oKont)}), sestaveni dotazu...");
                            // If the record was already processed for this PoradiVzorku or is an
                            // exclusion, the device vibrates and the user must agree to delete it;
                            // Ne cancels the whole insert. When Smazat reports failure, the old
                            // record is kept and reused below with its processed flag reset.
                            if (oKont.GetZpracovani(PoradiVzorku) || oKont.JeVyrazena())
                            {

                                var sCislo = oKont.OboCislo != null ? $"O:{oKont.OboCislo},K:{oZvire.KodZeme}{oZvire.FormatovaneCislo}" : $"K:" + oKont.KodZeme + oKont.FormatovaneCislo;
                                var sMsg = $"Vzorek již byl odebrán! Opravdu smazat předchozí záznam?\r\n{sCislo}\r\nP:{oKont.Pozice:D3}/V:{oKont.Vzorkovnice}, N:{oKont.GetNadoj(PoradiVzorku):N1}";
                                if (oKont.JeVyrazena())
                                {
                                    sMsg = string.Format("Zvíře bylo vyřazeno ({0})! Opravdu smazat předchozí záznam?", -oKont.GetNadoj(0));
                                }
                                Vibration.Default.Vibrate(1000);
                                if (await DoLogQuestion("VlozitZvire", sMsg) == DialogResult.Ne)
                                {
                                    return;
                                }
                                if (await oKont.Smazat(PoradiVzorku))
                                {
                                    oKont = null;
                                }
                            }
                            else
                            {
                                // An unprocessed record is reused as it is, marked as being
                                // entered now.
                                oKont.JeNoveZadavana = true;
                            }
                            #endregion [ Smaz existujici ]
                        }

                        if (oKont == null) //nova kontrola
                        {
                            oKont = await NovaKontrola(oZvire, bVynutitVazbuZvire);
                            DoLogDebug("OdebratVzorek", $"Zalozena nova kontrola {JsonConvert.SerializeObject(oKont)}");
                        }
                        else
                        {
                            oKont.SetZpracovani(PoradiVzorku, false);
                            await oKont.SaveAsync(false);
                        }
                        #endregion [ Kontrola ]
                    }

                    if (AData.ToStringDef() == "XXX" || oZvire != null) // scan na prazdny - zadat na vybrana
                    {
                        #region [ Vlozeni ]
                        // A selected empty kotec comes first. Otherwise a new kotec in the cursor
                        // column goes into the first row lacking that column, so with column 1
                        // filled in rows 1 to 3 it lands in row 4. In BezRad mode it is placed in
                        // no row and exists only for the dialog that follows.
                        var oKotec = FKotecVyber;
                        if (oKotec == null)
                        {
                            #region [ novy radek mimo rady ]
                            DoLogDebug("VlozitZvire", $"Vytvarim novy kotec RADA:{KurzorRady}...");
                            oKotec = new cKotecModel { ZobrazitObojky = TypHledani == TypyHledani.Obojek, ColNo = KurzorRady };
                            if (!BezRad)
                            {
                                var oRada = GetPrvniPradnyRadekRady(KurzorRady);
                                oKotec.RowNo = oRada.RowNo;
                                DoLogDebug("VlozitZvire", $"Vkladam novy kotec do radku {oRada.RowNo}...");
                                oRada.Kotce.Add(KurzorRady, oKotec);
                            }
                            #endregion [ novy radek mimo rady ]
                        }
                        DoLogDebug("VlozitZvire", $"Vkladam {oZvire} do vybraneho kotce {oKotec.RowNo}/{oKotec.ColNo}...");
                        // With "XXX" and no animal, the kotec is filled with a null animal and no
                        // record.
                        oKotec.Zvire = oZvire;
                        oKotec.KontrolaPol = oKont;
                        oKotec.JeKompletneZadana = oKont?.JeOk(PoradiVzorku, BezVzorkuGlobal, BezNadojuGlobal) == true;
                        OnPropertyChanged("BarvaPozadi");
                        DoLogDebug("VlozitZvire", "Kontrola radku...");
                        DojirnaCheckRadky();
                        App.PlaySound(true);
                        // With rows off the dialog opens at once, and this call waits until it
                        // closes while Working stays set.
                        if (BezRad)
                        {
                            await ZadatVzorek(oKotec);
                        }
                        oKotec = null;
                        // The selection is cleared after every insert, so the next one goes back
                        // to the cursor column.
                        FKotecVyber = null;
                        #endregion [ Vlozeni ]
                    }
                    else
                    {
                        // Nothing was resolved, so nothing is inserted and the failure sound
                        // plays.
                        App.PlaySound(false);
                    }
                }
                catch (Exception oErr)
                {
                    DoLogErrorSilent(oErr, "VlozitZvire");
                }
                finally
                {
                    Working = false;
                }
            }
        }

        private async Task<dbKontrolaPol> NovaKontrola(dbZvire AZvire, bool AVynutitVazbuNaZvire = false)
        {
            // Binding starts from the search mode, 0 for Cislo and 1 for Obojek. An animal known
            // only by Obojek forces 1, checked first; a forced flag, a bazen sample or a missing
            // Obojek forces 0. Example: Obojek mode and an animal with a number and Obojek 17 give
            // Vazba 1 and OboCislo 17, while a typed full number gives Vazba 0 and ZvireCislo.
            var iVazba = (int)TypHledani;
            if (AZvire.JeJenObojek)
            {
                iVazba = 1;
            }
            else if (AVynutitVazbuNaZvire || AZvire.JeBazenovyVzorek || AZvire.Obojek == null)
            {
                iVazba = 0;
            }
            var oResult = new dbKontrolaPol { RefStaj = AZvire.RefStaj, RefSpojenaStaj = AZvire.RefSpojenaStaj, Vazba = iVazba, JeNoveZadavana = true };
            if (iVazba == 0)
            {
                oResult.ZvireCislo = AZvire.Cislo;
            }
            else
            {
                oResult.OboCislo = AZvire.Obojek;
            }
            // The new record starts unprocessed for this PoradiVzorku and is saved before being
            // returned.
            oResult.SetZpracovani(PoradiVzorku, false);
            await oResult.SaveAsync(false);
            return oResult;
        }

        [RelayCommand(CanExecute = nameof(ControlsEnable))]
        private async Task VybratKotec(cKotecModel AKotec)
        {
            // Tapping an occupied kotec opens its dialog and waits for it with Working set;
            // tapping an empty one makes it the target of the next insert and replaces any earlier
            // target.
            if (Working)
            {
                return;
            }
            Working = true;
            try
            {
                if (AKotec.Zvire != null)
                {
                    await ZadatVzorek(AKotec);
                }
                else
                {
                    FKotecVyber = AKotec;
                }
            }
            catch (Exception oErr)
            {
                DoLogErrorSilent(oErr, "VybratKotec");
            }
            finally
            {
                Working = false;
            }
        }

        private async Task ZadatVzorek(cKotecModel AKotec)
        {
            DoLogDebug("ZadatVzorek", $"Spusteno na {AKotec.RowNo}/{AKotec.ColNo} (zvire={AKotec.Zvire.ToStringDef("<null>")})...");
            // Copies the stored values into the dialog. A negative Nadoj is an exclusion: -12
            // gives KodVyrazeni 12 and an empty Nadoj, and the sample fields stay empty.
            if (AKotec.KontrolaPol != null)
            {
                Nadoj = AKotec.KontrolaPol.GetNadoj(PoradiVzorku);
                BezNadojeLocal = AKotec.KontrolaPol.GetBezNadoje(PoradiVzorku);
                if (Nadoj < 0)
                {
                    KodVyrazeni = -(int)Nadoj;
                    Nadoj = null;
                }
                else
                {
                    // BezVzorkuLocal is set before Pozice and Vzorkovnice because its change
                    // handler clears both when it turns on, so the values copied after it win. A
                    // stored box code counts as already confirmed.
                    BezVzorkuLocal = AKotec.KontrolaPol.BezVzorku;
                    Pozice = AKotec.KontrolaPol.Pozice;
                    Vzorkovnice = AKotec.KontrolaPol.Vzorkovnice;
                    PotvrzenaVzorkovnice = Vzorkovnice.ToStringDef() != "";
                }
                // An excluded animal can only be edited after its record is deleted; Ne returns
                // without opening the dialog. On Ano a new record replaces it, keeping number
                // binding when the old Vazba was 0.
                if (AKotec.KontrolaPol?.GetNadoj(PoradiVzorku) < 0)
                {
                    DoLogDebug("ZadatVzorek", $"Zvire bylo vyrazeno ({KodVyrazeni}) - dotaz na smazani/prepsani..."); // pro vyrazene - najit duvod a dat dotaz na prepsani
                    if (await DoLogQuestion("ZadatVzorek", $"Zvíře bylo vyřazeno ({AKotec.KontrolaPol.GetNadoj(PoradiVzorku)})! Opravdu smazat předchozí záznam?") == DialogResult.Ano)
                    {
                        var bVynutitVazbu = AKotec.KontrolaPol.Vazba == 0;
                        await AKotec.KontrolaPol.Smazat(PoradiVzorku);
                        DialogClearData(true);
                        AKotec.KontrolaPol = await NovaKontrola(AKotec.Zvire, bVynutitVazbu);
                        DoLogDebug("ZadatVzorek", $"Zalozena nova kontrola {JsonConvert.SerializeObject(AKotec.KontrolaPol)}");
                    }
                    else
                    {
                        return;
                    }
                }
            }
            // A position is fetched only when a sample is expected, the animal is not excluded and
            // no position is stored.
            if (!BezVzorkuLocal && !BezVzorkuGlobal && !JeVyrazena && Pozice == null) // nejprve podle stavajicich zapisu v Db
            {
                Pozice = await GetPozice(AKotec);
            }
            ZakazatNadoj = Nadoj > 0; // zakaz zadavat nadoj, pokud existuje zapis v DB
            // Counts this stable's records with a positive position and shows a warning, without
            // blocking, when MinPocetBeden of that count is above the number of boxes already
            // added to Kontrola.
            if ((await SQLdatabase.Current.GetRecordsCountAsync<dbKontrolaPol>($"{OtevrenaStaj.GetKontrolaPolSqlWhere()} and (coalesce(Pozice, 0) > 0)") is int iPocetBeden) && MLConstants.MinPocetBeden(iPocetBeden) > Kontrola.SeznamBeden.Count)
            {
                DialogLogInfo("ZadatVzorek", "Překročen počet vzorků na počet beden!");
            }
            DoLogDebug("ZadatVzorek", $"Vytvarim dialog (P:{(BezVzorkuLocal ? "bez" : (Pozice?.ToString() ?? "-"))})...");
            var bPotvrzeno = false;
            var bNadojFormating = false;
            #region [ TextChanged Nadoj ]
            // Typed digits are read as tenths whatever the separators: "12,5" followed by 3
            // becomes 1253 and then 125.3, shown with one decimal. bNadojFormating stops the Text
            // assignment inside from running the handler again. Negative results are ignored, and
            // unparsable text is logged and left as typed.
            EventHandler<TextChangedEventArgs> oNadojTextChanged = delegate
            {
                if (bNadojFormating)
                {
                    return;
                }
                DoLogDebug("edtNadoj_TextChanged", "zmena nadoje");
                bNadojFormating = true;
                try
                {
                    var iNadoj = DialogNadojEdit.Text.ToStringDef() == "" ? 0 : int.Parse(DialogNadojEdit.Text.Replace(",", "").Replace(".", ""));
                    if (iNadoj >= 0)
                    {
                        Nadoj = iNadoj / 10d;
                        DialogNadojEdit.Text = Nadoj?.ToString("N1");
                        DialogNadojEdit.SelectionLength = 0;
                        DialogNadojEdit.CursorPosition = DialogNadojEdit.Text.Length;
                    }
                }
                catch (Exception oErr)
                {
                    App.DoLogErrorSilent(oErr, "edtNadoj_TextChanged");
                }
                finally
                {
                    bNadojFormating = false;
                }
            };
            #endregion [ TextChanged Nadoj ]
            try
            {
                // The starting text is set before the handler is attached, so this formatted value
                // is not passed through it.
                DialogNadojEdit.Text = Nadoj.GetValueOrDefault().ToString("N1");
                DialogNadojEdit.TextChanged += oNadojTextChanged;

                DoLogDebug("ZadatVzorek", $"Otviram dialog...");
                // Setting DialogModel opens the dialog and disables the grid commands. The focus
                // goes to the box code, then Nadoj, and otherwise back to the search field for an
                // exclusion.
                DialogModel = AKotec;
                if (DialogVzorekEdit.IsVisible && DialogVzorekEdit.IsEnabled) // zadavani vzorkovnice / vazby na zvire
                {
                    DialogVzorekEdit.Focus();
                }
                else if (DialogNadojEdit.IsVisible && DialogNadojEdit.IsEnabled && !DialogNadojEdit.IsReadOnly) // zadavani nadoje
                {
                    DialogNadojEdit.Focus();
                }
                else // zadavani vyrazeni
                {
                    HledatEdit.Focus();
                }

                // Waits until DialogClosePopup completes the source; the finally block then
                // detaches the handler, closes the dialog and clears its fields on every path.
                DialogTaskResult = new TaskCompletionSource<bool>();
                bPotvrzeno = await DialogTaskResult.Task;
            }
            catch (Exception oErr)
            {
                DoLogErrorSilent(oErr, "ZadatVzorek");
            }
            finally
            {
                DoLogDebug("ZadatVzorek", "Finalizace dialogu...");
                DialogNadojEdit.TextChanged -= oNadojTextChanged;
                DialogModel = null;
                DialogClearData(false);
            }
            DoLogDebug("ZadatVzorek", $"Vyhodnocuji dialog ({bPotvrzeno})...");
            // A confirmed save refreshes the backup. With DialogPokracovat, the occupied kotec in
            // the same column of RowNo + 1 opens next; that call is not awaited, so the scroll
            // below runs while the next dialog is already open.
            if (bPotvrzeno)
            {
                await DojirnaZaloha();
                if (DialogPokracovat)
                {
                    DoLogDebug("ZadatVzorek", $"Pokracovani - vyhledavam dalsi od {AKotec.RowNo}/{AKotec.ColNo}...");
                    var oKotec = DojirnaData.Where(x => x.RowNo == AKotec.RowNo + 1)?.FirstOrDefault(x => x.Kotce.ContainsKey(AKotec.ColNo))?.Kotce[AKotec.ColNo];
                    if (oKotec?.Zvire != null)
                    {
                        DoLogDebug("ZadatVzorek", $"Pokracovani - nalezena {oKotec.Zvire} na {oKotec.RowNo}/{oKotec.ColNo}...");
                        _ = ZadatVzorek(oKotec);
                    }
                    else
                    {
                        DoLogDebug("ZadatVzorek", $"Pokracovani - nenalezeno.");
                    }
                }
            }
            DataGrid.ScrollTo(DojirnaData.FirstOrDefault(x => x.RowNo == AKotec.RowNo), ScrollToPosition.Start, true);
        }

        [RelayCommand(CanExecute = nameof(ControlsEnable))]
        private async Task Zavrit()
        {
            // Steps back one level per call: an open dialog is left as in DialogExit, then a
            // selected kotec is cleared, and only after that does leaving the page come into
            // question.
            if (DialogVisible)
            {
                await DialogExit();
                return;
            }
            if (Working)
            {
                return;
            }
            Working = true;
            try
            {
                if (FKotecVyber != null)
                {
                    FKotecVyber = null;
                    return;
                }
                // Leaving is refused while any occupied kotec is incomplete. After confirmation
                // the barcode registration is removed before ReturnBack, so scans stop reaching
                // this view model.
                if (DojirnaData.SelectMany(x => x.Kotce.Values).Any(x => !x.JePrazdneMisto && !x.JeKompletneZadana))
                {
                    DoLogError("Zavrit", "Nebyly zadány všechny údaje v řadách, dojírnu nelze opustit!");
                    return;
                }
                var bConfirm = await DoLogQuestion("Zavrit", "Opravdu opustit sběr dat?") == DialogResult.Ano;
                if (bConfirm)
                {
                    WeakReferenceMessenger.Default.Unregister<BarcodeMessage>(this);
                    await ReturnBack();
                }
            }
            finally
            {
                Working = false;
            }
        }
        #endregion [ PrepinaniRad ]

        #region [ Debug ]
        [ObservableProperty]
        #region [ DebugInput ]
        private string debugInput = "50";

        #endregion [ DebugInput ]

        [ObservableProperty]
        #region [ DebugOutput ]
        private string debugOutput;

        #endregion [ DebugOutput ]

        [RelayCommand]
        private async Task Akce(string AParam)
        {
            // Debug command: a null parameter shows a toast, and "test" reads a count N from
            // DebugInput. A positive N inserts up to N of the first unplaced animals one by one
            // through VlozitZvire and stops when none are left. Zero removes the cursor column's
            // kotce from their rows after OdebratKotec; with no dialog open OdebratJenZRady is
            // false, so their records are deleted. A negative N only writes progress lines, or
            // returns when the column is empty.
            try
            {
                if (AParam == null)
                {
                    MyFuncs.ShowToast("test");
                }
                else if (AParam == "test")
                {
                    DateTime dNow = DateTime.Now;
                    var iMax = DebugInput.ParseAsInt();
                    if (iMax > 0)
                    {
                        for (int i = 0; i < iMax; i++)
                        {
                            DebugVypis($"{i + 1}/{iMax} filtr", false);
                            HledaniData.Filter(x => !x.ID.IsInSetOfValues(FIdZviratDojirna));
                            DebugVypis($"{i + 1}/{iMax} čtení", false);
                            var oZv = HledaniData.FirstOrDefault();
                            if (oZv == null)
                            {
                                DebugVypis($"{i + 1}/{iMax} konec", false);
                                break;
                            }
                            DebugVypis($"{i + 1}/{iMax} vkládám", false);
                            await VlozitZvire(oZv);
                        }
                    }
                    else if (iMax == 0)
                    {
                        DebugVypis($"", false);
                        foreach (var oRada in DojirnaData)
                        {
                            if (oRada.Kotce.ContainsKey(KurzorRady))
                            {
                                await OdebratKotec(oRada.Kotce[KurzorRady]);
                                oRada.Kotce.Remove(KurzorRady);
                            }
                        }
                        DojirnaCheckRadky();
                    }
                    else if (iMax < 0)
                    {
                        var oKotec = DojirnaData.FirstOrDefault(x => x.Kotce.ContainsKey(KurzorRady) && !x.Kotce[KurzorRady].JePrazdneMisto)?.Kotce[KurzorRady];
                        if (oKotec == null)
                        {
                            return;
                        }
                        for (int i = 0; i < -iMax; i++)
                        {
                            DebugVypis($"{i + 1}/{iMax} dialog", false);
                        }
                    }
                    // The elapsed seconds go on top of the last progress line in DebugOutput.
                    var dblSekundy = (DateTime.Now - dNow).TotalSeconds;
                    DebugVypis($"-> {dblSekundy}s", true);
                }
            }
            catch (Exception oErr)
            {
                DebugVypis(oErr.Message, false);
            }
        }
        /// <summary>
        /// With AAppend false the text replaces the output; with true it goes above the existing
        /// output, so the newest line is first.
        /// </summary>
        private void DebugVypis(string AText, bool AAppend = false)
        {
            if (!AAppend)
            {
                DebugOutput = AText;
            }
            else
            {
                DebugOutput = $"{AText}\r\n{DebugOutput}";
            }
            DoLogDebug("Akce", AText);
        }
        #endregion [ Debug ]
    }
}
