/*
 * Code-behind for a Grid whose content is defined in its XAML markup.
 */
namespace QuadeTec.Templates;

public partial class KontrolyZadaneVyrazeneTemplate : Grid
{
    public KontrolyZadaneVyrazeneTemplate()
	{
		InitializeComponent();
	}
}
