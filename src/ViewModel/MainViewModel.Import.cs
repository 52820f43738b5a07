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
        private async Task StartAsync(List<MySberData> aSeznam, FormatImportu oTypImportu, TaskCompletionSource<int> tcs2)
        {
            int iNalezeno = 0;
            int iPoradi = 0;
            foreach (MySberData oData in aSeznam)
            {
                iPoradi++;
                WorkingText = await MyFuncs.WaitText($"Analyzuji data ({iPoradi}/{aSeznam.Count})...", 10, "ImportNadoju");
                string sKod = MyFuncs.TrimCisloKravy(oData.OznKravy.ToStringDef(""));
                if (sKod.Length < 6)
                {
                    DoLogErrorSilent("ImportNadoju", "chybne cislo kravy -> vyrazuji (" + JsonConvert.SerializeObject(oData) + ")");
                    continue;
                }
                if (oTypImportu == 0)
                {
                    oData.Zvire = Zvirata.FirstOrDefault(x => x.Cislo == oData.OznKravy);
                }
                else
                {
                    string sZeme = "";
                    if (!sKod.ToUpper().StartsWith(sKod.ToLower().Substring(0, 2)))
                    {
                        sZeme = sKod.Substring(0, 2).ToUpper();
                        sKod = sKod.Substring(2);
                    }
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
            tcs2.SetResult(iNalezeno);
        }

        private static dbKontrolaPol AddKontrolaPol(MySberData oData, List<dbKontrolaPol> aKontolaPol)
        {
            dbKontrolaPol oPol = new dbKontrolaPol
            {
                RefStaj = oData.Zvire.RefStaj,
                RefSpojenaStaj = oData.Zvire.RefSpojenaStaj,
                Vazba = 0,
                ZvireCislo = oData.Zvire.Cislo,
                OboCislo = oData.obojek,
                Vzorkovnice = oData.vzorek?.ToString(),
                Pozice = oData.pozice
            };
            aKontolaPol.Add(oPol);
            return oPol;
        }
    }
}
