namespace TorteFen
{
    /// <summary>
    /// Zda uvozovat buňky v CSV při exportu
    /// </summary>
    public enum CSVExportValueQuotting { 
       /// <summary>
       /// Vždy
       /// </summary>
       Always = 0,
       /// <summary>
       /// Pokud buňka obsahuje oddělovač, znak konce řádku či uvozovku
       /// </summary>
       IfRequired = 1, 
       /// <summary>
       /// Nikdy neopatřovat uvozovkami
       /// </summary>
       Never = 2 };

    /// <summary>
    /// Způsob, jakým se provádí inicializace z komboboxu
    /// </summary>
    public enum ComboValueType
    {
        /// <summary>
        /// Text projeveně vybrané položky
        /// </summary>
        Text,
        /// <summary>
        /// Index vybrané položky v komboboxu
        /// </summary>
        Index,
        /// <summary>
        /// Vybraná položka v komboboxu
        /// </summary>
        Item,
        /// <summary>
        /// Hodnota vybrané položky v komboboxu
        /// </summary>
        Value
    }
}
