/*
 * Declares shared settings and classification types: an interface exposing a server address, port
 * and several settings, an exception-kind enum, and enums for collection-point type, animal type
 * and collection mode. The System.ComponentModel import supplies the Description attribute, which
 * the exception and collection-point enums place on every member to hold display text.
 */
using System.ComponentModel;

namespace QuadeTecCommon
{
	public interface IConfigML
	{
		string MLServer { get; }
		int MLPort { get; }

		int MLOpravnenka { get; }
		int MLTechnik { get; }
		bool MLIsNewServer { get; }
		string MLServerVersion { get; }
	}
	/// <summary>
	/// Member name prefixes split the kinds into three families: Comm_, Data_ and Result_.
	/// </summary>
	public enum MLExceptionType { 
		[Description("Chyba komunikace")]
		Comm_General,
		[Description("Prázdná nebo poškozená odpověď!")]
		Comm_ResponseCorrupted,
		[Description("Neznámá odpověď serveru!")]
		Comm_StatusUnknown,
		[Description("Server: CHYBA!")]
		Comm_StatusError,

		[Description("Chybná struktura odpovědi!")]
		Data_StructureMismatch,
		[Description("Počet záznamů staženého seznamu neodpovídá deklarovanému počtu!")]
		Data_CountMismatch,
		[Description("Stažená data jsou prázdná!")]
		Data_Empty,

		[Description("Nastala chyba při čtení dat!")]
		Result_Deserialization,
		[Description("Data nejsou dostupná, pravděpodobně zatím nebyla kontrola zpracována!")]
		Result_NoData
	}
	public enum MLTypSvozovehoMista
	{
		[Description("Laboratoř")]
		Laborator,
		[Description("Vozidlo")]
		Vozidlo,
		[Description("Sběrné místo")]
		Misto,
		[Description("Rozborový přístroj")]
		Rozbor,
		[Description("Sklad špinavých beden")]
		Cistirna
	}
	/// <summary>
	/// Unlike the two enums above, this one and the next carry no Description attributes.
	/// </summary>
	public enum MLTypZvirat
	{
		Kravy,
		KozyOvce
	}
	public enum MLRezimSberu
	{
		Eku,
		Chovatel,
		Mlekarna
	}
}
