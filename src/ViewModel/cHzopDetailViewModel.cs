/*
 * Drives a popup that edits a single HZOP record: a change code, a cow given by country and
 * number, and then a calving date, sex, birth course and calf or stable number, each needed only
 * for certain codes. The view hands over its six entry boxes through SetEntry, and Potvrdit is
 * then run for each box as it is confirmed. Potvrdit checks the record in stages (code, then cow,
 * then data), works out which groups are shown, reports the first error and either moves focus to
 * the next open box or closes the popup. Before closing with a save result, ClosePopup clears the
 * fields that the current code does not use.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorteFen;
using QuadeTec.Model;
using QuadeTec.Pages;
using QuadeTecCommon;
using Microsoft.Maui.Controls;

namespace QuadeTec.ViewModel
{
    public partial class cHzopDetailViewModel : cBaseViewModel
    #region Data
    {
        /// <summary>
        /// Set by the caller that opens the popup; ClosePopup closes it with a result and then
        /// drops the reference.
        /// </summary>
        public Popup FPopup;
        /// <summary>
        /// Filled by SetEntry in a fixed order whose indexes 0 to 5 match the EditNo passed to
        /// Potvrdit; the focus calls need it to be set first.
        /// </summary>
        Entry[] FEdity;
        /// <summary>
        /// Holds the cow only once its number has been parsed in a valid format; while it is null
        /// the cow group stays editable.
        /// </summary>
        MLCisloKravy FKrava;

        [ObservableProperty] private int? zmena;
        [ObservableProperty] private string zeme;
        [ObservableProperty] private string zvire;
        [ObservableProperty] private string datum;
        [ObservableProperty] private int? pohlavi;
        [ObservableProperty] private int? prubeh;
        [ObservableProperty] private string teleCislo;
        /// <summary>
        /// Backed by the Datum text in ddMMyy form (two-digit day, month and year with no
        /// separators), so a text that does not parse yields null.
        /// </summary>
        public DateTime? DatOteleni { 
            get { return Datum.ParseAsDateTime(ACustomFormat: "ddMMyy"); }
            set { Datum = value == null ? null : value.Value.ToString("ddMMyy"); }
        }
        public bool IsVyraditVisible { get; set; }
        //HZOP
        [ObservableProperty] private bool isZmenaEditable = true;
        [ObservableProperty] private bool isKravaVisible;
        [ObservableProperty] private bool isKravaEditable;
        [ObservableProperty] private bool isDataVisible;
        [ObservableProperty] private bool isDatumVisible;
        [ObservableProperty] private bool isPohlaviZemeVisible;
        [ObservableProperty] private bool isPrubehVisible;
        [ObservableProperty] private bool isZemeTeleVisible;
        [ObservableProperty] private bool isTeleStajVisible;
        [ObservableProperty] private string teleStajText;
        [ObservableProperty] private string errMessage;
       #endregion Data
       #region code
        
        /// <summary>
        /// With a record, copies its values and shows the remove button; without one, starts a new
        /// entry with only the country preset.
        /// </summary>
        public cHzopDetailViewModel(dbHzop AHzop)
        {
            if (AHzop != null)
            {
                Zmena = AHzop.Zmena;
                Zeme = AHzop.KodZeme;
                Zvire = AHzop.FormatovaneCislo;
                DatOteleni = AHzop.DatOteleni;
                Pohlavi = AHzop.Pohlavi;
                Prubeh = AHzop.Prubeh;
                TeleCislo = AHzop.TeleCislo;
                IsVyraditVisible = true;
            }
            else
            {
                Zeme = "CZ";
            }
        }
        /// <summary>
        /// The order of the arguments sets the indexes that Potvrdit and the focus moves rely on.
        /// </summary>
        public void SetEntry(Entry AZmena, Entry AZvire, Entry ADatum, Entry APohlavi, Entry APrubeh, Entry ATele)
        {
            FEdity = new Entry[] { AZmena, AZvire, ADatum, APohlavi, APrubeh, ATele };
        }
        /// <summary>
        /// Reopens the change code for editing and hides the cow and data groups until the code is
        /// confirmed again.
        /// </summary>
        [RelayCommand] private void EditovatZmenu()
        {
            IsZmenaEditable = true;
            IsKravaVisible = IsKravaEditable = IsDataVisible = false;
            FocusAndSelect(FEdity[0]);
        }
        [RelayCommand] private void Potvrdit(object AEditNo)
        {
            // EditNo is the index of the box being confirmed; Ulozit passes 6 to check every field
            // and close.
            int EditNo = AEditNo.ParseAsInt();
            ErrMessage = "";
            // The code stays editable while it does not parse to a non-negative number, with -1
            // used when it does not parse.
            IsZmenaEditable = Zmena.ParseAsInt(-1) < 0;
            // Normalizes the cow only once, while none is set, and only when the country is in the
            // known set and the number is between the minimum length and 12 characters.
            if (FKrava == null && Zvire.ToStringDef() != "" && Zeme.ToStringDef() != "" && Zeme.ToUpper().IsInSetOfValues(MLConstants.cVsechnyZeme)
                && Zvire.Length >= MLConstants.MinDelkaCisla(MLTypZvirat.Kravy, false) && Zvire.Length <= 12) //korekce vstupu krávy
            {
                Zeme = Zeme.ToUpper();
                FKrava = new MLCisloKravy(Zeme + Zvire, MLTypZvirat.Kravy);
                if (FKrava.JeSpravnyFormat)
                {
                    // Replaces the typed number with the stored form produced by the parsed cow
                    // number.
                    Zvire = FKrava.GetCeleCisloProDB();
                }
                else
                {
                    FKrava = null;
                }
            }
            // The stages unlock in order: the cow group shows once the code is accepted, stays
            // editable until a valid cow is set, and only then are the data fields shown.
            IsKravaVisible = !IsZmenaEditable;
            IsKravaEditable = IsKravaVisible && FKrava == null;
            IsDataVisible = !IsKravaEditable && IsKravaVisible;
            IsDatumVisible = (ModZmeny == ZmenaMod.Oteleni_12_39 || ModZmeny == ZmenaMod.ZapisPK_77 || ModZmeny == ZmenaMod.Puvod_81) ? true : false;
            IsPohlaviZemeVisible = (ModZmeny == ZmenaMod.Oteleni_12_39 || ModZmeny == ZmenaMod.Vymaz_80 || ModZmeny == ZmenaMod.Puvod_81) ? true : false;
            IsPrubehVisible = (ModZmeny == ZmenaMod.Oteleni_12_39) ? true : false;
            IsTeleStajVisible = (ModZmeny == ZmenaMod.Oteleni_12_39 || ModZmeny == ZmenaMod.Presun_70 || ModZmeny == ZmenaMod.Vymaz_80 || ModZmeny == ZmenaMod.Puvod_81) ? true : false;
            // The same last box takes a stable number for code 70 and a calf number otherwise.
            TeleStajText = ModZmeny == ZmenaMod.Presun_70 ? "Č. stáje:" : "Č. telete:";
            string ErrMsg = "";
            // Potvrdit a test 
            if (IsZmenaEditable)
            {
                ErrMsg = "Chybný kód změny!";
                if (Zmena == null) ErrMsg = "Zadejte kód změny";
                if (FEdity != null)
                    FocusAndSelect(FEdity[0]);
            }
            else if (IsKravaEditable)
            {
                if (Zeme.ToStringDef() == "") ErrMsg = "Zadejte zemi!";
                else if (!Zeme.ToUpper().IsInSetOfValues(MLConstants.cVsechnyZeme)) ErrMsg = "Chybná země!";
                else if (Zvire.ToStringDef() == "") ErrMsg = "Zadejte číslo krávy";
                else if (FKrava == null)
                {
                    ErrMsg = "Chybné číslo krávy!";
                }
                if (FEdity != null)
                    FocusAndSelect(FEdity[1]);
            }
            else if (IsDataVisible)
            {
                //Datum
                if (IsDatumVisible && (DatOteleni == null || DatOteleni > DateTime.Today))
                {
                    // A missing value counts as an error only when EditNo is past that box. For
                    // example, confirming the cow (EditNo 1) with an empty date raises no message,
                    // but confirming the date itself (EditNo 2) does.
                    if (DatOteleni > DateTime.Today) ErrMsg = "Datum otelení nesmí být v budoucnosti!";
                    else if (Datum.ToStringDef() != "") ErrMsg = "Chybný formát data otelení (DDMMRR)!";
                    else if (EditNo > 1) ErrMsg = "Zadejte datum otelení";
                    if (FEdity != null)
                        FocusAndSelect(FEdity[2]);
                }
                //Pohlaví
                else if (IsPohlaviZemeVisible && !MLConstants.CheckPohlaviHzop(Pohlavi, MLTypZvirat.Kravy))
                {
                    if (Pohlavi != null) ErrMsg = "Chybný kód pohlaví!";
                    else if (EditNo > 2) ErrMsg = "Vyplňte pohlaví";
                    if (FEdity != null)
                        FocusAndSelect(FEdity[3]);
                }
                //Průběh
                else if (IsPrubehVisible && !MLConstants.CheckPrubehHzop(Prubeh, MLTypZvirat.Kravy))
                {
                    if (Prubeh != null) ErrMsg = "Chybný kód průběhu porodu!";
                    else if (EditNo > 3) ErrMsg = "Zadjte průběh porodu";
                    if (FEdity != null)
                        FocusAndSelect(FEdity[4]);
                }
                //Štáj/Tele
                else if (IsTeleStajVisible && ModZmeny == ZmenaMod.Presun_70 && TeleCislo.ToStringDef().Length != 10)
                {
                    if (EditNo > 4) ErrMsg = "Zadejte platné desetimístné číslo stáje";
                    if (FEdity != null)
                        FocusAndSelect(FEdity[5]);
                }
                else if (IsTeleStajVisible)
                {
                    // The calf number is checked with the CZ prefix. For codes 80 and 81 it must
                    // always be valid. For calving it is checked only when it was entered and the
                    // sex is under 60; with no sex set, that comparison is false.
                    var teleKrava = new MLCisloKravy("CZ" + TeleCislo.ToStringDef(), MLTypZvirat.Kravy);
                    if (((ModZmeny == ZmenaMod.Vymaz_80 || ModZmeny == ZmenaMod.Puvod_81) && !teleKrava.JeSpravnyFormat) ||
                        (ModZmeny == ZmenaMod.Oteleni_12_39 && TeleCislo.ToStringDef() != "" && Pohlavi < 60 && !teleKrava.JeSpravnyFormat))
                    {
                        if (EditNo > 4) ErrMsg = "Zadejte platné devítimístné číslo telete";
                        if (FEdity != null)
                            FocusAndSelect(FEdity[5]);
                    }
                }
            } //Data
            // The first error found is logged, shown and ends the step, leaving focus on the box
            // that failed.
            if (ErrMsg != "")
            {
                DoLogErrorSilent("Potvrdit", ErrMsg);
                ErrMessage = ErrMsg;
                return;
            }
            // OK - další input
            if (FEdity?.Length > 0)
            {
                if (EditNo < 5)
                {
                    // Moves focus to the next box after the confirmed one that is visible and
                    // enabled.
                    for (int i = EditNo + 1; i < FEdity.Length; i++)
                    {
                        if (FEdity[i].IsVisible && FEdity[i].IsEnabled)
                        {
                            FocusAndSelect(FEdity[i]);
                            return;
                        }
                    }
                }
                // Closes as saved once no later box is open, but never when only the change code
                // (EditNo 0) was confirmed.
                if (EditNo > 0) ClosePopup(DialogResult.Ano);
            }
        }
        private void FocusAndSelect(Entry AEntry)
        {
            AEntry.CursorPosition = 0;
            // Selects the whole text so that typing replaces it.
            AEntry.SelectionLength = AEntry.Text?.Length ?? 0;
            AEntry.Focus();
        }
        [RelayCommand] private void Exit()
        {
            // Closes with no result, so no fields are cleared.
            ClosePopup();
        }
        [RelayCommand] private async Task Odebrat()
        {
            if (await DoLogQuestion("Odebrat", "Opravdu odebrat HZOP?", "Dotaz", "Ano", "Ne") != DialogResult.Ano)
                return;
            // Closes with the third result, which is kept apart from the Ano result used for
            // saving.
            ClosePopup(DialogResult.Treti);
        }

        [RelayCommand] private void Ulozit()
        {
            // Passing 6 makes every required-field check apply and skips the focus loop, so a
            // valid record closes right away.
            Potvrdit(6);
        }
        void ClosePopup(DialogResult? AResult = null)
        {
            if (AResult == DialogResult.Ano)
            {
                // Clears what the code does not use. Calving keeps all fields, code 81 keeps all
                // but the birth course, and any other code clears the whole data group.
                switch (ModZmeny)
                {
                    case ZmenaMod.Jiny:
                        Datum = null; Pohlavi = null; Prubeh = null; TeleCislo = null;
                        break;
                    case ZmenaMod.Presun_70:
                        Datum = null; Pohlavi = null; Prubeh = null; 
                        break;
                    case ZmenaMod.ZapisPK_77:
                        Pohlavi = null; Prubeh = null; TeleCislo = null;
                        break;
                    case ZmenaMod.Vymaz_80:
                        Datum = null; Prubeh = null;
                        break;
                    case ZmenaMod.Puvod_81:
                        Prubeh = null;
                        break;
                }
            }
            // Setting the reference to null afterward means a second call closes nothing.
            FPopup?.Close(AResult);
            FPopup = null;
        }
        /// <summary>
        /// Codes 12 to 39 count as calving; 70, 77, 80 and 81 each have their own mode, and null or
        /// any other value falls to Jiny.
        /// </summary>
        ZmenaMod ModZmeny { get => Zmena != null && Zmena > 11 && Zmena < 40 ? ZmenaMod.Oteleni_12_39 : Zmena switch { 77 => ZmenaMod.ZapisPK_77, 70 => ZmenaMod.Presun_70, 80 => ZmenaMod.Vymaz_80, 81 => ZmenaMod.Puvod_81, _ => ZmenaMod.Jiny }; }
        enum ZmenaMod : int { Jiny, Oteleni_12_39, Presun_70, ZapisPK_77, Vymaz_80, Puvod_81 }
    }
    #endregion code
}
