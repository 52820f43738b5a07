using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorteFen;
using QuadeTec.Model;
using QuadeTec.Pages;
#if ANDROID
using Android.Graphics;
#endif
using QuadeTecCommon;
using Newtonsoft.Json;
using System.Diagnostics.CodeAnalysis;
using static QuadeTecCommon.MLComm;

namespace QuadeTec.ViewModel
{
    public partial class MainViewModel : cBaseViewModel
    {
        // Pro dojírnu
        private class DojirnaNastaveni
        {
            public bool BezNadoju { get; set; }
            public bool BezVzorku { get; set; }
            public int PoradiVzorku { get; set; }

            public DojirnaNastaveni(bool ABezNadoju, bool ABezVzorku, int APoradiVzorku)
            {
                BezNadoju = ABezNadoju;
                BezVzorku = ABezVzorku;
                PoradiVzorku = APoradiVzorku;
            }
        }

        [ObservableProperty]
        private int denniDoba = -1;
        partial void OnOtevrenaStajChanged(dbStaj? value)
        {
            OtevritStaj();
        }
        [ObservableProperty]
        private int interval = -1;

        partial void OnDenniDobaChanged(int value)
        {
            var WasWorking = Working;
            Working = true;
            try
            {
                Interval = -1;
                if (value == 1)
                    IntervalValues = [0, 1, 2, 3, 4];
                else if (value == 2)
                    IntervalValues = [5, 6, 7, 8];
                else if (value == 3)
                {
                    IntervalValues = [0];
                    Interval = 0;
                }
            }
            finally
            {
                Working = WasWorking;
            }

            // SetKontrola vlastne nepotrebuje volat tady,
            // ale je designove na tomto miste spravne si to zavolat, kdyby se to v buducnu
            // pouzilo jinde
            SetKontrola();
        }
        partial void OnIntervalChanged(int value)
        {
            // Pokud se tohle volani nechat az drive (do prvni vety funkce), tak se v sezname hodnot
            // jako pouzite zobrazuje to, co uzivatel zmenil => spravnejsi je cekat, az doba probehne
            // => az po vsech SetKontrola v OnDenniDobaChanged
            SetKontrola();
        }

        public MainViewModel()
            : base()
        {
        }

        private class Duplicity
        {
            public string Cislo { get; set; } = default!;
        }

        private async Task<bool> ZkontrolovatDuplicity()
        {
            var aList = await SQLdatabase.Current.QueryAsync<Duplicity>(
                                  $@"select coalesce(K.ZvireCislo, Z.Cislo) Cislo
                                      from KontrolaPol K
                                      left join Zvirata Z on (Z.RefStaj = K.RefStaj and K.Vazba = {(int)dbKontrolaPol.VazbaZvirete.PodleObojku} and K.OboCislo is not null and Z.Obojek = K.OboCislo)
                                      where {OtevrenaStaj!.GetKontrolaPolSqlWhere("K")}
                                        and (coalesce(K.ZvireCislo, Z.Cislo) is not null)
                                      group by coalesce(K.ZvireCislo, Z.Cislo)
                                      having (count(*) > 1)");
            if (aList.Count > 0)
            {
                await App.DoLogWarning(nameof(OtevritDetail),
                                   $"Seznam obsahuje duplicitní odběry stejné krávy!{Environment.NewLine}" +
                                   aList.Select(x => x.Cislo)
                                         .Limit(5)
                                         .ToArray()
                                         .JoinToString(Environment.NewLine) + ((aList.Count > 5) ? "..." : ""),
                                   "Upozornění", "OK");
            }
            return aList.Count > 0;
        }

        private Task UlozitSpojenouKontrolu(long AStaj)
        {
            return new dbKontrola()
            {
                RefStaj = AStaj,
                RefSpojenaStaj = OtevrenaStaj!.ID,
                JeSpojenaStaj = false
            }.SaveAsync(false);
        }

        private bool JePolNovejsiNezKoop(dbKontrolaPol APol)
        {
            return new DateTime[] { APol.DatVz1 ?? DateTime.MinValue, APol.DatVz2 ?? DateTime.MinValue, APol.DatVz3 ?? DateTime.MinValue }.Max() > (OtevrenaStaj!.DatumKoop ?? DateTime.MinValue);
        }
        private bool JeHzopNovejsiNezKoop(dbHzop AHzop)
        {
            if (AHzop.DatSave == null) return false;
            return AHzop.DatSave.GetValueOrDefault() > (OtevrenaStaj!.DatumKoop ?? DateTime.MinValue);
        }

        private dbHzop VytvoritHzop(MLHzop AHzop)
        {
            return new dbHzop(OtevrenaStaj!.ID, AHzop)
            {
                Stav = StavHzop.Ok
            };
        }

        private dbPrepisy VytvoritPrepis(MLPrepis APrepis)
        {
            return dbPrepisy.FromMLPrepis(APrepis, OtevrenaStaj!);
        }

        private Task<int> PocetKontrolaPol()
        {
            return SQLdatabase.Current.GetRecordsCountAsync<dbKontrolaPol>(OtevrenaStaj!.GetKontrolaPolSqlWhere(null));
        }

        private class MySberData : QuadeTecCommon.MLSberData
        {
            public dbZvire? Zvire;
            public string? OznKravy;
            public Dictionary<long, double>? Nadoje;
        }

        private dbZvire VytvoritZvire(MLKrava AKrava)
        {
            return new dbZvire(AKrava.cislo, AKrava.zmena, OtevrenaStaj!, AKrava.obojek, AKrava.nadoj,
                               (AKrava.laktacniDny == 0) ? null : AKrava.laktacniDny, false)
            {
                OverrideJeKrava = true
            };
        }

        private Task<DialogResult> DotazUzavritOtevrit(string AMsg)
        {
            return DoLogQuestion(nameof(UzavritOtevrit),
                                 AMsg, "Dotaz", "Ano", "Ne");
        }

        private Task ChybaUzavritOtevrit(string AMsg)
        {
            return DoLogError(nameof(UzavritOtevrit),
                                 AMsg);
        }
    }
#nullable disable
}
