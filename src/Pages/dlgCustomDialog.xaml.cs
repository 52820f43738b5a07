/*
 * A popup with a caption, a text, an optional entry and up to three buttons that binds to its own
 * properties. Each button command closes it with its DialogResult, and the caller then reads
 * Hodnota.
 */
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.Input;

namespace QuadeTec.Pages
{
	/// <summary> Modální dialog se zprávou, volitelným polem pro zadání a 1-3 tlačítky </summary>
	public partial class dlgCustomDialog : Popup
	{
		public string Caption { get; }
		public string Text { get; }
		public string BtnAno { get; }
		public string BtnNe { get; }
		public string BtnTreti { get; }
		/// <summary>
		/// The second and third buttons show only for labels that are not null; an empty label
		/// still shows its button.
		/// </summary>
		public bool NeVisible => BtnNe != null;
		public bool TretiVisible => BtnTreti != null;
		public bool EntryVisible { get; }
		public bool JeHeslo { get; }
		public Keyboard Klavesnice { get; }
		public string Hodnota { get; set; }

		public dlgCustomDialog(string AText, string ACaption, string ABtnAno, string ABtnNe = null, string ABtnTreti = null,
			bool AEntryVisible = false, string AHodnota = null, bool AJeHeslo = false, Keyboard AKlavesnice = null)
		{
			InitializeComponent();

			Text = AText;
			Caption = ACaption;
			BtnAno = ABtnAno;
			BtnNe = ABtnNe;
			BtnTreti = ABtnTreti;
			EntryVisible = AEntryVisible;
			Hodnota = AHodnota;
			JeHeslo = AJeHeslo;
			Klavesnice = AKlavesnice ?? Keyboard.Default;
			// The context is set last, after every property holds its value, because these
			// properties raise no change notifications and later values would not reach the view.
			BindingContext = this;
		}

		[RelayCommand]
		private void Ano() => Close(DialogResult.Ano);

		[RelayCommand]
		private void Ne() => Close(DialogResult.Ne);

		[RelayCommand]
		private void Treti() => Close(DialogResult.Treti);
	}
}
