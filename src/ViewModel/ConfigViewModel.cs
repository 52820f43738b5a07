/*
 * Backs a settings page. It copies the server, port, Opravnenka/Technik numbers, logging flag and
 * device name from App.Nastaveni and SecureStorage into observable properties, and its commands
 * write them back, back up, restore or clear the database, and clear or send logs. Every command
 * except SetDefault returns at once if the shared Working flag is set, sets it itself and clears
 * it in finally, so those commands cannot overlap. A successful ClearData sets FResetStaje, which
 * ReturnBack turns into a "Staj" parameter for the page being returned to.
 */
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorteFen;
using QuadeTec.Pages;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace QuadeTec.ViewModel
{
	public partial class ConfigViewModel : cBaseViewModel
	{
		#region Local enums, classes
		/// <summary>
		/// One backup file offered in the restore dialog; ToString gives the shown text, the backup
		/// date followed by the Opravnenka/Technik pair.
		/// </summary>
		private struct DbInfo
		{
			public string Soubor;
			public bool SDKarta;
			public DateTime DatumZalohy;
			public string OpravnenkaTechnik;

			public DbInfo(string ASoubor, string AOpravnenkaTechnik)
			{
				Soubor = ASoubor;
				// True only when the path contains neither "emulated" nor "self".
				SDKarta = !ASoubor.Contains("emulated") && !ASoubor.Contains("self");
				DatumZalohy = App.GetBackupFileDate(ASoubor);
				OpravnenkaTechnik = AOpravnenkaTechnik;
			}

			public override string ToString()
				=> $"{DatumZalohy.ToString("dd.MM.yyyy HH:mm")}: {OpravnenkaTechnik}";
		}
		#endregion

		#region Observers
		[ObservableProperty] private string server;
		[ObservableProperty] private int port;
		[ObservableProperty] private int opravnenka;
		[ObservableProperty] private int technik;
		[ObservableProperty] private bool logovani;
		[ObservableProperty] private string deviceName;
		#endregion

		#region Private data
		/// <summary>
		/// Set only after ClearData finishes and read by ReturnBack.
		/// </summary>
		private bool FResetStaje = false;
		#endregion

		[RelayCommand]
		private void SetDefault()
		{
			Server = "server.example";
			Port = QuadeTecCommon.MLConstants.AndroidServerPort;
		}
		
		[RelayCommand]
		private async Task Backup()
		{
			if (Working) return;
			Working = true;
			WorkingText = await MyFuncs.WaitText("Zálohuji DB...");
			try
			{
				await App.BackupDatabase();
				WorkingText = await MyFuncs.WaitText("Záloha dokončena");
				// Keeps the completion text visible for one second before Working is cleared.
				await App.Wait(1000);
			}
			finally
			{
				Working = false;
			}
		}

		[RelayCommand]
		private async Task Restore()
		{
			if (Working) return;
			Working = true;
			WorkingText = await MyFuncs.WaitText("Hledám zálohy DB, prosím čekejte...");
			try
			{
				// Autobackup stays stopped for the whole command; finally restarts it after an
				// error, a cancelled dialog or when no backup is found.
				App.StopDatabaseAutobackup();

				// Holds boxed DbInfo values, which are cast back when sorting and after the popup.
				List<object> oFiles = new List<object>(); 
				var oDbFiles = App.ListDatabaseBackups().ToList();
				foreach (var oDbFile in oDbFiles)
				{
					string sOpravnenka, sTechnik;
					sOpravnenka = sTechnik = "???";
					SQLiteAsyncConnection conn = null;
					try
					{
						conn = new SQLiteAsyncConnection(oDbFile, SQLiteOpenFlags.ReadOnly, true);
						// A null result becomes "???"; D3 pads to three digits, so 7 gives "007".
						sOpravnenka = (await conn.ExecuteScalarAsync<int?>("select MLOpravnenka from Settings"))?.ToString("D3") ?? "???";
						sTechnik = (await conn.ExecuteScalarAsync<int?>("select MLTechnik from Settings"))?.ToString("D3") ?? "???";

						await conn.CloseAsync();
						conn = null;
					}
					catch
					{
						if (conn != null)
							await conn.CloseAsync();
						// Any file that throws while opening or querying is left out of the list.
						continue;
					}
					oFiles.Add(new DbInfo(oDbFile, $"{sOpravnenka}/{sTechnik}"));
				}

				oDbFiles = null;

				if (oFiles.Count > 0)
				{
					// Newest backup first, and that newest one is passed as the preselected item.
					oFiles = oFiles.OrderByDescending(x => ((DbInfo)x).DatumZalohy).ToList();

					var oFile = await Shell.Current.ShowPopupAsync(new dlgCustomVyber(oFiles, "Zálohy", null, oFiles.First()));

					if (oFile!= null && oFile is DbInfo oInfo) 
					{
						var oDbFile = oInfo.Soubor; 
						var sText = $"Opravdu obnovit databázi z '{oInfo.DatumZalohy.ToString("dd.MM.yyyy HH:mm")}'";
						// The warning names the backup's pair only when it differs from the
						// current one; with Opravnenka 7 and Technik 12 the current pair is
						// "007/012".
						if (Opravnenka.ToString("D3") + "/" + Technik.ToString("D3") != oInfo.OpravnenkaTechnik)
							sText += $" technika {oInfo.OpravnenkaTechnik}";
						sText += "? Aktuální data budou PŘEPSÁNA!";
						if (await DoLogWarning("Restore", sText) == DialogResult.Ano)
						{
							Exception oError = null;
							// The loop runs once, since both paths break; a caught exception is
							// kept so the database is still reconnected and the settings reloaded
							// before it is rethrown below.
							while (true) try
								{
									WorkingText = await MyFuncs.WaitText("Odpojení DB...");
									await SQLdatabase.Current.Disconnect();
									
									WorkingText = await MyFuncs.WaitText("Obnova DB...");
									if (await App.RestoreDatabase(oDbFile, true) == App.RestoreStatus.Success)
										DoLogInfo("Restore", "Obnova úspěšně dokončena.");
									else
										DoLogError("Restore", "Obnova databáze selhala!");
									
									break;
								}
								catch (Exception ex)
								{
									oError = ex;
									break;
								}
							WorkingText = await MyFuncs.WaitText("Připojování DB...");
							try
							{ 
								// If the database cannot be opened again, the error is shown and
								// the application quits.
								await App.InitDatabase();
							}
							catch (Exception ex)
							{
								DoLogError("Restore", ex.Message, LogMessageType.Dialog);
								Application.Current.Quit();
							}
							WorkingText = await MyFuncs.WaitText("Načítání...");
							// Reloads the properties, since the restored database may hold
							// different settings.
							await LoadConfig();

							if (oError != null)
								throw oError;
						}
					}
				}
				else
					DoLogError("Restore", "Nebyly nalezeny žádné zálohy!");
			}
			finally
			{
				Working = false;
				App.StartDatabaseAutobackup();
			}
		}

		[RelayCommand]
		private async Task ClearData()
		{
			if (Working) return;
			Working = true;
			try
			{
				if (await DoLogQuestion("ClearData", "Opravdu chctete odstranit VŠECHNA data?") == DialogResult.Ano)
				{
					WorkingText = await MyFuncs.WaitText("Mazání dat...");
					// Clears the tables, resets LastSync and saves the settings, then vacuums the
					// file.
					await SQLdatabase.Current.ClearTablesAsync(null, SQLdatabase.ClearTableType.Databaze);
					App.Nastaveni.LastSync = null;
					await App.Nastaveni.SaveAsync();
					await SQLdatabase.Current.VacuumDatabase();

					await DoLogInfo("ClearData", "Výmaz byl dokončen.");
					FResetStaje = true;
				}
			}
			finally
			{
				Working = false;
			}
		}
		
		[RelayCommand]
		private async Task Ulozit()
		{
			if (Working) return;
			Working = true;
			try
			{
				WorkingText = await MyFuncs.WaitText("Zápis nastavení...");

				// The new values go into App.Nastaveni before the ping so Comm uses them; they are
				// saved only by SaveAsync below, and declining after a failed ping returns without
				// saving.
				App.Nastaveni.MLServer = Server;
				App.Nastaveni.MLPort = Port;
				App.Nastaveni.MLOpravnenka = Opravnenka;
				App.Nastaveni.MLTechnik = Technik;

				App.Nastaveni.Logovani = Logovani;

				await SecureStorage.SetAsync("DeviceName", DeviceName.ToStringDef());

				WorkingText = await MyFuncs.WaitText("Ověřuji připojení...");
				App.Comm.SetConfig(App.Nastaveni);
				var oPing = await App.Comm.Ping(true);
				if (oPing == null)
				{
					if (await DoLogWarning("Ulozit", "Nepodařilo se spojit se serverem! Pokračovat?") !=DialogResult.Ano)
						return;
				}
				// Item2 of the ping result sets the test-server flag; a failed ping gives false.
				App.Nastaveni.MLIsTestServer = oPing?.Item2 ?? false;

				// Navigates back only when saving succeeds.
				if (await App.Nastaveni.SaveAsync())
					await ReturnBack();
				else
					DoLogError("Ulozit", "Nepodařilo se uložit nastavení!", LogMessageType.Toast);
			}
			catch (Exception ex)
			{
				DoLogErrorSilent(ex, "Ulozit");
				DoLogError("App.SaveNastaveni", "Nepodařilo se uložit nastavení!", LogMessageType.Toast);
			}
			finally
			{
				Working = false;
			}
		}
		
		[RelayCommand]
		private void ClearLogs()
		{
			if (Working) return;
			Working = true;
			try
			{
				WorkingText = "Mazání logů...";
				App.ClearLogs();
			}
			finally
			{
				Working = false;
			}
		}
		
		[RelayCommand]
		private async Task SendLogs()
		{
			if (Working) return;
			Working = true;
			try
			{
				WorkingText = await MyFuncs.WaitText("Odesílání logů...");
				// The callback shows progress as position/max while the logs are sent.
				await App.SendLogs(null, false, App.LogTypes.All, async (int iMax, int iPos) =>
				{
					WorkingText = await MyFuncs.WaitText($"Odesílání logů {iPos}/{iMax}...");
				});
			}
			finally
			{ 
				Working = false;
			}
		}

		public ConfigViewModel() : base()
		{
			// Called without await, so the constructor returns before the device name is read.
			LoadConfig();
		}

		public async Task LoadConfig()
		{
			try
			{
				Server = App.Nastaveni.MLServer;
				Port = App.Nastaveni.MLPort;
				Opravnenka = App.Nastaveni.MLOpravnenka;
				Technik = App.Nastaveni.MLTechnik;
				Logovani = App.Nastaveni.Logovani;

				// An exception in any step leaves the properties not yet assigned unchanged.
				DeviceName = await SecureStorage.Default.GetAsync("DeviceName");
			}
			catch { }
		}

		public override async Task ReturnBack(alnenexXmlDictionary<string, object> AParameters = null)
		{
			if (AParameters == null)
				AParameters = new alnenexXmlDictionary<string, object>();
			// Adds the "Staj" key with a null value only after data were cleared.
			if (FResetStaje)
				AParameters.Add("Staj", null);
			await base.ReturnBack(AParameters);
		}
	}
}
