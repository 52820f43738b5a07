/*
 * Holds the header data of one MLSberZakazka and converts it to and from a flat string dictionary
 * with fixed keys. GetHlavickaData writes every property: Postou as "A" or "N", DatumKontroly
 * through ToDateMSSQL and Poznamka through CompressToBase64. CreateFormAttributes reads the same
 * keys back, parsing the numbers and the date and decompressing Poznamka. Both sides must agree on
 * keys and encodings, so a change to one method needs the matching change in the other.
 */
using TorteFen;
using System;
using System.Collections.Generic;

namespace QuadeTecCommon
{
    public class MLSberZakazka
    {
        /// <summary>
        /// Dictionary keys used by both conversion methods; renaming one changes the exported
        /// format and also what CreateFormAttributes looks for.
        /// </summary>
        private const string cNodeAttrFirma = "FIRMA";
        private const string cNodeAttrOddeleni = "ODDELENI";
        private const string cNodeAttrJmeno = "JMENO";
        private const string cNodeAttrUlice = "ULICE";
        private const string cNodeAttrPsc = "PSC";
        private const string cNodeAttrMesto = "MESTO";
        private const string cNodeAttrStat = "STAT";
        private const string cNodeAttrIc = "IC";
        private const string cNodeAttrDic = "DIC";
        private const string cNodeAttrTel = "TELEFON";
        private const string cNodeAttrMail = "EMAIL";
        private const string cNodeAttrZaslatPostou = "POSTOU";
        private const string cNodeAttrZakazka = "USR_ZAKAZKA";
        private const string cNodeAttrPozn = "POZNAMKA";

        /// <summary>
        /// Contact and address fields, each exported under its own cNodeAttr constant key.
        /// </summary>
        public string Firma { get; set; }
        public string Oddeleni { get; set; }
        public string Jmeno { get; set; }
        public string Ulice { get; set; }
        public string PSC { get; set; }
        public string Mesto { get; set; }
        public string Stat { get; set; }
        public string IC { get; set; }
        public string DIC { get; set; }
        public string Telefon { get; set; }
        public string Email { get; set; }

        /// <summary>
        /// řetěz obsahující čísla staje v H-OP včetně pododdělení ve tvaru 000-0000-0-XXX
        /// </summary>
        public string StajOznaceni { get; set; }

        public DateTime DatumKontroly { get; set; }
        /// <summary>
        /// denní doba kontrol v hodinách
        /// </summary>
        public int DenniDoba { get; set; }
        /// <summary>
        /// interval kontolry v denní době
        /// </summary>
        public int Interval { get; set; }

        /// <summary>
        /// identifikační řetězec zakázky
        /// </summary>
        public string GUID { get; set; }

        /// <summary>
        /// nepovinný atribut zakázky - vyplníme, je-li pro zakázku nutný
        /// </summary>
        public string Zakazka { get; set; }

        /// <summary>
        /// Postou and Poznamka travel under the POSTOU and POZNAMKA keys; Poznamka is stored
        /// compressed, so its dictionary value is not readable text.
        /// </summary>
        public bool Postou { get; set; }
        public string Poznamka { get; set; }

        /// <summary>
        /// Naplní svůj obsah daty ve formě slovníku, který lze následně použít pro export zakázky. Pro naplnění atributů zakázky z dat ze slovníku viz CreateFormAttributes
        /// </summary>
        public Dictionary<string, string> GetHlavickaData()
		{
            // A key whose property is null is still written, with a null value; DenniDoba and
            // Interval are written as plain integer text.
            return new Dictionary<string, string>()
            {
                { cNodeAttrFirma, Firma },
                { cNodeAttrOddeleni, Oddeleni },
                { cNodeAttrJmeno, Jmeno },
                { cNodeAttrUlice, Ulice },
                { cNodeAttrPsc, PSC },
                { cNodeAttrMesto, Mesto },
                { cNodeAttrStat, Stat },
                { cNodeAttrIc, IC },
                { cNodeAttrDic, DIC },
                { cNodeAttrTel, Telefon },
                { cNodeAttrMail, Email },

                { "GUID", GUID },
                { "STAJ", StajOznaceni },
                { "DENDOBA", DenniDoba.ToString() },
                { "INTERVAL", Interval.ToString() },
                { "DATUMKONTROLY", DatumKontroly.ToDateMSSQL() },

                { cNodeAttrZaslatPostou, Postou ? "A" : "N" },
                { cNodeAttrZakazka, Zakazka },
                { cNodeAttrPozn, Poznamka.CompressToBase64() },
            };
        }

