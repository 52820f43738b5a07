using CommunityToolkit.Mvvm.Input;
using QuadeTec.Extensions;
using QuadeTec.Utils.Models;
using QuadeTec.Utils.SharpStream;
using System.ComponentModel;


namespace QuadeTec.Pages;

[XamlCompilation(XamlCompilationOptions.Compile)]
[DesignTimeVisible( true )]

public partial class Dojirna : ContentPage
{
    #region Fields
    readonly Config config = App.Config;
    #endregion
    private sealed class fr
    {
        public fr()
        {
        }
    }
         
}
