/*
 * Plain property bag: CisloMista, PozadovaneDatum, and Technik with Telefon and Email strings.
 */
using TorteFen;
using System;

namespace QuadeTecCommon
{
    public class MLSvozData
    {
        public string CisloMista { get; set; }
        public DateTime PozadovaneDatum { get; set; }
        public string Technik { get; set; }
        public string Telefon { get; set; }
        public string Email { get; set; }
    }
}
