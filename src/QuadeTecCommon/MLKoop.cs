using System;
using Newtonsoft.Json;

namespace QuadeTecCommon
{
    public class MLKoop
    {
        public int Opravnenka { get; set; }
        public int Technik { get; set; }
        public DateTime Datum { get; set; }
        public int PocetPolozek { get; set; } //vyplňuje se po dotazu na poslední info
        public bool JeSumarizace { get; set; } //zda jsou data v této informaci souhrnná nebo detailní

        /// <summary>
        /// Display only and left out of JSON. Example: 5 and 12 give "005/012".
        /// </summary>
        [JsonIgnore]
		public string OpravnenkaTechnik => $"{Opravnenka:D3}/{Technik:D3}";
    }
}
