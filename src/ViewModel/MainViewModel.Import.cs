/*
 * Matches imported collection records to known animals and builds check rows from the matched
 * records. NajitZvirata sets each record's Zvire and reports the match count through the supplied
 * TaskCompletionSource, and AddKontrolaPol then needs a record whose Zvire is already set.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TorteFen;
using QuadeTec.Model;
using Newtonsoft.Json;

namespace QuadeTec.ViewModel
{
    public partial class MainViewModel : cBaseViewModel
    {
        private async Task NajitZvirata(List<MySberData> ASeznam, FormatImportu AFormat, TaskCompletionSource<int> AVysledek)
        {
            int iNalezeno = 0;
            int iPoradi = 0;
            foreach (MySberData oData in ASeznam)
            {
                iPoradi++;
                WorkingText = await MyFuncs.WaitText($"Analyzuji data ({iPoradi}/{ASeznam.Count})...", 10, "ImportNadoju");
                string sKod = MyFuncs.TrimCisloKravy(oData.OznKravy.ToStringDef(""));
                // Codes shorter than six characters after trimming are logged and skipped, so
                // their Zvire is not assigned here and they are not counted.
                if (sKod.Length < 6)
                {
                    DoLogErrorSilent("ImportNadoju", "chybne cislo kravy -> vyrazuji (" + JsonConvert.SerializeObject(oData) + ")");
                    continue;
                }
                if (AFormat == FormatImportu.QuadeTec)
                {
                    oData.Zvire = Zvirata.FirstOrDefault(x => x.Cislo == oData.OznKravy);
                }
                else
                {
                    string sZeme = "";
                    // The upper and lower case forms differ only when one of the first two
                    // characters is a letter. For example, "CZ123456789" gives the country "CZ"
                    // and the code "123456789".
                    if (!sKod.ToUpper().StartsWith(sKod.ToLower().Substring(0, 2)))
                    {
                        sZeme = sKod.Substring(0, 2).ToUpper();
                        sKod = sKod.Substring(2);
                    }
                    // A six-character code is compared with KodKusu. Longer codes are searched for
                    // inside Cislo, limited to the country prefix when one was cut off.
                    if (sKod.Length == 6)
                    {
                        oData.Zvire = Zvirata.FirstOrDefault(x => x.KodKusu == sKod);
                    }
                    else
                    {
                        oData.Zvire = Zvirata.FirstOrDefault(x => x.Cislo.Contains(sKod) && (sZeme == "" || x.Cislo.StartsWith(sZeme)));
                    }
                }
                if (oData.Zvire != null)
                {
                    iNalezeno++;
                }
            }
            // The count is published only after every record has been checked.
            AVysledek.SetResult(iNalezeno);
        }

        private static dbKontrolaPol AddKontrolaPol(MySberData AData, List<dbKontrolaPol> AKontrolaPol)
        {
            // Vazba is always 0, and Vzorkovnice stays null when vzorek is null.
            dbKontrolaPol oPol = new dbKontrolaPol
            {
                RefStaj = AData.Zvire.RefStaj,
                RefSpojenaStaj = AData.Zvire.RefSpojenaStaj,
                Vazba = 0,
                ZvireCislo = AData.Zvire.Cislo,
                OboCislo = AData.obojek,
                Vzorkovnice = AData.vzorek?.ToString(),
                Pozice = AData.pozice
            };
            AKontrolaPol.Add(oPol);
            return oPol;
        }
    }
}
