/*
 * Holds an animal row of the Zvirata table, linked to its stable and, for merged stables, to the
 * merged stable. Cislo is parsed lazily into an MLCisloKravy and cached until Cislo changes, and
 * the country, display, database and piece codes all come from that parse. Numbers starting with
 * OBO stand for a collar with no animal. Equality compares database numbers against strings,
 * dbHzop rows or other animals.
 */
using System;using System.Collections.Generic;using System.Linq;
using System.Text;using System.Threading.Tasks;using TorteFen;
using QuadeTecCommon;
namespace QuadeTec.Model
{
	[SQLite.Table("Zvirata")]
	public class dbZvire:cBaseSqlTable
	{
		private string __Cislo;
		private MLCisloKravy __Krava;

		[SQLite.Indexed]
		public long RefStaj { get; set; } 
		[SQLite.Indexed]
		public long? RefSpojenaStaj { get; set; }

		[SQLite.Indexed, SQLite.MaxLength(16)]
		public string Cislo { get => __Cislo; set { __Cislo = value; __Krava = null; } } 

		[SQLite.Indexed]
		public int? Obojek { get; set; } //else has NULL value when empty
		[SQLite.MaxLength(4)]
		public string Zmena { get; set; } // NULL, pokud neexistuje
		public double? PosledniNadoj { get; set; } = null;
		public int? LaktacniDny { get; set; } = null;
		[SQLite.MaxLength(4)]
		public string NovaZmena { get; set; }
		public bool OverrideJeKrava { get; set; }

		private MLCisloKravy FKrava => __Krava??(__Krava=new MLCisloKravy(this.Cislo,MLTypZvirat.Kravy));

		[SQLite.Ignore][Newtonsoft.Json.JsonIgnore]
		public string KodZeme=>FKrava?.KodZeme;
		[SQLite.Ignore][Newtonsoft.Json.JsonIgnore]
		public string FormatovaneCislo => FKrava?.FormatovaneCislo(true, JeBazenovyVzorek);
		[SQLite.Ignore][Newtonsoft.Json.JsonIgnore]
		public string CisloProDB=>FKrava?.GetCeleCisloProDB();
		[SQLite.Ignore][Newtonsoft.Json.JsonIgnore]
		public string KodKusu => (OverrideJeKrava && (FKrava?.JeBazenovyVzorek??false)) ? "777777" : FKrava?.KodKusu;

		[SQLite.Ignore][Newtonsoft.Json.JsonIgnore]
		public string LastZmena => NovaZmena.ToStringDef("")=="" ? this.Zmena : NovaZmena;
		[SQLite.Ignore][Newtonsoft.Json.JsonIgnore]
		public bool JeZvire => !JeBazenovyVzorek && !JeJenObojek;
		[SQLite.Ignore][Newtonsoft.Json.JsonIgnore]
		public bool JeJenObojek => this.Cislo.StartsWith("OBO");
		[SQLite.Ignore][Newtonsoft.Json.JsonIgnore]
		public bool JeBazenovyVzorek => !OverrideJeKrava ? (FKrava?.JeBazenovyVzorek ?? false) : false;


		public static bool JeVyrazovaciZnakProVymazObojku(int AKod)
		{
			return (AKod == 39) || (AKod >= 51 && AKod <= 58) || (AKod >= 71 && AKod <= 75);
		}
		public static bool JeVyrazovaciZnakProVymazLaktace(int AKod)
		{
			return AKod == 20;
		}
		public dbZvire() { }

		internal dbZvire(string ACislo,string AZmena,dbStaj AStaj,int? AObojek=null
			,double? APosledniNadoj=null,int? ALaktacniDny=null,bool AJeNovaZmena=false) : this()
		{
			this.Cislo = ACislo;
			if (AJeNovaZmena)
				this.NovaZmena = AZmena;
			else
				this.Zmena = AZmena;
			// A merged stable stores its first listed member as RefStaj and itself as
			// RefSpojenaStaj. For example, stable 200 with Staje "101,102" gives RefStaj 101 and
			// RefSpojenaStaj 200.
			if (AStaj.JeSpojena)
			{
				this.RefStaj = AStaj.GetStaje().FirstOrDefault();
				this.RefSpojenaStaj = AStaj.ID;
			} else {
				this.RefStaj = AStaj.ID;
				this.RefSpojenaStaj = AStaj.IdSpojene;
			}
			this.Obojek = AObojek;
			this.PosledniNadoj = APosledniNadoj;
			this.LaktacniDny = ALaktacniDny;
		}

		/// <summary>
		/// A collar-only row gets "OBO" plus the collar number as Cislo, so collar 15 gives
		/// "OBO15", and an empty NovaZmena.
		/// </summary>
		internal dbZvire(dbStaj AStaj, int AObojek):this("OBO"+AObojek.ToString(), "", AStaj, AObojek, null, null, true)
		{
		}
		public override string ToString()
		{
			return "Z:" + this.Cislo;
		}

		public override bool Equals(object AObj)
		{
			if (AObj is string)
			{
				// A null CisloProDB is replaced with "XXX", so an animal that doesn't parse never
				// equals another whose number is also null.
				return (this.CisloProDB??"XXX") == new MLCisloKravy((AObj as string), MLTypZvirat.Kravy).GetCeleCisloProDB();
			}
			if (AObj is dbHzop)
			{
				return (this.CisloProDB??"XXX") == (AObj as dbHzop).CisloProDB;
			}
			if (AObj is dbZvire)
			{
				return (this.CisloProDB??"XXX") == (AObj as dbZvire).CisloProDB;
			}
			return base.Equals(AObj);
		}
	}

}
