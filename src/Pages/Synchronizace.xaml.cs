/*
 * Page bound to a SyncViewModel that sends hardware back presses to the view model's ReturnBack.
 */
namespace QuadeTec.Pages;

using QuadeTec.ViewModel;

public partial class Synchronizace : ContentPage
{
  public Synchronizace(SyncViewModel AModel)
  {
    InitializeComponent();
    BindingContext = AModel;
  }

  protected override bool OnBackButtonPressed()
  {
    alnenexXmlDictionary<string, object> Param = new ();
    Param.Add("Staj", null);
    (BindingContext as SyncViewModel).ReturnBack(Param);
    // Returning true marks the press as handled, so the platform's default back navigation does
    // not also run.
    return true;
  }

}
