using Microsoft.Extensions.DependencyInjection;
using Plugin.Maui.Audio;
using QuadeTec.ViewModel;
using SQLite;

namespace QuadeTec.Templates;

public partial class KontrolySouhrnVyrazeneTemplate : SwipeView
{


	public KontrolySouhrnVyrazeneTemplate()
	{
		InitializeComponent();
		
	}
}
