using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using QuadeTec.ViewModel;
using CommunityToolkit.Maui.Core.Primitives;


namespace QuadeTec.Templates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class KontrolySouhrnTemplate : SwipeView
    {

        public KontrolySouhrnTemplate()
        {
            InitializeComponent();
        }
    }
}
