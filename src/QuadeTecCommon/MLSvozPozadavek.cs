/*
 * Mutable record for one CisloBedny and CisloMista pair, where Zmena defaults to the creation time
 * and Zdroj to -1. ToString joins the values into a caret-separated line.
 */
using TorteFen;
using System;

namespace QuadeTecCommon
{
    public class MLSvozPozadavek
    {
        public string CisloBedny;
        public string CisloMista;
        public DateTime? PozadovaneDatum;
        public DateTime Zmena = DateTime.Now;
        public bool ResetObsahuBoxu;
        public int Zdroj = -1;

        public MLSvozPozadavek()
        {
        }

        public MLSvozPozadavek(string ACisloBedny, string ACisloMista, DateTime? APozadovaneDatum, DateTime? AZmena = null, bool AResetObsahuBoxu = false, int AZdroj = -1) : this()
        {
            CisloBedny = ACisloBedny;
            CisloMista = ACisloMista;
            PozadovaneDatum = APozadovaneDatum;
            // A null AZmena falls back to DateTime.Now, matching the field initializer.
            Zmena = AZmena ?? DateTime.Now;
            ResetObsahuBoxu = AResetObsahuBoxu;
            Zdroj = AZdroj;
        }

        public override string ToString()
        {
            // Every segment ends with ^, so splitting the result on ^ gives five pieces, the last
            // one empty.
            return CisloBedny + "^" + CisloMista + "^" + Zmena.ToDateTimeMSSQL().ToStringDef("") + "^" + PozadovaneDatum.ToDateMSSQL().ToStringDef("") + "^";
        }
    }
}
