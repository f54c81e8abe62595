#pragma warning disable 1591
#pragma warning disable 8618

namespace Alrovio.App.Views {
    using System;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Markup.Xaml;
    
    /// <summary>
    /// The in-app video preview: the current frame in a black box with a
    /// hairline outline, and below it a bar with play, a position slider
    /// and a time readout.
    /// </summary>
    public partial class VideoPreview : UserControl {
        /// <summary>
        /// Width over height of the source frame the box holds.
        /// </summary>
        public static readonly Avalonia.StyledProperty<double> BoxAspectProperty = Avalonia.AvaloniaProperty.Register<VideoPreview, double>("BoxAspect", ((double)(1.3333333333333333)));
        
        /// <summary>
        /// Whether the playback bar below the frame is shown.
        /// </summary>
        public static readonly Avalonia.StyledProperty<bool> ShowBarProperty = Avalonia.AvaloniaProperty.Register<VideoPreview, bool>("ShowBar", true);
        
        public double BoxAspect {
            get {
                return GetValue(BoxAspectProperty);
            }
            set {
                SetValue(BoxAspectProperty, value);
            }
        }

        public bool ShowBar {
            get {
                return GetValue(ShowBarProperty);
            }
            set {
                SetValue(ShowBarProperty, value);
            }
        }
        
        public VideoPreview() {
            this.InitializeComponent(true);
            Fit();
        }

        protected override void OnPropertyChanged(Avalonia.AvaloniaPropertyChangedEventArgs change) {
            base.OnPropertyChanged(change);
            if (change.Property == BoxAspectProperty || change.Property == ShowBarProperty) Fit();
        }

        private void Fit() {
            var box = this.FindControl<Panel>("Box");
            if (box is not null) {
                box.Width = 400;
                box.Height = Math.Round(400 / Math.Max(0.5, BoxAspect));
            }
            var bar = this.FindControl<Grid>("Bar");
            if (bar is not null) bar.IsVisible = ShowBar;
        }
    }
}
