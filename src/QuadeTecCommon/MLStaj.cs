using Newtonsoft.Json;

namespace QuadeTecCommon
{
    public class MLStaj
    {
        public long cislo;
        public string nazev;
        public string podstaje;

        /// <summary>
        /// Never sent in JSON, so a deserialized copy always has it null.
        /// </summary>
        [JsonIgnore]
        public long? spStaj; //ID stáje HK - vyplňuje se na serveru po dotazu
    }
}
