using Microsoft.Maui.Controls;
using QuadeTec.ViewModel;

namespace QuadeTec.Templates;

public partial class KontrolyPrepisyTemplate : Grid
{
    public KontrolyPrepisyTemplate()
    {
        InitializeComponent();
    }
}
