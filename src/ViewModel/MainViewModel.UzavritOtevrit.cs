/*
 * Toggles the Uzavreno state of the current Kontrola. When it is open, a run of blocking errors
 * (ChybaUzavritOtevrit) and yes/no questions (DotazUzavritOtevrit) over its KontrolaPol rows must
 * all pass, and the user must give an acceptable check date, before it is closed. When it is
 * closed, reopening is refused or confirmed depending on JeStaraKontrola and the age of
 * DatumKontroly. Every early return leaves Uzavreno unchanged. Only after all checks pass is the
 * header flipped and saved, the rows updated in one SQL statement, and the view reloaded.
 */
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorteFen;
using QuadeTec.Model;
using QuadeTec.Pages;
using QuadeTecCommon;
using System.Linq;

namespace QuadeTec.ViewModel
{
    public partial class MainViewModel : cBaseViewModel
    {
        [RelayCommand]
        async Task UzavritOtevrit()
        {
            // The Working flag stops a second run from starting while one is still awaiting
            // dialogs, and the finally block clears it on every exit path, including each early
            // return.
            if (Working || Kontrola is null) return;
            Working = true;
            try
            {
                // Pending edits to the header are saved first, so they are stored even when a
                // later check aborts the toggle.
                await Kontrola.SaveAsync();

                if (Kontrola.Uzavreno == false)
                {
                    if (Kontrola.RefSpojenaStaj is not null)
                    {
                        // Bedny is copied from the linked record only when exactly one row has
                        // JeSpojenaStaj set and a RefStaj equal to this RefSpojenaStaj. Zero or
                        // several matches leave Bedny as it is.
                        var oSpojKontr = await SQLdatabase.Current.GetTableAsync<dbKontrola>(x => x.JeSpojenaStaj && x.RefStaj == Kontrola.RefSpojenaStaj);
                        if (oSpojKontr?.Count == 1)
                        {
                            Kontrola.Bedny = oSpojKontr[0].Bedny;
                        }
                    }

                    if (this.JsouDataHzopPrenos && await DotazUzavritOtevrit($"V HZOP byly zadány změny a nebyly načteny do seznamu krav, pokračovat?") != DialogResult.Ano)
                    {
                        return;
                    }

                    if (Kontrola.DenniDoba < 0 || Kontrola.Interval < 0 || !MLConstants.CheckKombinaceDennidobaInterval(Kontrola.DenniDoba, Kontrola.Interval))
                    {
                        // On an invalid DD/INT combination, or a negative DenniDoba or Interval,
                        // the check is reloaded before the error is shown, and closing is refused.
                        await OtevritKontrolu();
                        await ChybaUzavritOtevrit($"Není vyplněna povolená kombinace DD/INT, stáj nelze uzavřít!");
                        return;
                    }

                    WorkingText = await MyFuncs.WaitText($"Načítání položek, prosím čekejte...");
                    var aKontrolaPol = await OtevrenaStaj.GetKontrolaPol();
                    var iPoradi = 0;
                    var aKontPolLst = new Dictionary<long, string>();
                    DateTime? dMaxDateVzorek = null;
                    // Each row is paired with Zvirata before its duplicate tests run. The first
                    // duplicate found aborts the whole close. The loop also tracks the latest
                    // DatSave, which becomes the default check date.
                    foreach (var oPol in aKontrolaPol)
                    {
                        WorkingText = await MyFuncs.WaitText($"Načítání položek {++iPoradi}/{aKontrolaPol.Count}, prosím čekejte...");
                        oPol.SparovatZvire(Zvirata);
                        // Row IDs must be unique here, because Dictionary.Add throws on a repeated
                        // key.
                        aKontPolLst.Add(oPol.ID, oPol.ZvireKontrola);
                        // Rows with an empty Vzorkovnice are skipped. Two rows sharing a non-empty
                        // value, such as "12" on both, block closing.
                        if (oPol.Vzorkovnice.ToStringDef("") != "" &&
                            aKontrolaPol.Any(x => x.ID != oPol.ID && x.Vzorkovnice.ToStringDef("") == oPol.Vzorkovnice)
                        )
                        {
                            await ChybaUzavritOtevrit($"Duplictitní vzorkovnice ({oPol.Vzorkovnice}) u krávy ({oPol.ZvireKontrola}), stáj nelze uzavřít!");
                            return;
                        }
                        if (aKontrolaPol.Any(x => x.ID != oPol.ID && x.ZvireKontrolaProDB == oPol.ZvireKontrolaProDB))
                        {
                            await ChybaUzavritOtevrit($"Duplictitní kráva ({oPol.ZvireKontrola}), stáj nelze uzavřít!");
                            return;
                        }

                        if (dMaxDateVzorek == null || dMaxDateVzorek.Value < oPol.DatSave)
                        {
                            dMaxDateVzorek = oPol.DatSave;
                        }
                    }


                    WorkingText = await MyFuncs.WaitText($"Kontroluji položky...");
                    WorkingText = await MyFuncs.WaitText($"Kontroluji položky...");

                    // Rows whose LastZmena is exactly "!!!" are counted per distinct ZvireCislo.
                    // The user sees the count and the numbers passed through Limit(6), and may
                    // continue anyway.
                    if (aKontrolaPol.Where(x => x.LastZmena.ToStringDef("") == "!!!").Select(x => x.ZvireCislo).Distinct().Count() > 0)
                    {
                        var oJenCk = aKontrolaPol.Where(x => x.LastZmena.ToStringDef("") == "!!!").Select(x => x.ZvireCislo).Distinct();
                        if (await DotazUzavritOtevrit($"K několika vzorkům ({oJenCk.Count()}) nebyla nalezena kráva (červená Změna s kódem '!!!' v kontrolách). Pokračovat?" +
                                    Environment.NewLine + oJenCk.Limit(6).ToList().JoinToString(", ")) != DialogResult.Ano)
                        {
                            return;
                        }
                    }


                    // The default is true, so when all non-excluded rows have a GetPocetZpracovani
                    // total of zero, the user is still asked about missing yields.
                    var bMaloNadoju = true;
                    if (aKontrolaPol.Where(x => !x.JeVyrazena()).Sum(x => x.GetPocetZpracovani()) != 0)
                    {
                        // The average is the sum of GetNadoj(0) divided by the sum of
                        // GetPocetZpracovani, over rows that are not JeVyrazena. For example, 300
                        // over 100 gives 3, which is below 5 and triggers the question.
                        var dNadProm = aKontrolaPol.Where(x => !x.JeVyrazena()).Sum(x => x.GetNadoj(0)) /
                                        aKontrolaPol.Where(x => !x.JeVyrazena()).Sum(x => x.GetPocetZpracovani());
                        bMaloNadoju = dNadProm < 5;
                    }
                    if (bMaloNadoju)
                    {
                        if (await DotazUzavritOtevrit($"V kontrole užitkovosti zřejmě nejsou zadány/naimportovány nádoje. Pokračovat?") != DialogResult.Ano)
                        {
                            return;
                        }
                    }

                    // Any row with ZvireJenObojek blocks closing. The message counts distinct
                    // ZvireCislo values.
                    if (aKontrolaPol.Where(x => x.ZvireJenObojek).Select(x => x.ZvireCislo).Distinct().Count() > 0)
                    {
                        await ChybaUzavritOtevrit($"Několik vzorků ({aKontrolaPol.Where(x => x.ZvireJenObojek).Select(x => x.ZvireCislo).Distinct().Count()}) má zadány pouze obojky BEZ čísla krav, stáj nelze uzavřít!");
                        return;
                    }


                    // A row whose GetNadoj(0) exceeds MaxNadojEku for Kravy blocks closing.
                    if (aKontrolaPol.Where(x => x.GetNadoj(0) > MLConstants.MaxNadojEku(MLTypZvirat.Kravy)).Select(x => x.ZvireCislo).Distinct().Count() > 0)
                    {
                        await ChybaUzavritOtevrit($"Několik krav ({aKontrolaPol.Where(x => x.GetNadoj(0) > MLConstants.MaxNadojEku(MLTypZvirat.Kravy)).Select(x => x.ZvireCislo).Distinct().Count()}) má součet nádojů vyšší než {MLConstants.MaxNadojEku(MLTypZvirat.Kravy)} litrů, stáj nelze uzavřít!");
                        return;
                    }

                    // A row that is JeVyrazena while its NovaZmena is H20, H21 or H39 blocks
                    // closing.
                    if (aKontrolaPol.Where(x => x.JeVyrazena() && x.NovaZmena.IsInSetOfValues("H20", "H21", "H39")).Select(x => x.ZvireCislo).Distinct().Count() > 0)
                    {
                        await ChybaUzavritOtevrit($"U nově otelených krav H20, H21 a H39 ({aKontrolaPol.Where(x => x.JeVyrazena() && x.NovaZmena.IsInSetOfValues("H20", "H21", "H39")).Select(x => x.ZvireCislo).Distinct().Count()}) jsou zadány vyřazovací znaky, stáj nelze uzavřít!");
                        return;
                    }

                    // A LastZmena ending in "H99" only triggers a question, so the user may still
                    // close.
                    if (aKontrolaPol.Where(x => x.LastZmena.ToStringDef("").EndsWith("H99")).Select(x => x.ZvireCislo).Distinct().Count() > 0)
                    {
                        if (await DotazUzavritOtevrit($"Několik krav ({aKontrolaPol.Where(x => x.LastZmena.ToStringDef("").EndsWith("H99")).Select(x => x.ZvireCislo).Distinct().Count()}) nemá zadáno HZOP (mají kód H99), pokračovat?") != DialogResult.Ano)
                        {
                            return;
                        }
                    }

                    // This tests the ZvireKontrola values gathered in the loop, not
                    // ZvireKontrolaProDB. Any value held by two or more row IDs blocks closing,
                    // and up to Limit(6) of them are listed.
                    if (aKontPolLst.Where(x => aKontPolLst.Any(y => y.Key != x.Key && y.Value == x.Value)).Select(x => x.Value).Distinct().Count() > 0)
                    {
                        var aUzitky = aKontPolLst.Where(x => aKontPolLst.Any(y => y.Key != x.Key && y.Value == x.Value)).Select(x => x.Value).Distinct();
                        await ChybaUzavritOtevrit($"Několik krav ({aUzitky.Count()}) má více řádků obděrů, stáj nelze uzavřít!" +
                                    Environment.NewLine + aUzitky.Limit(6).ToList().JoinToString(", "));
                        return;
                    }

                    // The rule allows at most 100 filled Vzorkovnice per entry in SeznamBeden. For
                    // example, 2 entries and 250 samples gives 250 > 200, which is an error.
                    if (aKontrolaPol.Count(x => x.Vzorkovnice.ToStringDef("") != "") > Kontrola.SeznamBeden.Count * 100)
                    {
                        var iPocetVzorku = aKontrolaPol.Count(x => x.Vzorkovnice.ToStringDef("") != "");
                        await ChybaUzavritOtevrit($"Je zadáno málo beden ({Kontrola.SeznamBeden.Count}) na odebraný počet vzorků ({iPocetVzorku}), stáj nelze uzavřít!");
                        return;
                    }

                    // When no row had a save date, today's date is used instead. The value passes
                    // through ToDateMSSQL(false) and ParseAsDateTime before it serves as the
                    // dialog default.
                    dMaxDateVzorek = (dMaxDateVzorek ?? DateTime.Today).ToDateMSSQL(false).ParseAsDateTime();

                    // The loop repeats until the user accepts a date or cancels. An existing
                    // DatumKontroly takes priority over the latest sample date as the preset.
                    while (true)
                    {
                        var oTime = await CustomDialog.DateQuestion(
                            $"Zadejte datum kontroly",
                            "Ano",
                            "Ne",
                            null, Kontrola.DatumKontroly ?? dMaxDateVzorek.Value);
                        // The chosen date is stored before it is validated, so after an error the
                        // next prompt shows the rejected date. A non-DateTime result, meaning
                        // cancel, returns without closing.
                        if (oTime is DateTime dDate)
                        {
                           Kontrola.DatumKontroly = dDate;
                        }
                        else
                        {
                            return;
                        }

                        // Dates are compared with DateTime.Today. A future date, or one more than
                        // 40 days old, shows an error and asks again. A date 20 to 40 days old,
                        // for example 25, needs an explicit warning confirmation. A date under 20
                        // days old is accepted at once.
                        if (Kontrola.DatumKontroly > DateTime.Today)
                        {
                            await ChybaUzavritOtevrit("Datum kontroly nemůže být v budoucnosti!");
                        }
                        else if (Math.Abs((DateTime.Today - Kontrola.DatumKontroly.Value).TotalDays) > 40)
                        {
                            await ChybaUzavritOtevrit("Datum kontroly nemůže být starší než 40 dnů!");
                        }
                        else if(Math.Abs((DateTime.Today - Kontrola.DatumKontroly.Value).TotalDays) >= 20)
                        {
                            if (await DoLogWarning("UzavritOtevrit", 
                                $"Datum kontroly je STARŠÍ než 20 dnů, kontrola NEPŮJDE znovu otevřít!!! Pokračovat?",
                                "Upozornění") == DialogResult.Ano)
                            {
                                // Answering anything but Ano to the warning loops back to the date
                                // prompt instead of leaving.
                                break;
                            }
                        }
                        else
                        {
                            break;
                        }
                    }

                    // This final confirmation shows RefStaj and the date in dd.MM.yyyy format.
                    if (await DotazUzavritOtevrit($"Uzavřít kontrolu stáje {Kontrola.RefStaj} s datem {Kontrola.DatumKontroly:dd.MM.yyyy}?") != DialogResult.Ano)
                    {
                        return;
                    }
                }
                else
                {
                    if (Kontrola.JeStaraKontrola)
                    {
                        // This relies on an old check having a DatumKontroly value. The same
                        // 20-day limit that warns when closing forbids reopening here.
                        if (Math.Abs((DateTime.Today - Kontrola.DatumKontroly.Value).TotalDays) >= 20)
                        {
                            await ChybaUzavritOtevrit($"Kontrola je starší než 20 dní a nelze ji otevřít!");
                            return;
                        }
                    }

                    // An old check needs a separate warning confirmation before the general reopen
                    // question.
                    if (Kontrola.JeStaraKontrola && await DoLogWarning("UzavritOtevrit",
                        "Opravdu OTEVŘÍT STAROU KU? Po otevření bude KU zařazena jako neodeslaná a po uzavření a odeslání budou přepsána data na serveru!",
                        "Upozornění") != DialogResult.Ano)
                    {
                        return;
                    }

                    if (await DotazUzavritOtevrit($"Opravdu chcete OTEVŘÍT KU? Po otevření je možné přidat/opravit vzorky; otevřené KU NEBUDOU odeslány, je potřeba je nejprve opět uzavřít.")
                                        != DialogResult.Ano)
                    {
                        return;
                    }
                }

                // JeStaraKontrola is cleared whichever way the state flips. Uzavreno is inverted
                // and the header is saved before the rows are updated.
                Kontrola.JeStaraKontrola = false;
                Kontrola.Uzavreno = !Kontrola.Uzavreno;
                await Kontrola.SaveAsync();

                // All rows matched by GetKontrolaPolSqlWhere get Uzavreno set to 1 or 0 in a
                // single statement, matching the new header state.
                await SQLdatabase.Current.ExecuteQueryAsync($"update KontrolaPol set Uzavreno = {(Kontrola.Uzavreno ? 1 : 0)} where {OtevrenaStaj.GetKontrolaPolSqlWhere()}");


                // The check is reloaded and the view refreshed, so the screen reflects the saved
                // state.
                await OtevritKontrolu();
                
                await Refresh();
            }
            finally
            {
                Working = false;
            }

        }
    }
}
