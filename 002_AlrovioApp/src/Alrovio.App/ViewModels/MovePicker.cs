/*
 * Keeps the full list of headings and moves in All and rebuilds Items from it whenever Search,
 * Type or From changes, through the generated change hooks that call Filter. Types and Froms build
 * their option lists once, on first read. Each FromOption button sets the picker's From, which
 * re-marks which option is on and then refilters. Items stays empty until Filter first runs.
 */
namespace Alrovio.App.ViewModels;

using System.CodeDom.Compiler;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

/// <summary>One open field's move picker. Search filters the list as the user types.</summary>
public sealed partial class MovePicker : ObservableObject
{
    public required string Heading { get; init; }
    public string Hint { get; init; } = "Hover a move to try it in the preview; click to put it in the slot. Esc closes.";
    public required IReadOnlyList<InputChip> Chips { get; init; }

    public required string Situation { get; init; }
    public bool CanLeaveEmpty { get; init; } = true;
    public required IReadOnlyList<PickItem> All { get; init; }
    public ObservableCollection<PickItem> Items { get; } = [];

    public required Action LeaveEmpty { get; init; }
    public required Action Closed { get; init; }

    [ObservableProperty]
    private string _search = "";

    [ObservableProperty]
    private string _type = "Every type";

    [ObservableProperty]
    private string _from = "All";

    public bool ShowType { get; init; } = true;

    private List<string>? _types;
    public const string EveryType = "Every type";

    /// <summary>
    /// Built once from the EveryType entry, then the distinct, sorted, non-empty move types. The
    /// current Type is added as well, so a preset choice stays listed. For example, moves typed
    /// Kick, Punch and Kick give Every type, Kick, Punch.
    /// </summary>
    public IReadOnlyList<string> Types =>
        _types ??= [.. new[] { EveryType }
            .Concat([.. All.Where(i => i.IsMove).Select(i => i.Type).Append(Type).Where(x => x.Length > 0 && x != EveryType).Distinct().Order()])];

    private List<FromOption>? _froms;
    public IReadOnlyList<FromOption> Froms => _froms ??=
        [.. new[] { "All", "Custom", "Original" }.Select(t => new FromOption { Text = t, Picker = this, On = t == From })];

    public void Filter()
    {
        Items.Clear();
        // An empty search gives no words, so the word check below passes for every move. Otherwise
        // each word must appear in the name or the line, ignoring case.
        var words = Search.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        foreach (var group in All.Where(i => i.IsHeading))
        {
            if (From != "All" && !From.Equals(group.Group, StringComparison.Ordinal)) continue;
            var shown = All.Where(i =>
                    i.IsMove && i.Group == group.Group
                    && (Type == EveryType || i.Type == Type)
                    && words.All(w => i.Name.Contains(w, StringComparison.OrdinalIgnoreCase) || i.Line.Contains(w, StringComparison.OrdinalIgnoreCase)))
                .OrderByDescending(i => i.IsCurrent).ToList();
            if (shown.Count == 0) continue;
            // Groups with no matches were skipped above, so each heading added here counts at
            // least one move.
            Items.Add(new PickItem { Name = $"{group.Name} · {shown.Count}", IsHeading = true, Group = group.Group });
            foreach (var move in shown) Items.Add(move);
        }
    }

    partial void OnSearchChanged(string value) => Filter();
    partial void OnTypeChanged(string value) => Filter();
    partial void OnFromChanged(string value)
    {
        foreach (var option in Froms) option.On = option.Text == value;
        Filter();
    }

    [RelayCommand] private void Empty() => LeaveEmpty();

    /// <summary>One of the "All / Custom / Original" source filter buttons.</summary>
    public sealed partial class FromOption : ObservableObject
    {
        public required string Text { get; init; }
        public required MovePicker Picker { get; init; }
        [ObservableProperty] private bool _on;
        [RelayCommand] private void Pick() => Picker.From = Text;
    }
}
