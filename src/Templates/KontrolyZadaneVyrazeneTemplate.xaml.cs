using QuadeTec.Model;
using QuadeTec.ViewModel;

namespace QuadeTec.Templates;

public partial class KontrolyZadaneVyrazeneTemplate : Grid
{
    public KontrolyZadaneVyrazeneTemplate()
	{
		InitializeComponent();
	}
}
