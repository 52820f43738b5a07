/*
 * Maps a collection place row of the SvozovaMista table, whose ID is assigned by the caller, and
 * exposes its integer Typ column as MLTypSvozovehoMista through TypMista.
 */
using System;
using QuadeTecCommon;

namespace QuadeTec.Model
{
	[SQLite.Table("SvozovaMista")]
	public class dbSvozovaMista : cBaseSqlTable
	{
		[SQLite.PrimaryKey]
		public override long ID { get; set; } //Vlastne ciseln
		[SQLite.Indexed,SQLite.MaxLength(25)]
		public string Cislo { get; set; } 
		public Int32 Typ { get; set; } 
		[SQLite.MaxLength(255)]
		public string Nazev { get; set; } 

		public dbSvozovaMista() { }
		[SQLite.Ignore]
		public MLTypSvozovehoMista TypMista { get => (MLTypSvozovehoMista)this.Typ; set => this.Typ = (int)value; }

		internal dbSvozovaMista(int AId, string ACislo, MLTypSvozovehoMista ATyp, string ANazev)
		{
			this.ID = AId;
			this.Cislo = ACislo;
			this.TypMista = ATyp;
			this.Nazev = ANazev;
		}

		public override string ToString()
		{
			return this.Cislo + " / " + this.Nazev;
		}
	}
}
