/*
 * Keeps a sorted observable list of codes taken from a dbKontrola, adds codes typed into BednaEdit
 * and removes the selected one, saving the dbKontrola after each change. Adding checks the code's
 * format and whether it is already listed, then calls KontrolaPouzitiBedny, which can move the
 * code out of another open record. Errors stay visible for 2.5 seconds through a one-shot timer.
 * Editing is disabled when the record is Uzavreno.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorteFen;
using QuadeTec.Model;
using QuadeTec.Pages;
using QuadeTecCommon;

namespace QuadeTec.ViewModel;

public partial class BednyViewModel : cBaseViewModel
	{
		/// <summary>
		/// Must be assigned before PridatBednu runs, which clears or selects its text without a
		/// null check.
		/// </summary>
		public Entry BednaEdit;
		dbKontrola FKontrola;

		public ObservableCollection<string> Bedny { get; }

		[ObservableProperty]
		[NotifyCanExecuteChangedFor(nameof(SmazatCommand))]
		private string vyber;
		[ObservableProperty]
		private string errorMsg;
		[ObservableProperty]
		private bool errorVisible;

		public long Staj { get; }

		public bool ReadOnly
			{
			get => !Editable;
			}
		[ObservableProperty]
		[NotifyPropertyChangedFor(nameof(ReadOnly))]
		private bool editable = true;

		public BednyViewModel( dbKontrola AKontrola)
			{
			FKontrola = AKontrola;
			Editable = !AKontrola.Uzavreno;
			Bedny = new ObservableCollection<string>(FKontrola.SeznamBeden.OrderBy(x => x));
			Staj = FKontrola.RefStaj;
			// One-shot timer that hides the error; LogErr restarts it, so each new error stays
			// visible for the full 2.5 seconds.
			FTimer.AutoReset = false;
			FTimer.Elapsed += FTimer_Elapsed;
			}

		void FTimer_Elapsed( object sender, System.Timers.ElapsedEventArgs e )
			{
			ErrorVisible = false;
			}

		System.Timers.Timer FTimer = new System.Timers.Timer(2500);

		private void LogErr( string AFrom, string AMsg )
			{
			DoLogErrorSilent(AFrom, AMsg);
			ErrorMsg = AMsg;
			ErrorVisible = true;
			FTimer.Stop();
			FTimer.Start();
			}

		[RelayCommand]
		private async Task PridatBednu( string AKod )
			{
			// Working blocks a second run while the awaits below are pending.
			if (Working || FKontrola.Uzavreno)
				return;

			Working = true;
			try
				{
				// Normalizes input, e.g. " ab12 " becomes "AB12", so Contains catches duplicates
				// typed in another case.
				AKod = AKod.ToStringDef("").Trim().ToUpper();

				if (AKod == "")
					return;

				if (!MLConstants.CheckKodBedny(AKod))
					{
					LogErr("PridatBednu", $"Chybný kód bedny ({AKod})!");
					App.PlaySound(false);
					}
				else if (Bedny.Contains(AKod))
					{
					LogErr("PridatBednu", $"Bedna ({AKod}) je již vložena!");
					App.PlaySound(false);
					}
				else if (await KontrolaPouzitiBedny(AKod, FKontrola.ID))
					{
					FKontrola.PridatBednu(AKod);
					if (await FKontrola.SaveAsync(false))
						{
						Bedny.Add(AKod);
						BednaEdit.Text = "";
						return;
						}
					}
				// Reached when validation or saving fails; selecting the text lets the next input
				// overwrite it.
				BednaEdit.CursorPosition = 0;
				BednaEdit.SelectionLength = BednaEdit.Text?.Length ?? 0;
				}
			catch (Exception ex)
				{
				LogErr("PridatBednu", ex.Message);
				return;
				}
			finally
				{
				Working = false;
				}
			}

		public bool CanDelete => !FKontrola.Uzavreno && Vyber != null;

		[RelayCommand(CanExecute = (nameof(CanDelete)))]
		private async Task Smazat()
			{
			if (!FKontrola.Uzavreno && Vyber != null && await DoLogQuestion("Smazat", $"Smazat bednu '{Vyber}'?", "Dotaz", "Ano", "Ne")== DialogResult.Ano )
				{
				FKontrola.SmazatBednu(Vyber);
				await FKontrola.SaveAsync(false);
				// Removal must come before Vyber is cleared, because Vyber names the item to
				// remove.
				Bedny.Remove(Vyber);
				Vyber = null;
				}
			}

		[RelayCommand]
		private void Ulozit(Popup APopup)
			{
			// Closes without saving, because every change was already saved when it was made.
			FTimer.DisposeAndNull(false);
			APopup.Close(null);
			}

		public static async Task<bool> KontrolaPouzitiBedny( string AKodBedny, long AIdAktualniKontroly )
			{
			string sKodSql = (AKodBedny ?? "").Replace("'", "''");
			// Finds an open, non-old record other than the current one whose Bedny text contains
			// the code anywhere; single quotes are doubled.
			int? iKont = await SQLdatabase.Current.GetScalarAsync<int?>("select Kontrola.ID from Kontrola where (Kontrola.Uzavreno = 0)   and (Kontrola.JeStaraKontrola = 0) " +
				$"  and (Kontrola.ID <> '{AIdAktualniKontroly}') " +
				"  and (Kontrola.Bedny like '%" + sKodSql + "%') ");
			if ( iKont != null )
				{
				App.PlaySound( false );
				// Answering Ne throws, and the message reaches the user through the caller's
				// LogErr.
				if ( await App.DoLogQuestion( $"KontrolaPouzitiBedny", $"Bedna je již přiřazena jiné neodeslané kontrole, přesunout sem?", "Dotaz", "Ano", "Ne" ) == DialogResult.Ne )
					throw new Exception( $"Bedna {AKodBedny} je použita v jiné kontrole!" );
				dbKontrola oKontrola = await SQLdatabase.Current.GetRecordAsync<dbKontrola>( (int)iKont );
				if ( oKontrola != null )
					{
					App.DoLogDebug( $"KontrolaPouzitiBedny", $"Odebiram bednu ze staje {oKontrola.RefStaj}..." );
					oKontrola.SmazatBednu( AKodBedny );
					await oKontrola.SaveAsync( false );
					}
				}
			return true;
			}
		}
