/*
 * Each row records a change to one sample of a dbKontrolaPol entry; ZapsatPrepis creates these
 * rows, and they are converted to and from MLPrepis. OprTech holds two numbers written as
 * "NNN/NNN".
 */
using TorteFen;
using QuadeTecCommon;
using SQLite;

namespace QuadeTec.Model;

[Table("Prepisy")]
public class dbPrepisy : cBaseSqlTable
{
	MLCisloKravy __Krava = null;

	[Indexed]
	public long RefStaj { get; set; }
	[Indexed]
	public long? RefSpojenaStaj { get; set; }
	
	[Indexed, MaxLength(16)]  
	public string? ZvireCislo { get; set; }
	[Indexed]
	public int? OboCislo { get; set; }
	[Indexed]
	public int PoradiVzorku { get; set; }
	public double? Nadoj { get; set; }
	[MaxLength(16)]
	public string? Vzorkovnice { get; set; }
	public int? Pozice { get; set; }
	public DateTime DatOld { get; set; }
	public DateTime DatNew { get; set; }
	public string? OprTech { get; set; }
	public bool Vymazano { get; set; }
	public dbPrepisy() {}

	[Ignore]
	public string CasyPrepisu => DatOld.ToString("HH:mm") + " → " + DatNew.ToString("HH:mm");
	private MLCisloKravy FKrava
	{
		get
		{
			return __Krava ??= new MLCisloKravy(ZvireCislo, MLTypZvirat.Kravy); 
		}
	}

	public string? KodZeme => FKrava?.KodZeme;
	public string? FormatovaneCislo => FKrava?.FormatovaneCislo().TrimStart('0');
	public string? KodKusu => FKrava?.KodKusu;
    public Color BackColor => App.Kontrola_GetBackColor(Vymazano);

	#region Funkcni statické metody
	public MLPrepis ToMLPrepis()
	{
		
		return new MLPrepis
		{
			Zvire = ZvireCislo,
			Poradi = PoradiVzorku,
			Pozice = Pozice,
			Nadoj = Nadoj,
			Vzorkovnice = Vzorkovnice.ParseAsLong(-1),
			Puvodni = DatOld,
			Zmena = DatNew,
			Vymaz = Vymazano,
			Opravnenka = OprTech.ToStringDef() == "" ? App.Nastaveni.MLOpravnenka : OprTech.Split("/")[0].ParseAsInt(-1),
			Technik = OprTech.ToStringDef() == "" ? App.Nastaveni.MLTechnik : OprTech.Split("/")[1].ParseAsInt(-1)
		};

	}

	/// <summary>
	/// OboCislo is not set, so imported rows carry only the animal number. OprTech is padded to
	/// three digits, so 7 and 12 become "007/012", which ToMLPrepis can split again.
	/// </summary>
	public static dbPrepisy FromMLPrepis(MLPrepis APrepis, dbStaj AStaj)
	{
		return new dbPrepisy
		{
			RefStaj = AStaj.ID,
			RefSpojenaStaj = AStaj.IdSpojene,
			ZvireCislo = APrepis.Zvire,
			PoradiVzorku = APrepis.Poradi,
			Pozice = APrepis.Pozice,
			Nadoj = APrepis.Nadoj,
			Vzorkovnice = APrepis.Vzorkovnice.ToString(),
			DatOld = APrepis.Puvodni,
			DatNew = APrepis.Zmena,
			Vymazano = APrepis.Vymaz,
			OprTech = $"{APrepis.Opravnenka:D3}/{APrepis.Technik:D3}"
		};
	}
	#endregion
}
