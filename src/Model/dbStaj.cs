using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using TorteFen;
using Microsoft.Maui.ApplicationModel;

namespace QuadeTec.Model
{
	/// <summary>
	/// Tabulka staj. IDNT je ČČ stáje (pokud je stáj spojena, ID je ČČ větší stáje; staje v SpojeneStaje jsou k větší stáji odkazovány pomocí IdSpojene)
	/// </summary>
	[SQLite.Table("Staje") ]
	public class dbStaj : cBaseSqlTable
	{
		internal bool FStahnoutStarou;
		internal string FHelpFileName;
		internal Tuple<long,string,DateTime> FParsedFileName;

		/// <summary>
		/// Primární klíč - číslo stáje
		/// </summary>
		[SQLite.PrimaryKey]
		public override long ID { get; set; } 
		/// <summary>
		/// Odkazuje na ID větší stáje - pokud je tato prázdná, tato stáj není spojena
		/// </summary>
		[SQLite.Indexed]
		public long? IdSpojene { get; set; }
		/// <summary>
		/// Název stáje
		/// </summary>
		[SQLite.MaxLength(64)]
		public string Nazev { get; set; } 
		/// <summary>
		/// Stáje spojené v této stáji v nahrané kolekci. V pořadí, jak se mají stahovat. CSV string. Vyplňuje se, jen pokud je ID větší než zároveň jediná stáje (to rozpoznat, pokud je IdSpojene prázdné) 
		/// </summary>
		[SQLite.MaxLength(64), SQLite.Indexed]
		public string Staje { get; set; } 
		/// <summary>
		/// Datum a čas synchronizace s aplikací QuadeTec. Poslední stažení 
		/// </summary>
		public DateTime? DatumSync { get; set; }
		/// <summary>
		/// Datum a čas poslední synchronizace obojků
		/// </summary>
		public DateTime? DatumObo { get; set; }
		/// <summary>
		/// Datum a čas poslední synchronizace HZOP
		/// </summary>
		public DateTime? DatumHZOP { get; set; }
		public DateTime? DatumImportZHOP { get; set; }
		/// <summary>
		/// Datum a čas poslední synchronizace Kooperace
		/// </summary>
		public DateTime? DatumKoop { get; set; }
		public int ObojkyZdrojRaw{ get; set; }
		[SQLite.Ignore]
		public ObojkyZdroj OboZdroj { get => (ObojkyZdroj)ObojkyZdrojRaw; set => ObojkyZdrojRaw = (int)value; }
		[SQLite.Ignore]
		[Newtonsoft.Json.JsonIgnore]
		public bool JeSpojena => Staje.ToStringDef("") != "";
		[SQLite.Ignore]
		public bool Help_Visible => FParsedFileName != null;
		[SQLite.Ignore]
		public string Help_OpravnenkaTechnik => FParsedFileName?.Item2;
		[SQLite.Ignore]
		public string Help_Datum => FParsedFileName?.Item3.ToString("dd.MM.yyyy HH:mm");

		/// <summary>
		/// Konstruktor funkční pro SQLite
		/// </summary>
		public dbStaj()
		{
		}

		/// <summary>
		/// Konstruktor pro vytvoření nové kolekce stájí
		/// </summary>
		/// <param name="ACislo"></param>
		/// <param name="ANazev"></param>
		/// <param name="AStaje"></param>
		/// <param name="AIdSpojeneStaje"></param>
		public dbStaj(long ACislo, string ANazev, string AStaje = null, long? AIdSpojeneStaje = null)
		{
			this.Nazev = ANazev;
			this.ID = ACislo;
			this.Staje = AStaje;
			this.IdSpojene = AIdSpojeneStaje;
		}

		public override string ToString()
		{
			return (this.JeSpojena ? "*" : "") + ID.ToString() + " - " + Nazev.ToStringDef("");
		}

		public List<long> GetStaje()
		{
			// Staje must not be null. For example "101,102" gives [101, 102].
			return Staje.Split(',').Select(x => x.ParseAsLong()).ToList();
		}

		[SQLite.Ignore][Newtonsoft.Json.JsonIgnore]
		public override bool JeNovy => App.Nastaveni.LastSync == null;

		/// <summary>
		/// Načte kontrolní položky této stáje. U spojené stáje se hledají podle RefSpojenaStaj, jinak podle RefStaj.
		/// </summary>
		/// <param name="AZvire">Volitelná proměnná, pokud je nastavena, načte jen kontroly daného zvířete</param>
		/// <param name="AVazba">1 řadí podle obojku, jinak podle čísla zvířete</param>
		/// <param name="AProKooperace">Načte položky stáje bez pozice nebo s pozicí nad 2000</param>
		/// <returns></returns>
		public async Task<List<dbKontrolaPol>> GetKontrolaPol(dbZvire AZvire = null, int AVazba = 0, bool AProKooperace = false)
		{
			var db = SQLdatabase.Current;
			System.Linq.Expressions.Expression<Func<dbKontrolaPol, bool>> oWhere = null;
			Func<dbKontrolaPol, string> oOrder = null;
			if (AProKooperace)
			{
				// The cooperation query always uses RefStaj, even for a combined stable: rows with
				// no position or a position above 2000.
				oWhere = x => x.RefStaj == this.ID && (x.Pozice == null || x.Pozice > 2000);
			}
			else if (JeSpojena)
			{
				// A combined stable owns its rows through RefSpojenaStaj.
				oWhere = x => x.RefSpojenaStaj == ID;
			}
			else
			{
				oWhere = x => x.RefStaj == this.ID;
			}
			// A given animal replaces the filter and adds ordering; this is ignored for
			// cooperation.
			if (!AProKooperace && AZvire != null)
			{
				// An animal without a collar uses -2, so only rows with OboCislo -2 match by
				// collar.
				int iObo = AZvire.Obojek ?? -2;
				string sKrava = AZvire.Cislo;
				if (AVazba == (int)dbKontrolaPol.VazbaZvirete.PodleObojku)
				{
					// Padding keeps string order numeric: 7 gives "00007", before 12 as "00012".
					// Missing collars sort last as 99999.
					oOrder = x => (x.OboCislo ?? 99999).ToString("D5");
				}
				else
				{
					// Rows without a number use "ZZZZ" and sort towards the end.
					oOrder = x => x.ZvireCislo ?? "ZZZZ";
				}
				if (JeSpojena)
				{
					oWhere = x => x.RefSpojenaStaj == ID && (x.ZvireCislo == sKrava || x.OboCislo == iObo);
				}
				else
				{
					oWhere = x => x.RefStaj == this.ID && (x.ZvireCislo == sKrava || x.OboCislo == iObo);
				}
			}
			var oData = await db.GetTableAsync<dbKontrolaPol>(oWhere);

			if (oOrder != null)
			{
				// Sorting happens in memory after the query.
				oData = oData.OrderBy(oOrder).ToList();
			}
			return oData;
		}

		public string GetKontrolaPolSqlWhere(string ATableName = null)
		{
			ATableName = ATableName.ToStringDef("");
			// Adds a trailing dot: "k" becomes "k."; "k." is left unchanged.
			if (ATableName != "" && ! ATableName.EndsWith("."))
				ATableName += ".";

			if (JeSpojena)
			{
				// ID is a long, so the interpolated value is always a plain number.
				return $"({ATableName}RefSpojenaStaj = {this.ID})";
			}
			else
			{
				return $"({ATableName}RefStaj = {this.ID})";

			}
		}

	}
}
