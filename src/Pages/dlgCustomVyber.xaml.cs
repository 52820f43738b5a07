/*
 * Shows a popup list of items that the user narrows by filter text and closes by returning the
 * chosen item. Setting Filter re-filters Data through FilterFunc, which clears Selection and uses
 * the caller's predicate or a text match. Save is enabled only while Selection is set. While the
 * popup is open with the filter shown, key-press messages are typed into the filter entry.
 */
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

namespace QuadeTec.Pages
{
	public partial class dlgCustomVyber : Popup
	{
		private string FFilter = "";
		private object? FSelection;
		private Func<string?, object?, bool>? FFilterFunc;
		private object? FSelectItem;
		public string? Title { get; set; }
		public bool ShowFilter { get; set; }
		public object? Selection {
			get => FSelection;
			set {
				FSelection = value;
				// Save's CanExecute reads ItemSelected, so the command must be re-queried after
				// each selection change.
				SaveCommand?.NotifyCanExecuteChanged();
			}
		}
		public bool ItemSelected => Selection is not null;
		public string? Filter {
			get => FFilter;
			set {
				FFilter = value;
				Data?.Filter(FilterFunc);
			}
		}
		public FiltredObservableCollection<object?> Data { get; }



		public dlgCustomVyber(IEnumerable<object?>? AData, string ATitle, Func<string?, object?, bool>? AFilterFunc = null, object? ASelectedItem = null, bool AShowFilter = true)
		{
			InitializeComponent();

			this.Data = new FiltredObservableCollection<object?>(AData?.ToList());
			this.Title = ATitle;
			this.FFilterFunc = AFilterFunc;
			this.ShowFilter = AShowFilter;
			this.BindingContext = this;
			FSelectItem = ASelectedItem;
		}

		private bool FilterFunc(object? AItem)
		{
			// Je nutné zrušit výběr v tomto místě, protože se nic nevybere, pokud je naplněný Selection
			Selection = null;
			if (FFilterFunc is not null) {
				return FFilterFunc(Filter, AItem);
			}
			// The default match is string.Contains, which is case-sensitive.
			return AItem.ToStringDef().Contains(Filter!);
		}

		[RelayCommand]
		private void Exit()
		{
			this.Close();
		}

		[RelayCommand]
		private void ConfirmSearch()
		{
			if (Selection is not null) {
				Save();
			}	else if (Data.Count > 0) {
				Selection = Data[0];
				if (Data.Count == 1) {
					Save();
				}
			}
		}

		[RelayCommand(CanExecute = nameof(ItemSelected))]
		private void Save()
		{
			this.Close(Selection);
		}

		private void Popup_Opened(object sender, PopupOpenedEventArgs e)
		{
			if (ShowFilter) {
				WeakReferenceMessenger.Default.Register<KeyPressMessage>(this, (ASender, AChar) => {
					edtFilter.Focus();
					this.edtFilter.Text += AChar.Value;
					edtFilter.CursorPosition = edtFilter.Text.Length;
				});
			}
			// The initial item is applied only once the popup has opened.
			if (FSelectItem is not null) {
				this.grdData.SelectedItem = FSelectItem;
			}
		}

		private void Popup_Closed(object sender, PopupClosedEventArgs e)
		{
			if (ShowFilter) {
				WeakReferenceMessenger.Default.Unregister<KeyPressMessage>(this);
			}
		}
	}
}
