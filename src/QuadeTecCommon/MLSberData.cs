/*
 * Mutable record holding up to three nadoj and datum readings for one krava, with optional vzorek,
 * pozice, obojek and PosledniOteleni. The constructors chain from the longest down to the
 * parameterless one, so each shorter constructor sets its fields first and the longer one adds the
 * rest.
 */
using System;

namespace QuadeTecCommon
{
    public class MLSberData
    {
        public string krava;
        public int? obojek;
        public DateTime? PosledniOteleni;
        public long? vzorek;
        public double nadoj, nadoj2, nadoj3;
        public string kontroly; //seznam kontrol prepsaných v krávě pro tento vzorek
        public DateTime? datum, datum2, datum3;
        public int? pozice;
        public string prepisy;

        public MLSberData()
        {
        }

        /// <summary>
        /// Sets only the first reading. nadoj2 and nadoj3 stay 0, while datum2, datum3, obojek and
        /// PosledniOteleni stay null.
        /// </summary>
        public MLSberData(string AKrava, long? AVzorek, double ANadoj, string AKontroly, DateTime? ADatum = null, int? APozice = null) : this()
        {
            krava = AKrava;
            vzorek = AVzorek;
            nadoj = ANadoj;
            kontroly = AKontroly;
            datum = ADatum;
            pozice = APozice;
        }

        public MLSberData(string AKrava, long? AVzorek, double ANadoj1, double ANadoj2, double ANadoj3, string AKontroly, DateTime? ADatum1 = null, DateTime? ADatum2 = null, DateTime? ADatum3 = null, int? APozice = null, int? AObojek = null, DateTime? APosledniOteleni = null) : this(AKrava, AVzorek, ANadoj1, AKontroly, ADatum1, APozice)
        {
            nadoj2 = ANadoj2;
            nadoj3 = ANadoj3;
            datum2 = ADatum2;
            datum3 = ADatum3;
            obojek = AObojek;
            PosledniOteleni = APosledniOteleni;
        }
    }
}
