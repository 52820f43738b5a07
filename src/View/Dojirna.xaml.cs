using CommunityToolkit.Mvvm.Input;
using System.ComponentModel;


namespace QuadeTec.Pages;

[XamlCompilation(XamlCompilationOptions.Compile)]
[DesignTimeVisible( true )]

public partial class Dojirna : ContentPage
{
    #region Fields
    #endregion
    private sealed class fr
    {
        public fr()
        {
        }
    }
         
}
