/*
 * Grid-based template whose constructor only builds the layout declared in its XAML.
 */
namespace QuadeTec.Templates;

public partial class KontrolyZadaneTemplate : Grid
{
	public KontrolyZadaneTemplate()
    {
        InitializeComponent();
    }
}
