/*
 * Binds the page to a supplied HzopViewModel and routes hardware back presses to its ReturnBack.
 */
using QuadeTec.ViewModel;
namespace QuadeTec.Pages
{
    public partial class HZOP : ContentPage
    {
        public HZOP(HzopViewModel AModel)
        {
            InitializeComponent();
            BindingContext = AModel;
        }

        protected override bool OnBackButtonPressed()
        {
            (BindingContext as HzopViewModel).ReturnBack(null);
            // True marks the press handled, so the platform's default back navigation does not
            // also run.
            return true;
        }
    }
}
