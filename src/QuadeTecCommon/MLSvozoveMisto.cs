/*
 * Mutable record of one MLSvozoveMisto entry with Id, Cislo, Nazev, Typ, optional KodSvozoveLinky,
 * a LinkySpolecne flag and Poradi. The int constructor casts its type and delegates to the enum
 * one.
 */
namespace QuadeTecCommon
{
    public class MLSvozoveMisto
    {
        public int Id { get; set; }
        public string Cislo { get; set; }
        public string Nazev { get; set; }
        public string KodSvozoveLinky { get; set; }
        public MLTypSvozovehoMista Typ { get; set; }
        public bool LinkySpolecne { get; set; }
        public int Poradi { get; set; }

        public MLSvozoveMisto()
        {
        }

        public MLSvozoveMisto(int AId, string ACislo, string ANazev, MLTypSvozovehoMista ATyp, string AKodSvozoveLinky = null, bool ALinkySpolecne = false, int APoradi = 0) : this()
        {
            Id = AId;
            Cislo = ACislo;
            Nazev = ANazev;
            Typ = ATyp;
            KodSvozoveLinky = AKodSvozoveLinky;
            LinkySpolecne = ALinkySpolecne;
            Poradi = APoradi;
        }

        /// <summary>
        /// The cast does no range check, so any int is accepted, including values with no named
        /// MLTypSvozovehoMista member.
        /// </summary>
        public MLSvozoveMisto(int AId, string ACislo, string ANazev, int ATyp, string AKodSvozoveLinky = null, bool ALinkySpolecne = false, int APoradi = 0) : this(AId, ACislo, ANazev, (MLTypSvozovehoMista)ATyp, AKodSvozoveLinky, ALinkySpolecne, APoradi)
		{
        }

    }
}
