/*
 * Plain data holder pairing a string Cislo with a boolean JePlna flag.
 */
namespace QuadeTecCommon
{
    public class MLBox
    {
        public string Cislo { get; set; }
        public bool JePlna { get; set; }
    }
}
