/*
 * Plain pair of strings: a Kod and its Nazev.
 */
namespace QuadeTecCommon
{
    public class MLSvozovaLinka
    {
        public string Kod { get; set; }

        public string Nazev { get; set; }
    }
}
