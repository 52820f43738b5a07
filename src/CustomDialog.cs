using CommunityToolkit.Maui.Views;
using QuadeTec.Pages;

namespace QuadeTec
{
	/// <summary> Dotazy na uživatele, všechny přes jeden dialog dlgCustomDialog </summary>
	public static class CustomDialog
	{
		/// <summary>
		/// Popups are shown on the main thread. A null or non-DialogResult popup result counts as
		/// Canceled.
		/// </summary>
		static Task<DialogResult> Show(dlgCustomDialog ADialog) => MainThread.InvokeOnMainThreadAsync(async () =>
			(await Shell.Current.CurrentPage.ShowPopupAsync(ADialog)) as DialogResult? ?? DialogResult.Canceled);

		public static Task<DialogResult> _Show(string AText, string ACaption, string ABtnAno, string ABtnNe, string ABtnTreti) =>
			Show(new dlgCustomDialog(AText, ACaption, ABtnAno, ABtnNe, ABtnTreti));

		/// <summary> Zeptá se na heslo, vrací true při správném heslu </summary>
		public static async Task<bool> CheckPassword(string ACaption)
		{
			var oDialog = new dlgCustomDialog("Zadejte heslo", ACaption, "OK", "Storno", null, true, null, true);
			if (await Show(oDialog) != DialogResult.Ano)
				return false;

			// Exact, case-sensitive match. A wrong entry is logged as an error and false is
			// returned.
			if (oDialog.Hodnota == Constants.cHesloKonfigurace)
				return true;

			await App.DoLogError(nameof(CheckPassword), "Chybné heslo!");
			return false;
		}

		/// <summary> Vrací zadané datum, při zrušení null </summary>
		public static async Task<object> DateQuestion(string AText, string ABtnAno, string ABtnNe, string ABtnTreti, DateTime ADatum)
		{
			var oDialog = new dlgCustomDialog(AText, "Dotaz", ABtnAno, ABtnNe, ABtnTreti, true, ADatum.ToString(Constants.cDateFormat));
			if (await Show(oDialog) != DialogResult.Ano)
				return null;

			// The result is object so that cancellation can return null. Input is parsed with
			// cDateFormat.
			return oDialog.Hodnota.ParseAsDateTime(null, Constants.cDateFormat);
		}

		/// <summary> Vrací zadaný text, při zrušení null </summary>
		public static async Task<string> TextQuestion(string ATitle, string ABtnAno, string ABtnNe)
		{
			var oDialog = new dlgCustomDialog(null, ATitle, ABtnAno, ABtnNe, null, true);
			return await Show(oDialog) == DialogResult.Ano ? oDialog.Hodnota.ToStringDef("") : null;
		}

		/// <summary>
		/// Zadání čísla: null = konec bez uložení, zadaný text = uložit a pokračovat,
		/// Tuple(DialogResult.Treti, text) = uložit a skončit
		/// </summary>
		public static async Task<object> DoubleQuestion(string ATitle, string ABtnAno, string ABtnNe, string ABtnTreti, double AValue = 0, bool ADecimals = true)
		{
			// A zero is prefilled as an empty field. Otherwise 12.4 shows as "12.4" with decimals
			// or "12" without, using the current culture's separator.
			var oDialog = new dlgCustomDialog(null, ATitle, ABtnAno, ABtnNe, ABtnTreti, true, AValue == 0 ? "" : AValue.ToString(ADecimals ? "0.0" : "0"), false, Keyboard.Numeric);
			return await Show(oDialog) switch
			{
				DialogResult.Ano => oDialog.Hodnota.ToStringDef(""),
				DialogResult.Treti => new Tuple<DialogResult, string>(DialogResult.Treti, oDialog.Hodnota.ToStringDef("")),
				_ => null
			};
		}
	}
}
