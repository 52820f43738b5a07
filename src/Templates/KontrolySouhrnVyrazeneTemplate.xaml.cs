/*
 * A SwipeView template whose content is declared in its paired XAML.
 */
namespace QuadeTec.Templates;

public partial class KontrolySouhrnVyrazeneTemplate : SwipeView
{


	public KontrolySouhrnVyrazeneTemplate()
	{
		// Builds the XAML-declared content; named elements stay null until this runs.
		InitializeComponent();
		
	}
}
