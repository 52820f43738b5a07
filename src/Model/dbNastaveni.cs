/*
 * Settings live in one table. LoadNastaveni returns its first stored row or, when the table is
 * empty, a new unsaved instance carrying the property defaults below.
 */
using QuadeTecCommon;
using SQLite;

namespace QuadeTec.Model;

[Table("Settings")]
public class dbNastaveni : cBaseSqlTable, IConfigML
{
	public int MLOpravnenka { get; set; }
	public int MLTechnik { get; set; }
	public bool MLIsTestServer { get; set; } = false;
	public string? DojirnaBackup { get; set; }
	public string? DojirnaNastaveniBackup { get; set; }
	public string? StajBackup { get; set; }
	public int DBVersion { get; set; }

	[Ignore]
	public bool MLIsNewServer => true;
	[Ignore]
	public string MLServerVersion => MLConstants.SRV_VER;

	public DateTime? LastSync { get; set; }
	public static async Task<dbNastaveni> LoadNastaveni()
	{
		return (await SQLdatabase.Current.GetTableAsync<dbNastaveni>()).FirstOrDefault() ?? new dbNastaveni();
	}

	//Tyhle dva jsou defaultní
	public string MLServer { get; set; } = "server.example";
	public int MLPort { get; set; } = MLConstants.AndroidServerPort;

	public bool Logovani { get; set; } = true;
}
