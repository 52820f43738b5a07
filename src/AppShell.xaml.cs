/*
 * Defines the app's Shell, whose constructor only loads its XAML-defined content through
 * InitializeComponent.
 */
using Microsoft.Maui.Controls;

namespace QuadeTec;

public partial class AppShell : Shell
{
  public AppShell()
  {
  InitializeComponent();
   
  }
}
