/*
 * Code-behind for a resource dictionary defined in XAML markup.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace Melreto.Studio.Resources.Styles;

internal sealed partial class Styles : ResourceDictionary
{
    public Styles()
    {
        // Loads the entries from its XAML; without this call the dictionary stays empty.
        InitializeComponent();
    }
}
