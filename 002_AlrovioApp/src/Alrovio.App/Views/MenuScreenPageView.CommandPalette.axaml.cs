/*
 * Builds the menu screen view by loading its Avalonia markup when constructed.
 */
using Alrovio.App.Contracts;
using Alrovio.App.ViewModels;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.Messaging;

namespace Alrovio.App.Views
{
    public partial class MenuScreenPageView : UserControl
    {
        public MenuScreenPageView()
        {
            // Named controls from the markup exist only after this call returns.
            InitializeComponent();
        }
    }
}
