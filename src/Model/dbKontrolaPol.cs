/*
 * Each row is one animal's entry in a check, stored in SQLite. It holds three Nadoj values, each
 * with a BezNadoje flag, plus a container (Vzorkovnice), a position, and a processing timestamp
 * for each of three samples. The animal is bound either by ZvireCislo or by OboCislo, as chosen by
 * Vazba. SparovatZvire must link a dbZvire before the FZvire-based properties give real data;
 * until then, LastZmena and NovaZmena read "!!!" and JeChybnaZmena is true. Smazat first writes a
 * dbPrepisy record through ZapsatPrepis, then either deletes the row or clears one sample.
 */
using TorteFen;
using QuadeTecCommon;
using Newtonsoft.Json;
using SQLite;

namespace QuadeTec.Model;

[Table("KontrolaPol")]
public class dbKontrolaPol : cBaseSqlTable
{
    /// <summary>
    /// Stored in Vazba as an int. PodleObojku makes SparovatZvire match on OboCislo, and unpaired
    /// rows then show "OBO" plus the collar number.
    /// </summary>
    public enum VazbaZvirete { PodleCisla = 0, PodleObojku = 1 }

    /// <summary>
    /// Built lazily by FKrava from ZvireCislo and never rebuilt, so later changes to ZvireCislo do
    /// not reach KodZeme, FormatovaneCislo, KodKusu or JeBazenovyVzorek.
    /// </summary>
    MLCisloKravy __Krava = null;
    /// <summary>
    /// Set only by SparovatZvire. While it is null, the derived properties fall back to this row's
    /// own fields or to "!!!".
    /// </summary>
    dbZvire FZvire = null;

    #region Soubory
    [Indexed]
	[MaxLength(16)]
	public string? ZvireCislo { get; set; }
    [Indexed]
	public int? OboCislo { get; set; }
	[Indexed]
	public long RefStaj { get; set; }
	[Indexed]
	public long? RefSpojenaStaj { get; set; }
	public bool Uzavreno { get; set; }
	public double? Nadoj1 { get; set; }
	public double? Nadoj2 { get; set; }
	public double? Nadoj3 { get; set; }
	public bool BezNadoje1 { get; set; }
	public bool BezNadoje2 { get; set; }
	public bool BezNadoje3 { get; set; }
	[MaxLength(16)]
	public string? Vzorkovnice { get; set; }
	public int? Pozice { get; set; }
	public bool BezVzorku { get; set; }
	/// <summary>
	/// Default 0 is PodleCisla.
	/// </summary>
	public int Vazba { get; set; } = 0;
	public DateTime DatSave { get; set; }
	public DateTime? DatVz1 { get; set; }
	public DateTime? DatVz2 { get; set; }
	public DateTime? DatVz3 { get; set; }

	[Ignore]
	public Color ZvireCisloBack { get; set; } = Colors.Transparent;
	[Ignore]
	public Color VzorkovniceBack { get; set; } = Colors.Transparent;
    
    public dbKontrolaPol() {}
    #endregion

    #region Nove
    /// <summary>
    /// Not stored. When true, Smazat writes no dbPrepisy record.
    /// </summary>
    [Ignore]
	public bool JeNoveZadavana { get; set; } 
    public override Task<bool> SaveAsync(bool AForceNew = false)
    {
		// Stamped before the base save because ZapsatPrepis later copies DatSave as DatOld.
		DatSave = DateTime.Now;
        return base.SaveAsync(AForceNew);
    }
    #endregion


    #region Property KontrolaPol
    private MLCisloKravy FKrava
    {
        get
        {
            return __Krava ??= new MLCisloKravy(ZvireCislo, MLTypZvirat.Kravy);
        }
    }

    [Ignore]
    public string KodZeme
    {
        get
        {
            return FKrava.KodZeme;
        }
    }

    [Ignore]
    public string FormatovaneCislo
    {
        get
        {
            // Leading zeros are stripped, so "00123" becomes "123".
            return FKrava.FormatovaneCislo().TrimStart('0');
        }
    }

    [Ignore, JsonIgnore]
    public string KodKusu
    {
        get
        {
            return FKrava.KodKusu;
        }
    }

    [Ignore, JsonIgnore]
    public bool JeBazenovyVzorek => FKrava.JeBazenovyVzorek;

	public bool JeVyrazena()
	{
		// A null value compares false here, so only a real value counts; for example, Nadoj2 = -11
		// gives true.
		return Nadoj1 < -10 || Nadoj2 < -10 || Nadoj3 < -10;
	}

	public bool JeChybnaZmena()
	{
		// An unpaired row reads "!!!" and so always counts as faulty.
		return LastZmena.IsInSetOfValues("!!!", "H99");
	}

