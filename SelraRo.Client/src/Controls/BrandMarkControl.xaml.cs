/*
 * Code-behind whose constructor only loads the control's XAML-defined content.
 */
using System.Windows.Controls;
using System.Windows.Markup;

namespace SelraRo.Client.Controls;

public partial class BrandMarkControl : UserControl
{
    public BrandMarkControl()
    {
        InitializeComponent();
    }
}
