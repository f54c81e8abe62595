/*
 * Code-behind for an Avalonia user control whose constructor only loads its markup layout.
 */
using Avalonia.Controls;

namespace Alrovio.App.Views
{
    public partial class MenusView : UserControl
    {
        public MenusView()
        {
            // Builds the controls declared in the markup; without it the view stays empty.
            InitializeComponent();
        }
    }
}
