using System.ComponentModel;

namespace QuadeTec.Model
{
    /// <summary>
    /// Určuje zdroj načtených obojků. Slouží k indexaci i na displeji.
    /// </summary>
    public enum ObojkyZdroj {
        /// <summary>
        /// Server
        /// </summary>
        Server,
        /// <summary>
        /// Flash databáze (nezastaralé)
        /// </summary>
        Flash,
        /// <summary>
        /// Ruční zadání
        /// </summary>
        [Description("Ruční")]
        Rucni
    }
}