    /// <summary>
    /// With AProKontrolu set, APoradi and the global flags are ignored; it needs a positive total
    /// or a pooled sample, a non-empty Vzorkovnice, and no faulty change. Otherwise, for APoradi =
    /// 2 with Nadoj2 null, BezNadoje2 false, no global flag and no pooled sample, it returns false
    /// whatever Vzorkovnice holds. Rows where JeVyrazena is true pass in both modes.
    /// </summary>
    public bool JeOk(int APoradi = 0, bool ABezVzorkuGlobal = false, bool ABezNadojeGlobal = false, bool AProKontrolu = false)
    {
		if (AProKontrolu)
		{
			if (!JeVyrazena())
			{
				return (GetNadoj(0) > 0 || JeBazenovyVzorek) && Vzorkovnice.ToStringDef() != "" && !JeChybnaZmena();
			}
			return true;
		}

		if (!JeVyrazena())
		{
			return ((GetNadoj(APoradi) > 0 || GetBezNadoje(APoradi)) || ABezNadojeGlobal || JeBazenovyVzorek) && 
				(Vzorkovnice.ToStringDef() != "" || ABezVzorkuGlobal || BezVzorku);
		}
		return true;
    }

    public bool JeNizkyNadojProtiMinule
    {
        get
        {
            // No usable previous value (null or ≤ 0) counts as out of range.
            if ((NadojOld ?? 0) <= 0)
                return true;
            // Flags totals outside 50–150 % of NadojOld; for example, NadojOld 20 flags totals
            // below 10 or above 30.
            return NadojCelkem < NadojOld / 2 || NadojCelkem > NadojOld * 1.5;
        }
    }

    public Color NadojCelkemBack => App.Kontrola_GetBackColor(JeNizkyNadojProtiMinule);

    public Color KontrolaBack => App.Kontrola_GetBackColor(JeChybnaZmena());

    [Ignore]
    public bool ZvireJenObojek => FZvire?.JeJenObojek ?? false;


    [Ignore, JsonIgnore]
    public double? NadojOld => FZvire?.PosledniNadoj;

    [Ignore, JsonIgnore]
    public int? LaktacniDny => FZvire?.LaktacniDny;

    [Ignore]
    public string? LastZmena => FZvire != null ? FZvire.LastZmena : "!!!";

    [Ignore]
    public string? NovaZmena => FZvire != null ? FZvire.NovaZmena : "!!!";

	[Ignore, JsonIgnore]
	public string? ZemeKontrola => FZvire != null ? FZvire.KodZeme : (Vazba == (int)VazbaZvirete.PodleCisla ? KodZeme : null);
	
	[Ignore, JsonIgnore]
    public string? ZvireKontrola => FZvire != null ? FZvire.FormatovaneCislo : (Vazba != (int)VazbaZvirete.PodleCisla ? $"OBO{OboCislo}" : ZvireCislo);
    
    [Ignore]
    public string? ZvireKontrolaProDB => FZvire != null ? FZvire.CisloProDB : (Vazba != (int)VazbaZvirete.PodleCisla ? $"OBO{OboCislo}" : ZvireCislo);

    [Ignore]
    public int? OboKontrola => FZvire != null ? FZvire.Obojek : (Vazba != (int)VazbaZvirete.PodleCisla ? OboCislo : null);

    [Ignore, JsonIgnore]
    public double? NadojCelkem => GetNadoj(0);

    [Ignore, JsonIgnore]
    public double? NadojView
    {
        get
        { 
			// Any PoradiView other than 1 or 2, including 0, yields Nadoj3.
			return PoradiView switch {
					1 => Nadoj1,
					2 => Nadoj2,
					_ => Nadoj3
				};

        }
    }

    [Ignore, JsonIgnore]
    public int PoradiView { get; set; }

    [Ignore, JsonIgnore]
    public DateTime? DatPoslednihoOteleni { get; set; }

    /// <summary>
    /// Collar matching is used only when Vazba is PodleObojku and OboCislo is set, comparing a null
    /// Obojek as -2; otherwise it matches Cislo to ZvireCislo. A null list returns false and keeps
    /// the earlier pairing, but a failed search overwrites it with null.
    /// </summary>
    public bool SparovatZvire(IEnumerable<dbZvire> AZvirata)
    {
        if (AZvirata is null)
            return false;
        if (Vazba == (int)VazbaZvirete.PodleObojku && OboCislo != null)
        {
            FZvire = AZvirata.FirstOrDefault(x => (x.Obojek ?? -2) == OboCislo);
        }
        else
        {
            FZvire = AZvirata.FirstOrDefault(x => x.Cislo == ZvireCislo);
        }
        return FZvire != null;
    }

    public bool JeStejneZvire(object? ACislo)
    {
        // Delegates to dbZvire.Equals and is false while unpaired.
        return FZvire?.Equals(ACislo) ?? false;
    }

    public bool GetBezNadoje(int APoradi)
    {
        return APoradi switch
        {
            1 => BezNadoje1,
            2 => BezNadoje2,
            3 => BezNadoje3,
            _ => false,
        };
    }

