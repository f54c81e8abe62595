/*
 * Builds one sound's editor card in code, along with the panel that stacks its value slots.
 * BuildSoundCard creates a bordered vertical stack. Its controls bind by name to the card's data
 * context: PlayCommand, Frame, Sounds and Sound, RemoveCommand, Slots and HasSlots, FirstTimeOnly,
 * Problem and HasProblem. The slots go into an items control whose panel comes from
 * BuildSlotsPanel and whose items are built by BuildSoundSlot, one per SoundValueSlot.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Alrovio.App.ViewModels;

namespace Alrovio.App.Views;

public partial class EditorView
{
    // One sound's card: play, start frame, frame picker, sound choice and remove on the top row;
    // its value slots below, then the first-run switch and any problem with the sound.
    private Control BuildSoundCard()
    {
        var card = new Border
        {
            Padding = new Thickness(8),
            CornerRadius = new CornerRadius(6),
            Background = new ImmutableSolidColorBrush(0xFF1F1F22),
        };
        // If the resource is missing or is not a brush, the as cast yields null, so the border is
        // left without a brush instead of throwing.
        card.BorderBrush = this.FindResource("VRowLine") as IBrush;
        card.BorderThickness = new Thickness(1);

        var body = new StackPanel { Spacing = 6 };
        card.Child = body;

        // The six columns hold play, the label, a fixed 56-pixel frame box, the picker, the sound
        // list and remove. The sound list takes all the remaining width. Play stays in column 0 by
        // default because it never sets a column.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,56,Auto,*,Auto"),
            ColumnSpacing = 6,
        };
        body.Children.Add(header);

        var play = new Button { Content = "▶" };
        play.Classes.Add("icon");
        play.Bind(Button.CommandProperty, new Binding("PlayCommand"));
        ToolTip.SetTip(play, "Hear it: as the game plays it, a take picked at random each time");
        header.Children.Add(play);

        var frameLabel = new TextBlock { Text = "frame", VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(frameLabel, 1);
        frameLabel.Classes.Add("hint");
        header.Children.Add(frameLabel);

        var frame = new TextBox();
        Grid.SetColumn(frame, 2);
        frame.Classes.Add("cell");
        frame.Classes.Add("int");
        // TextBox.Text binds two-way by default, so typed frames flow back to Frame.
        frame.Bind(TextBox.TextProperty, new Binding("Frame"));
        frame.HorizontalContentAlignment = HorizontalAlignment.Center;
        // The monospace font is applied only when the resource exists as a FontFamily; otherwise
        // the box keeps its inherited font.
        if (this.FindResource("VMono") is FontFamily mono)
            frame.FontFamily = mono;
        header.Children.Add(frame);

        // The picker binds no command; its "frame" Tag and "pick" class are what set it apart from
        // the other icon buttons.
        var pick = new Button { Content = "▾", Tag = "frame" };
        Grid.SetColumn(pick, 3);
        pick.Classes.Add("icon");
        pick.Classes.Add("pick");
        ToolTip.SetTip(pick, "Pick a frame: the moments, the playhead");
        header.Children.Add(pick);

        var sound = new ComboBox();
        Grid.SetColumn(sound, 4);
        sound.Classes.Add("cell");
        sound.Bind(ItemsControl.ItemsSourceProperty, new Binding("Sounds"));
        sound.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Sound"));
        sound.HorizontalAlignment = HorizontalAlignment.Stretch;
        // A cap of 460 pixels makes a long sound list scroll instead of growing the drop-down.
        sound.MaxDropDownHeight = 460;
        header.Children.Add(sound);

        var remove = new Button { Content = "✕" };
        Grid.SetColumn(remove, 5);
        remove.Classes.Add("icon");
        remove.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
        ToolTip.SetTip(remove, "Remove this sound");
        header.Children.Add(remove);

        var slots = new ItemsControl();
        slots.Bind(ItemsControl.ItemsSourceProperty, new Binding("Slots"));
        slots.Bind(Visual.IsVisibleProperty, new Binding("HasSlots"));
        slots.ItemsPanel = new FuncTemplate<Panel?>(BuildSlotsPanel);
        // The template ignores its arguments. Each built slot resolves its bindings against its
        // SoundValueSlot as data context.
        slots.ItemTemplate = new FuncDataTemplate<SoundValueSlot>((_, _) => BuildSoundSlot());
        body.Children.Add(slots);

        var firstRun = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        body.Children.Add(firstRun);

        var firstRunLabel = new TextBlock { Text = "first time only", VerticalAlignment = VerticalAlignment.Center };
        firstRunLabel.Classes.Add("hint");
        firstRun.Children.Add(firstRunLabel);

        var firstRunSwitch = new ToggleSwitch();
        firstRunSwitch.Bind(ToggleButton.IsCheckedProperty, new Binding("FirstTimeOnly"));
        firstRunSwitch.OnContent = "on";
        firstRunSwitch.OffContent = "off";
        firstRunSwitch.FontSize = 12;
        ToolTip.SetTip(firstRunSwitch, "Plays on the first run through only; quiet when the same animation starts again straight away");
        firstRun.Children.Add(firstRunSwitch);

        var problem = new TextBlock();
        problem.Classes.Add("problem");
        problem.Bind(TextBlock.TextProperty, new Binding("Problem"));
        // Visibility follows HasProblem, not the text, so the line shows only when that flag is
        // true.
        problem.Bind(Visual.IsVisibleProperty, new Binding("HasProblem"));
        body.Children.Add(problem);

        return card;
    }

    // The value slots stack with a little air between them.
    private static Panel BuildSlotsPanel()
    {
        var panel = new StackPanel();
        // The 5-pixel gap is set at Template priority, which ranks below a local value, so a
        // Spacing set directly on the panel would replace it.
        panel.SetValue(StackPanel.SpacingProperty, 5d, BindingPriority.Template);
        return panel;
    }
}
