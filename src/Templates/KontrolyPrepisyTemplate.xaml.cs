/*
 * Grid-based MAUI template; its constructor builds the layout from the paired XAML.
 */
using Microsoft.Maui.Controls;

namespace QuadeTec.Templates;

public partial class KontrolyPrepisyTemplate : Grid
{
    public KontrolyPrepisyTemplate()
    {
        InitializeComponent();
    }
}
