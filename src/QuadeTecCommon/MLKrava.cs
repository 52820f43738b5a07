/*
 * Plain mutable record of fields cislo, zmena, obojek, nadoj and laktacniDny.
 */
using TorteFen;

namespace QuadeTecCommon
{
    public class MLKrava
    {
        public string cislo;
        public string zmena;
        public int? obojek;
        public double? nadoj;
        public int? laktacniDny;
    }
}
