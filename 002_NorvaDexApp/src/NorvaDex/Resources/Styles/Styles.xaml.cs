/*
 * Code-behind for a MAUI resource dictionary whose XAML compiles at build time.
 */
using Microsoft.Maui.Controls.Xaml;

namespace NorvaDex.Resources.Styles;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class Styles : ResourceDictionary
{
    public Styles()
    {
        InitializeComponent();
    }
}