    public double? GetNadoj(int APoradi)
    {
        // Index 0 sums all three values with null treated as 0, so it is never null; 12.5, null
        // and 10 give 22.5.
        return APoradi switch
        {
            0 => (Nadoj1 ?? 0) + (Nadoj2 ?? 0) + (Nadoj3 ?? 0),
            1 => Nadoj1,
            2 => Nadoj2,
            3 => Nadoj3,
            _ => null
        };
    }

	/// <summary>
	/// A set BezNadoje flag writes 0 and ignores AValue. Calling with APoradi alone clears both the
	/// value and the flag, which is what Smazat relies on. Index 0 sets all three; other indexes
	/// leave the row unchanged.
	/// </summary>
	public void SetNadoj(int APoradi, double? AValue = null, bool ABezNadoje = false)
	{
        switch (APoradi)
        {
            case 0:
                BezNadoje1 = BezNadoje2 = BezNadoje3 = ABezNadoje;
                if (ABezNadoje)
                    Nadoj1 = Nadoj2 = Nadoj3 = 0;
                else
                    Nadoj1 = Nadoj2 = Nadoj3 = AValue;
                break;
            case 1:
                BezNadoje1 = ABezNadoje;
                if (ABezNadoje)
                    Nadoj1 = 0;
                else
                    Nadoj1 = AValue;
                break;
            case 2:
                BezNadoje2 = ABezNadoje;
                if (ABezNadoje)
                    Nadoj2 = 0;
                else
                    Nadoj2 = AValue;
                break;
            case 3:
                BezNadoje3 = ABezNadoje;
                if (ABezNadoje)
                    Nadoj3 = 0;
                else
                    Nadoj3= AValue;
                break;
            default:
                return;
        }
	}
    /// <summary>
    /// A timestamp marks the sample as processed, and AOdebrat writes null. Indexes outside 1–3 are
    /// only logged.
    /// </summary>
    public void SetZpracovani(int APoradi, bool AOdebrat = false)
	{
		App.DoLogDebug("SetZpracovani", $"SET zpracovani({APoradi})={!AOdebrat} u '{ZvireCislo}/OBO:{OboCislo}'");
		DateTime? CasVzorku;
		CasVzorku = null;
		if (!AOdebrat)
			CasVzorku = DateTime.Now;

		switch (APoradi)
		{
			case 1:
				DatVz1 = CasVzorku; break;
			case 2:
				DatVz2 = CasVzorku; break;
			case 3:
				DatVz3 = CasVzorku; break;
			default:
				return;
		}
	}

    public bool GetZpracovani(int APoradi)
    {
		return APoradi switch
		{
			1 => DatVz1 != null,
			2 => DatVz2 != null,
			3 => DatVz3 != null,
			_ => false,
		};
	}

    public int GetPocetZpracovani()
	{
		return ((GetZpracovani(1) ? 1 : 0) + (GetZpracovani(2) ? 1 : 0) + (GetZpracovani(3) ? 1 : 0));
	}

	/// <summary>
	/// The record is written first so it captures the sample's value before SetNadoj clears it.
	/// Vymazano stays false because AVymaz is not passed. The result comes from DeleteRecordAsync;
	/// the partial-clear path always returns false.
	/// </summary>
	public async Task<bool> Smazat(int APoradiVzorku)
	{
		if (!JeNoveZadavana)
			await ZapsatPrepis(APoradiVzorku);

		// The whole row goes when this sample is the only processed one or the row counts as
		// JeVyrazena.
		if (((GetPocetZpracovani() == 1 && GetZpracovani(APoradiVzorku)) || JeVyrazena()))
		{
			return await SQLdatabase.Current.DeleteRecordAsync<dbKontrolaPol>(this);
		}
		else
		{
			SetZpracovani(APoradiVzorku, AOdebrat: true);
			SetNadoj(APoradiVzorku);
			await SaveAsync(false);			
		}
		return false;
	}

	public async Task<bool> ZapsatPrepis(int APoradiVzorku, bool AVymaz = false)
	{
		// Rows for which JeNovy is true get no record, and the method reports success.
		if (JeNovy) return true;
		double? nadoj = GetNadoj(APoradiVzorku);
		if (JeVyrazena())
			nadoj = GetNadoj(0);

		return await new dbPrepisy
		{
			RefStaj = RefStaj,
			RefSpojenaStaj = RefSpojenaStaj,
			ZvireCislo = ZvireCislo,
			OboCislo = OboCislo,
			PoradiVzorku = APoradiVzorku,
			Nadoj = nadoj,
			Vzorkovnice = Vzorkovnice,
			Pozice = Pozice,
			DatOld = DatSave,
			DatNew = DateTime.Now,
			Vymazano = AVymaz
		}.SaveAsync();
	}
	#endregion


	public override string ToString()
	{
		return $"K({RefSpojenaStaj}->{RefStaj}) => Z:{ZvireCislo}/O:{OboCislo}({Vazba}), N:{Nadoj1}|{Nadoj2}|{Nadoj3}, V:{Vzorkovnice}, P:{Pozice}";
	}
}
