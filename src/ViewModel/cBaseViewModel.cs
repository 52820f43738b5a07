/*
 * Base view model for Shell pages. It receives navigation parameters through ParamsDict, exposes a
 * Working busy flag with its message text, and returns to the previous page passing parameters
 * back. Subclasses react by overriding ParamsDictChanged and WorkingChanged. The logging and
 * dialog helpers forward to App and tag each call with the runtime type name and the method.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;
using Microsoft.Maui.Controls;
using System.Diagnostics.CodeAnalysis;
using QuadeTec.Pages;
using static Newtonsoft.Json.JsonConvert;


namespace QuadeTec.ViewModel
{
    [QueryProperty(nameof(ParamsDict), nameof(ParamsDict))]
    public partial class cBaseViewModel : ObservableObject
    {
        private alnenexXmlDictionary<string, object> FParamsDict = null!;
        /// <summary>
        /// Shell sets this from the query parameter named ParamsDict, the same key ReturnBack
        /// sends, and the setter then hands the value to ParamsDictChanged.
        /// </summary>
        public alnenexXmlDictionary<string, object> ParamsDict
        {
            get => FParamsDict;
            set { FParamsDict = value; ParamsDictChanged(value); }
        }


        /// <summary>
        /// Empty hook for subclasses, called on every assignment of ParamsDict.
        /// </summary>
        protected virtual void ParamsDictChanged(alnenexXmlDictionary<string, object> AValue)
        {
        }

        protected virtual void WorkingChanged()
        {
        }


        private const string cWorking = "Pracuji, prosím čekejte...";
        /// <summary>
        /// The toolkit generates the Working property from this field; each change also notifies
        /// IsReady and WorkingText.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(IsReady), nameof(WorkingText))]
        bool working;
        [ObservableProperty]
        string workingText = cWorking;

        public bool IsReady => !Working;

        public cBaseViewModel()
        {
            Working = false;
        }

        /// <summary>
        /// When work ends the text is reset, so a message set for one task does not linger into the
        /// next; WorkingChanged runs afterwards in both directions.
        /// </summary>
        partial void OnWorkingChanged(bool value)
        {
            if (!value)
                WorkingText = cWorking;
            WorkingChanged();
        }



        /// <summary>
        /// Exposed as ClickSwitchCommand; it toggles the switch passed as the command parameter.
        /// </summary>
        [RelayCommand]
        private void ClickSwitch(Switch ASwitch)
        {
            ASwitch.IsToggled = !ASwitch.IsToggled;
        }


        /// <summary>
        /// Adds a Detail entry holding the concrete type name so the page below can tell which view
        /// returned, logs a copy of the parameters, then navigates up one level with animation; any
        /// failure is only logged silently.
        /// </summary>
        public virtual async Task ReturnBack(alnenexXmlDictionary<string, object>? AParameters = null)
        {
            try
            {
                if (AParameters == null) AParameters = new alnenexXmlDictionary<string, object>();
                AParameters.Add("Detail", this.GetType().Name);
                DoLogDebug(nameof(ReturnBack), "Pars: " + SerializeObject(new alnenexXmlDictionary<string, object>(AParameters)));
                await Shell.Current.GoToAsync("..", true, new Dictionary<string, object> { { "ParamsDict", AParameters } });
            }
            catch (Exception ex)
            {
                DoLogErrorSilent(ex, nameof(ReturnBack));
            }
        }



        #region Common

        /// <summary>
        /// Each helper prefixes the source with the runtime type name, so a call made in a subclass
        /// reports that subclass's name followed by the method; the other arguments go to App
        /// unchanged.
        /// </summary>
        public Task DoLogError(string AMethodName, string AText, LogMessageType AMessageType = LogMessageType.Toast, View? AAnchorForToast = null) =>
            App.DoLogError(this.GetType().Name + "." + AMethodName, AText, AMessageType, AAnchorForToast);

        public void DoLogErrorSilent(string AMethodName, string AText) =>
            App.DoLogErrorSilent(this.GetType().Name + "." + AMethodName, AText);


        public Task DoLogError(Exception AException, string AMethodName = "", string AMessage = "", LogMessageType AMessageType = LogMessageType.Toast, View? AAnchorForToast = null) =>
            App.DoLogError(AException, this.GetType().Name + "." + AMethodName, AMessage, AMessageType, AAnchorForToast);

        public void DoLogErrorSilent(Exception AException, string AMethodName = "", string AMessage = "") =>
            App.DoLogErrorSilent(AException, this.GetType().Name + "." + AMethodName, AMessage);


        public Task DoLogInfo(string AMethodName, string AText, string ACaption = "Informace", LogMessageType AMessageType = LogMessageType.Toast, View? AAnchorForToast = null) =>
             App.DoLogInfo(this.GetType().Name + "." + AMethodName, AText, ACaption, AMessageType, AAnchorForToast);

        public void DoLogInfoSilent(string AMethodName, string AText) =>
            App.DoLogInfoSilent(this.GetType().Name + "." + AMethodName, AText);

        public void DoLogDebug(string AMethodName, string AText) =>
            App.DoLogDebug(this.GetType().Name + "." + AMethodName, AText);


        public Task<DialogResult> DoLogQuestion(string AMethodName, string AText,
            string ACaption = "Dotaz", string ABtnAno = "Ano", string ABtnNe = "Ne", string? ABtnTreti = null) =>
            App.DoLogQuestion(this.GetType().Name + "." + AMethodName, AText, ACaption, ABtnAno, ABtnNe, ABtnTreti);

        public Task<DialogResult> DoLogWarning(string AMethodName, string AText,
            string ACaption = "Upozornění", string ABtnAno = "Ano", string ABtnNe = "Ne", string? ABtnTreti = null) =>
            App.DoLogWarning(this.GetType().Name + "." + AMethodName, AText, ACaption, ABtnAno, ABtnNe, ABtnTreti);


        #endregion

    }
}
