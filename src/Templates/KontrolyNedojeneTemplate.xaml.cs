/*
 * Grid-based template whose layout comes from XAML markup, loaded by InitializeComponent in the
 * constructor.
 */
namespace QuadeTec.Templates;

public partial class KontrolyNedojeneTemplate : Grid
{
	public KontrolyNedojeneTemplate()
	{
		InitializeComponent();
	}
}
