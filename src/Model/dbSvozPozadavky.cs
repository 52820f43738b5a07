/*
 * Holds a collection request row in the SvozPozadavky table, built through chained constructors
 * that set Zmeneno to the current time. The type is 2 for a dated request for a place, 1 for a box
 * with no place and 0 for a box with a place.
 */
using System;
using TorteFen;
using Microsoft.Maui.ApplicationModel;
using QuadeTec.ViewModel;
using QuadeTecCommon;

namespace QuadeTec.Model
{
	[SQLite.Table("SvozPozadavky")]
	public class dbSvozPozadavky : cBaseSqlTable
	{
		public Int32 TypPozadavku { get; set; }
		[SQLite.Indexed,SQLite.MaxLength(25)]
		public string CisloMista { get; set; }
		[SQLite.Indexed,SQLite.MaxLength(5)]
		public string CisloBedny { get; set; }
		public DateTime? DatumPozadavku { get; set; }
		public DateTime Zmeneno { get; set; }
		public dbSvozPozadavky() { }
		[SQLite.Ignore]
		public string PopisMista { get; set; }
		[SQLite.Ignore]
		public bool ZobrazitDatum => TypPozadavku == 2;
		[SQLite.Ignore]
		public string TypPozadavkuText
		{
			get
			{
				// Values outside 0 to 2 show "?" instead of being cast to a SvozModZobrazeni
				// value.
				return (TypPozadavku >= 0 && TypPozadavku <= 2) ? (((SvozModZobrazeni)TypPozadavku).GetDescription()) : "?";
			}
		}
		private dbSvozPozadavky(string AMisto) : this()
		{
			this.CisloMista = AMisto;
			this.Zmeneno = DateTime.Now;
		}

		public dbSvozPozadavky(string AMisto, DateTime ADatumSvozu) : this(AMisto)
		{
			this.DatumPozadavku = ADatumSvozu;
			this.TypPozadavku = 2;
		}
		public dbSvozPozadavky(MLSvozData AData, string APopisMista) : this(AData.CisloMista, AData.PozadovaneDatum)
		{
			PopisMista = APopisMista;
		}
		public dbSvozPozadavky(string ABedna, string AMisto = null) : this(AMisto)
		{
			this.CisloBedny = ABedna;
			// A null AMisto gives type 1, any other place gives type 0.
			this.TypPozadavku = (AMisto==null ? 1 : 0);
		}

		public MLSvozPozadavek AsMLSvozPozadavek()
		{
			// PopisMista is not passed on, and the last two arguments are the same fixed values
			// for every request.
			return new MLSvozPozadavek(CisloBedny, CisloMista, DatumPozadavku, Zmeneno, false, -1);
		}
	}
}
