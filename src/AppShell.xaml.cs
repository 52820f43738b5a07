using Microsoft.Maui.Controls;
using QuadeTec.ViewModel;
using QuadeTec.Pages;

namespace QuadeTec;

public partial class AppShell : Shell
{
  public AppShell()
  {
  InitializeComponent();
   
  }
}
