namespace QuadeTec.Model
{
    /// <summary>
    /// Stav vzorku v hygienické laboratoři - Novy, Čeká, Ok. (Erroruje se pomocí property IsError)
    /// </summary>
    public enum StavHzop { 
        /// <summary>
        /// Vzorek nebyl ještě vyřízen.
        /// </summary>
        Novy = -1,
        /// <summary>
        /// Vzorek je ve zpracování, může se zobrazit pouze základní informace o přijetí
        /// </summary>
        Ceka = 0, 
        /// <summary>
        /// Vzorek je vyřízen
        /// </summary>
        Ok = 1 };
}
