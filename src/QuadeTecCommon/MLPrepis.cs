/*
 * Plain property bag for one Zvire entry: Poradi, optional Pozice, Vzorkovnice and Nadoj, Puvodni
 * and Zmena times, Opravnenka, Technik and a Vymaz flag.
 */
using TorteFen;
using System;

namespace QuadeTecCommon
{
    public class MLPrepis
    {
        public string Zvire { get; set; }
        public int Poradi { get; set; }
        public int? Pozice { get; set; }
        public long? Vzorkovnice { get; set; }
        public double? Nadoj { get; set; }
        public DateTime Puvodni { get; set; }
        public DateTime Zmena { get; set; }
        public int Opravnenka { get; set; }
        public int Technik { get; set; }
        public bool Vymaz { get; set; }
    }
}
