/*
 * Code-behind for a SwipeView whose content is defined in build-time compiled XAML.
 */
using Microsoft.Maui.Controls;


namespace QuadeTec.Templates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class KontrolySouhrnTemplate : SwipeView
    {

        public KontrolySouhrnTemplate()
        {
            // Builds the XAML-defined content; named elements stay null until this runs.
            InitializeComponent();
        }
    }
}
