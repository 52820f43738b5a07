/*
 * Turns one fixed-width text line into an MLHzop by cutting fields at fixed character offsets.
 * MLParametr, declared alongside, is a plain holder of zkratka, popis and an optional min and max.
 */
using TorteFen;
using System;

namespace QuadeTecCommon
{
    public class MLHzop
    {
        public string ZvireCislo { get; set; }
        public int Zmena { get; set; }
        public DateTime? DatOteleni { get; set; }
        public int? Obvod { get; set; }
        public int? Pohlavi { get; set; }
        public int? Prubeh { get; set; }
        public string TeleCislo { get; set; }

        public static MLHzop Create(string ARadek, int? AStajKontrola = null)
        {
            // When AStajKontrola is set, a line not starting with that number's text is rejected
            // as null; for example, 123 accepts only lines beginning "123".
            if ((AStajKontrola != null) && !ARadek.ToStringDef("").StartsWith(AStajKontrola.ToString()))
                return null;

            // Fields sit at offsets 10-23, 26-39 and 42-53, with characters 24-25 and 40-41
            // skipped. A line shorter than 54 characters makes Substring throw. TeleCislo is null
            // when its 12-character field parses to 0.
            return new MLHzop()
            {
                ZvireCislo = ARadek.Substring(10, 14),
                Zmena = ARadek.Substring(26, 2).ParseAsInt(-1),
                DatOteleni = ARadek.Substring(28, 6).ParseAsDateTime(null, "ddMMyy"),
                Obvod = ARadek.Substring(34, 3).ParseAsInt(0),
                Pohlavi = ARadek.Substring(37, 2).ParseAsInt(0),
                Prubeh = ARadek.Substring(39, 1).ParseAsInt(0),
                TeleCislo = ARadek.Substring(42, 12).ParseAsInt(-1) == 0 ? null : ARadek.Substring(42, 12)
            };
        }
    }

    public class MLParametr
    {
        public string zkratka;
        public string popis;
        internal double? min;
        internal double? max;
    }
}
