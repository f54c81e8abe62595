/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace VendettaSettings.Views;

public partial class UpdateView : UserControl
{
    public UpdateView() => InitializeComponent();
}