        /// <summary>
        /// Vytvoří zakázku a naplní ji daty získanými ze slovníku (Dictionary<string, string>)
        /// </summary>
        public static MLSberZakazka CreateFormAttributes(Dictionary<string, string> AAtributes)
		{
			// Starts from defaults, so any absent key leaves its property at the default: null
			// strings, 0 for DenniDoba and Interval, DateTime.MinValue for DatumKontroly and false
			// for Postou.
			MLSberZakazka res = new MLSberZakazka();
            if (AAtributes.ContainsKey(cNodeAttrFirma))
                res.Firma = AAtributes[cNodeAttrFirma];
            if (AAtributes.ContainsKey(cNodeAttrOddeleni))
                res.Oddeleni = AAtributes[cNodeAttrOddeleni];
            if (AAtributes.ContainsKey(cNodeAttrJmeno))
                res.Jmeno = AAtributes[cNodeAttrJmeno];
            if (AAtributes.ContainsKey(cNodeAttrUlice))
                res.Ulice = AAtributes[cNodeAttrUlice];
            if (AAtributes.ContainsKey(cNodeAttrPsc))
                res.PSC = AAtributes[cNodeAttrPsc];
            if (AAtributes.ContainsKey(cNodeAttrMesto))
                res.Mesto = AAtributes[cNodeAttrMesto];
            if (AAtributes.ContainsKey(cNodeAttrStat))
                res.Stat = AAtributes[cNodeAttrStat];
            if (AAtributes.ContainsKey(cNodeAttrIc))
                res.IC = AAtributes[cNodeAttrIc];
            if (AAtributes.ContainsKey(cNodeAttrDic))
                res.DIC = AAtributes[cNodeAttrDic];
            if (AAtributes.ContainsKey(cNodeAttrTel))
                res.Telefon = AAtributes[cNodeAttrTel];
            if (AAtributes.ContainsKey(cNodeAttrMail))
                res.Email = AAtributes[cNodeAttrMail];

            // These five keys are literals both here and in GetHlavickaData, so the two copies
            // must stay identical.
            if (AAtributes.ContainsKey("GUID"))
                res.GUID = AAtributes["GUID"];
            if (AAtributes.ContainsKey("STAJ"))
                res.StajOznaceni = AAtributes["STAJ"];
            if (AAtributes.ContainsKey("DENDOBA"))
                res.DenniDoba = AAtributes["DENDOBA"].ParseAsInt(-1);
            if (AAtributes.ContainsKey("INTERVAL"))
                res.Interval = AAtributes["INTERVAL"].ParseAsInt(-1);
            // ParseAsDateTime is given DateTime.Today, and its nullable result is unwrapped with
            // .Value, which throws InvalidOperationException if it is null.
            if (AAtributes.ContainsKey("DATUMKONTROLY"))
                res.DatumKontroly = AAtributes["DATUMKONTROLY"].ParseAsDateTime(DateTime.Today).Value;

            // Accepts both the written "A" and a numeric 1, so "A" and "1" give true while "N" or
            // "0" give false.
            if (AAtributes.ContainsKey(cNodeAttrZaslatPostou))
                res.Postou = (AAtributes[cNodeAttrZaslatPostou] == "A") || (AAtributes[cNodeAttrZaslatPostou].ParseAsInt(-1) == 1);
            if (AAtributes.ContainsKey(cNodeAttrZakazka))
                res.Zakazka = AAtributes[cNodeAttrZakazka];
            // Reverses the CompressToBase64 applied in GetHlavickaData.
            if (AAtributes.ContainsKey(cNodeAttrPozn))
                res.Poznamka = AAtributes[cNodeAttrPozn].DecompressFromBase64();

            return res;
        }
    }
}
