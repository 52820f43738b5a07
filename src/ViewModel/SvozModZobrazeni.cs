/*
 * Lists display modes, each with a Description attribute text that can serve as its label.
 */
using System.ComponentModel;

namespace QuadeTec.ViewModel
{
    public enum SvozModZobrazeni
    {
        /// <summary>
        /// All is -1, which keeps it outside the 0 to 3 range of the other modes.
        /// </summary>
        [Description("Logistika beden")]
        All = -1,
        [Description("Předání plných")]
        BednyVylozit = 0,
        [Description("Fasování prázdných")]
        BednyNalozit = 1,
        [Description("Objednávka svozu")]
        SvozyObjednat = 2,
        [Description("Objednané svozy")]
        SvozyPrehled = 3,
    }
}
