/*
 * Lets the user edit one roster wrestler's attires (one to three), where each attire points at a
 * profile, a model and render, icon and logo pictures by key. A key can name something in the
 * tool's own libraries or something in the linked game. The constructor copies the attires into
 * `_attires`, and every edit changes that list, then calls Save, which writes to disk and calls
 * Refresh. Refresh rebuilds the cards and checks and starts an async fill of game pictures,
 * guarded by the `_built` generation counter. The profile and model pickers and the picture
 * chooser all read `_chooserFor`, which each Choose or Open command sets before showing its list.
 */
using System.Collections.ObjectModel;
using Alrovio.App.Services;
using Alrovio.Core.MoveFormat;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Alrovio.App.ViewModels;

/// <summary>An uploaded wrestler's pictures and attires, and where they go.</summary>
public partial class RosterEditorViewModel : ObservableObject
{
    /// <summary>
    /// Supplies the home folder, the game's attire list, the link, the message line and navigation,
    /// so every lookup and page change goes through it.
    /// </summary>
    private readonly MainViewModel _main;
    /// <summary>
    /// Replaced by whatever RosterLibrary.Save returns; Name and SavedText are read from it, while
    /// the cards are built from `_attires`.
    /// </summary>
    private RosterWrestler _item;
    /// <summary>
    /// The working list that every command edits in place and Save hands to RosterLibrary.Save;
    /// indexes match Cards and the Index on each card.
    /// </summary>
    private List<AttireParts> _attires;
    /// <summary>
    /// Generation counter: each Refresh bumps it, and FillGameAsync compares its captured value so
    /// a fill from an older Refresh stops once a newer one has begun.
    /// </summary>
    private int _built;

    public RosterEditorViewModel(MainViewModel main, RosterWrestler item)
    {
        _main = main;
        _item = item;
        // The collection expression builds a new list, so adding, removing or replacing entries
        // here leaves item.Attires as it was.
        _attires = [.. item.Attires];
        Turntable = new ModelTurntable(main);
        ProfilePicker = new ChoicePicker { Picked = PickProfile };
        // The preview is its own, so the page's turntable is left to the
        // attire it shows.
        var modelView = new ModelTurntable(main);
        // A row whose Value isn't a string, such as the NONE row built without one, gives null,
        // which SetModel stores as no model.
        ModelPicker = new ChoicePicker
        {
            Picked = choice => SetModel(choice.Value as string),
            Highlighted = choice => modelView.ShowKeyAsync(choice.Value as string,
                "No model: a placeholder model will be loaded."),
            Preview = modelView
        };
        // Needs at least one attire: with none, Math.Clamp in Refresh gets a maximum of -1 below
        // its minimum of 0 and throws.
        Refresh();
    }

    /// <summary>The wrestler the page shows, as the disk last gave it.</summary>
    public RosterWrestler Item => _item;

    public ModelTurntable Turntable { get; }

    /// <summary>
    /// Rebuilt whole by Refresh, one card per attire; MakeCurrent only flips IsCurrent on the
    /// existing cards.
    /// </summary>
    public ObservableCollection<AttireCard> Cards { get; } = [];
    /// <summary>
    /// Lines keyed "good", "bad" or "warn", rebuilt by CheckAll.
    /// </summary>
    public ObservableCollection<DetailLine> Checks { get; } = [];

    /// <summary>
    /// Index into `_attires` of the attire on the turntable.
    /// </summary>
    [ObservableProperty] private int _current;
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _savedText = "";

    /// <summary>
    /// An attire can only be added while there are fewer than three.
    /// </summary>
    public bool CanAddAttire => _attires.Count < 3;
    /// <summary>
    /// With two attires this reads "Add Attire 3".
    /// </summary>
    public string AddAttireText => $"Add Attire {_attires.Count + 1}";

    /// <summary>Shows the wrestler's own attires, fresh off the disk.</summary>
    private void Refresh()
    {
        // Keeps Current in range after a removal: removing the third of three while Current is 2
        // leaves Current at 1.
        Current = Math.Clamp(Current, 0, _attires.Count - 1);
        // The attires are copies, so each one's profile is looked up rather
        // than kept. The game's list is used when it is already read; when
        // it is not, the cards are filled in once it comes in.
        var build = ++_built;
        // Null when the game's list hasn't been read yet; names and pictures from the game are
        // then left blank for FillGameAsync.
        var game = _main.GameAttiresNow;
        Cards.Clear();
        for (var i = 0; i < _attires.Count; i++)
        {
            var parts = _attires[i];
            var profile = RosterLibrary.Profile(_main.Home, parts.Profile);
            // An own model wins; only when none is found does the card fall back to the game
            // pick's text, then to "No model".
            var item = ModelLibrary.Find(_main.Home, parts.Model);
            var pick = GamePick.Parse(parts.Model);
            // ProfileLine tells apart a profile that is found, a key whose profile is gone, and no
            // key at all.
            Cards.Add(new AttireCard
            {
                Index = i, IsCurrent = i == Current, CanRemove = _attires.Count > 1,
                Page = this,
                ProfileName = profile?.Name ?? "Choose a profile",
                ProfileLine = profile != null ? "names, fight, moveset"
                    : parts.Profile != null ? "its profile is gone" : "none yet",
                ModelName = item?.Name ?? pick?.Text(game) ?? "No model",
                ModelLine = item?.Format ?? (pick != null ? "in the game" : ""),
                Render = AttirePictures.Now(_main, parts.Render, PictureKind.Render, 200),
                RenderText = GamePick.Parse(parts.Render)?.Text(game) ?? "no render",
                Pictures =
                [
                    Slot(ChooserKind.Render, i, parts.Render),
                    Slot(ChooserKind.Icon, i, parts.Icon),
                    Slot(ChooserKind.Logo, i, parts.Logo)
                ]
            });
        }
        Name = _item.Name;
        // Today it reads like "saved 14:05"; any other day it adds the day and month, like "saved
        // 3 Mar 14:05".
        SavedText = _item.Saved.Date == DateTime.Today
            ? "saved " + _item.Saved.ToString("HH:mm")
            : "saved " + _item.Saved.ToString("d MMM HH:mm");
        // These four properties are computed from `_attires` and Current with no backing field, so
        // they are raised by hand after each rebuild.
        OnPropertyChanged(nameof(CanAddAttire));
        OnPropertyChanged(nameof(AddAttireText));
        OnPropertyChanged(nameof(AttireCountText));
        OnPropertyChanged(nameof(AttireText));
        // Not awaited: the turntable loads on its own while the rest of the page is filled in.
        Turntable.ShowKeyAsync(_attires[Current].Model,
            "No model: a placeholder model will be loaded.");
        CheckAll();
        // Fire and forget; listWasMissing tells the fill whether the names also need the list,
        // which takes a whole Refresh rather than just pictures.
        _ = FillGameAsync(build, listWasMissing: game == null);
    }

    /// <summary>
    /// Fills in what the game was left to give when the list wasn't in
    /// memory: its pictures, for any attire that points at the game.
    /// </summary>
    private async Task FillGameAsync(int built, bool listWasMissing)
    {
        // Nothing to fill when no attire has a game pick in any of its four slots.
        if (_attires.All(a => !(GamePick.IsPick(a.Model) || GamePick.IsPick(a.Render)
            || GamePick.IsPick(a.Icon) || GamePick.IsPick(a.Logo))))
        {
            return;
        }
        var list = await _main.TryGameAttiresAsync();
        // A newer Refresh supersedes this one, so only the newest build reruns the checks when the
        // list couldn't be had.
        if (list == null || built != _built)
        {
            if (built == _built)
            {
                CheckAll();
            }
            return;
        }
        // Refresh starts a new build whose own fill finds the list in memory, so that second pass
        // goes on to the pictures with listWasMissing false.
        if (listWasMissing)
        {
            // The names are waiting on the list too.
            Refresh();
            return;
        }
        // The build is checked on every step because each await lets a Refresh replace Cards and
        // `_attires` under the loop.
        for (var i = 0; i < Cards.Count && built == _built; i++)
        {
            var card = Cards[i];
            var parts = _attires[i];
            // Only fetched where AttirePictures.Now gave nothing when the card was built.
            card.Render ??= await AttirePictures.LaterAsync(_main, parts.Render,
                PictureKind.Render);
            var keys = new[]
            {
                (parts.Render, PictureKind.Render),
                (parts.Icon, PictureKind.Icon),
                (parts.Logo, PictureKind.Logo)
            };
            // The keys are in the same order as the card's Pictures, Render, Icon then Logo, as
            // Refresh built them.
            for (var k = 0; k < keys.Length && built == _built; k++)
            {
                var slot = card.Pictures[k];
                slot.Thumb ??= await AttirePictures.LaterAsync(_main, keys[k].Item1, keys[k].Item2);
            }
        }
    }

    /// <summary>One of an attire's three art slots, with the list it lets pick from.</summary>
    private PictureSlot Slot(ChooserKind kind, int index, string? key)
    {
        // A key is either a game pick or an own picture's key, so the picture library is only
        // searched when it isn't a pick.
        var pick = GamePick.Parse(key);
        var own = pick == null ? PictureLibrary.Find(_main.Home, key) : null;
        var attire = _main.GameAttiresNow;
        // Any kind other than Render or Icon, None included, is treated as a logo.
        var pk = kind switch
        {
            ChooserKind.Render => PictureKind.Render,
            ChooserKind.Icon => PictureKind.Icon,
            _ => PictureKind.Logo
        };
        // SizeText shows the game pick's short text, an own picture's width × height, or "none";
        // Typed is filled only for a logo slot with no key.
        return new PictureSlot
        {
            Label = kind switch
            {
                ChooserKind.Render => "Render",
                ChooserKind.Icon => "Icon",
                _ => "Logo"
            },
            Thumb = AttirePictures.Now(_main, key, pk, 120),
            SizeText = pick != null ? pick.Short(attire)
                : own != null && PictureLibrary.Size(own.File) is { } s
                    ? $"{s.Item1} × {s.Item2}" : "none",
            HasProblem = own != null && PictureLibrary.Problem(own) != null,
            Typed = kind == ChooserKind.Logo && key == null ? TypedName(index) : "",
            Named = pick?.Short(attire) ?? "",
            Choose = new RelayCommand(() => OpenChooser(kind, index))
        };
    }

    /// <summary>What a logo is typed up as while its owner has none: the shown name it stands for.</summary>
    private string TypedName(int index)
    {
        // Without a profile the wrestler's name is used as it is; with one, the ShortName, or the
        // Name when ShortName is empty, is uppercased, so a Name of "Big Ed" with no ShortName
        // gives "BIG ED".
        var profile = RosterLibrary.Profile(_main.Home, _attires[index].Profile);
        return profile == null ? _item.Name
            : (profile.ShortName.Length > 0 ? profile.ShortName : profile.Name).ToUpperInvariant();
    }

    /// <summary>
    /// Current 1 of three attires reads "attire 2 of 3".
    /// </summary>
    public string AttireText => $"attire {Current + 1} of {_attires.Count}";
    public string AttireCountText => $"ATTIRES · {_attires.Count} of {3} · click one to see it";

    /// <summary>
    /// Rebuilds Checks from `_attires`: "bad" lines are for missing profiles and models, "warn"
    /// lines for pictures, glTF and the link, and only "bad" lines keep out the "good" line.
    /// </summary>
    private void CheckAll()
    {
        Checks.Clear();
        for (var i = 0; i < _attires.Count; i++)
        {
            var parts = _attires[i];
            var label = $"Attire {i + 1}";
            if (parts.Profile == null)
            {
                Checks.Add(new DetailLine("bad", $"{label} has no profile: choose one (its name and moves)."));
            }
            else if (RosterLibrary.Profile(_main.Home, parts.Profile) == null)
            {
                Checks.Add(new DetailLine("bad", $"{label}'s profile isn't in the tool any more: choose another."));
            }
            // Without the game's list in memory, game picks can't be looked up, so no line is
            // added for them.
            var picks = _main.GameAttiresNow;
            var gamePick = GamePick.Parse(parts.Model);
            // The three model cases are exclusive: a game pick the game lacks, an own model that
            // is gone, or an own model in glTF.
            if (gamePick != null)
            {
                if (picks != null && gamePick.Find(picks) == null)
                {
                    Checks.Add(new DetailLine("bad", $"{label}'s model is "
                        + gamePick.Text(picks) + ", which the game doesn't have: choose another, or none."));
                }
            }
            else if (parts.Model != null && ModelLibrary.Find(_main.Home, parts.Model) == null)
            {
                Checks.Add(new DetailLine("bad", $"{label}'s model isn't in the tool any more: choose another, or none."));
            }
            else if (ModelLibrary.Find(_main.Home, parts.Model) is { IsGltf: true })
            {
                Checks.Add(new DetailLine("warn", $"{label}'s model is glTF: the game draws it once the game reads glTF."));
            }
            // A null key is a slot with nothing chosen, which is allowed and never reported.
            foreach (var (key, kind) in new[] { (parts.Render, "render"), (parts.Icon, "icon"), (parts.Logo, "logo") })
            {
                if (key == null)
                {
                    continue;
                }
                var pick = GamePick.Parse(key);
                if (pick != null)
                {
                    if (picks != null && pick.Find(picks) == null)
                    {
                        Checks.Add(new DetailLine("warn",
                            $"{label}'s {kind} is {pick.Text(picks)}'s, which the game doesn't have: choose another, or none."));
                    }
                    else if (kind == "logo" && pick.Find(picks) is { Logo: < 0 })
                    {
                        Checks.Add(new DetailLine("warn",
                            $"{label}'s logo is {pick.Text(picks)}'s, who has none: the name is typed."));
                    }
                }
                else if (PictureLibrary.Find(_main.Home, key) is var item && item == null)
                {
                    Checks.Add(new DetailLine("warn", $"{label}'s {kind} isn't in the tool any more: choose another, or none."));
                }
                else if (PictureLibrary.ProblemOf($"{label}'s {kind}", item) is { } problem)
                {
                    Checks.Add(new DetailLine("warn", problem));
                }
            }
        }
        // Attires that point at the game's own wrestlers need the linked
        // game to read them from.
        var unread = _attires.Select((a, i) => (number: i + 1,
            marked: GamePick.IsPick(a.Model) || GamePick.IsPick(a.Render)
                || GamePick.IsPick(a.Icon) || GamePick.IsPick(a.Logo)))
            .Where(x => x.marked).Select(x => x.number.ToString()).ToList();
        if (unread.Count > 0 && _main.Link == null)
        {
            Checks.Add(new DetailLine("warn", "Link the recomp first (Linked games): "
                + (unread.Count == 1 ? "attire " + unread[0] + " uses"
                    : "attires " + string.Join(" and ", unread) + " use")
                + " the original wrestlers, read from it."));
        }
        // Placed first so it leads the list, even when warnings follow.
        if (Checks.All(c => c.Key != "bad"))
        {
            Checks.Insert(0, new DetailLine("good", "The attires are complete."));
        }
    }

    /// <summary>Writes the attires down and reads the wrestler's page off the disk again.</summary>
    private void Save()
    {
        // A failed write becomes a message and leaves `_item` and its saved time as they were;
        // Refresh still runs, so the page shows the edited `_attires` either way.
        try
        {
            _item = RosterLibrary.Save(_main.Home, _item, _attires);
        }
        catch (Exception ex)
        {
            _main.Message = "It couldn't be saved: " + ex.Message;
        }
        Refresh();
    }

    /// <summary>
    /// Bound to a card click, so the card carries its own index.
    /// </summary>
    [RelayCommand] private void ShowAttire(AttireCard card) => MakeCurrent(card.Index);

    /// <summary>
    /// Returns early when the index is already current, so the turntable isn't reloaded; otherwise
    /// it updates the existing cards in place instead of rebuilding them.
    /// </summary>
    private void MakeCurrent(int index)
    {
        if (index == Current)
        {
            return;
        }
        Current = index;
        foreach (var card in Cards)
        {
            card.IsCurrent = card.Index == index;
        }
        OnPropertyChanged(nameof(AttireText));
        Turntable.ShowKeyAsync(_attires[Current].Model,
            "No model: a placeholder model will be loaded.");
    }

    [RelayCommand]
    private void AddAttire()
    {
        if (!CanAddAttire)
        {
            return;
        }
        // The new attire starts as a copy of the last one's parts, then becomes current before it
        // is saved.
        _attires.Add(_attires[^1]);
        Current = _attires.Count - 1;
        Save();
    }

    [RelayCommand]
    private void RemoveAttire(AttireCard card)
    {
        // At least one attire is always kept, which Refresh relies on.
        if (_attires.Count <= 1)
        {
            return;
        }
        // Current isn't moved here; Refresh clamps it if it pointed past the end.
        _attires.RemoveAt(card.Index);
        Save();
    }

    [RelayCommand]
    private async Task EditProfile(AttireCard card)
    {
        // Makes the card current first, so the page shows the attire whose profile is opened.
        MakeCurrent(card.Index);
        var profile = RosterLibrary.Profile(_main.Home, _attires[card.Index].Profile);
        if (profile != null)
        {
            // The attire's model is passed along with the profile.
            await _main.OpenWrestlerAsync(profile, true, _attires[card.Index].Model);
        }
    }

    [RelayCommand] private void Back() => _main.CloseRosterWrestler();
    [RelayCommand] private async Task AddToProject() => await _main.Projects.OpenAddAsync(_item);
    [RelayCommand] private void Export() => _main.Share.OpenExport(_item);
    [RelayCommand] private void OpenFolder() => MainViewModel.OpenFolder(_item.Folder);

    // --- choosing a profile or a model -------------------------------------

    public ChoicePicker ProfilePicker { get; }
    public ChoicePicker ModelPicker { get; }

    /// <summary>Its own wrestlers first, then the ones the game gave it, copied in.</summary>
    [RelayCommand]
    private async Task ChooseProfile(AttireCard card)
    {
        // Set before the picker opens, because PickProfile reads it when a choice comes back.
        _chooserFor = card.Index;
        MakeCurrent(card.Index);
        var now = _attires[card.Index].Profile;
        // Own profiles show at once; the list is shown again with the game's wrestlers once their
        // facts are loaded.
        ProfilePicker.Show(("CUSTOM", ProfileChoices.Yours(_main.Home, now)));
        ProfilePicker.LoadingText = "Reading the original wrestlers…";
        var game = await _main.Wrestlers.LoadFactsAsync();
        // A null result leaves the game's problem in the loading line instead of clearing it.
        ProfilePicker.LoadingText = game == null
            ? "Original wrestlers can't be read: " + _main.Wrestlers.GameProblem : "";
        ProfilePicker.Show(("CUSTOM", ProfileChoices.Yours(_main.Home, now)),
            ("ORIGINAL", ProfileChoices.Game(_main)));
    }

    /// <summary>Points the attire at the chosen profile, copying a game one in first.</summary>
    private async void PickProfile(PickChoice choice)
    {
        // Captured before the await, so a chooser opened for another card meanwhile doesn't
        // redirect this pick.
        var index = _chooserFor;
        // An async void method can't be awaited, so every failure is caught here and shown as a
        // message.
        try
        {
            var profile = await ProfileChoices.ProfileFor(_main, choice);
            if (profile == null)
            {
                return;
            }
            // The attire keeps the profile by its folder name, which RosterLibrary.Profile looks
            // up later.
            _attires[index] = _attires[index] with { Profile = profile.FolderName };
            Current = index;
            Save();
            // A StartChoice profile is new, so the message says where it was copied from and where
            // to change it.
            if (choice.Value is StartChoice start)
            {
                _main.Message = $"Attire {index + 1} uses a new profile {profile.Name}"
                    + $", copied from {start.Label}: change its values on the Profiles page.";
            }
        }
        catch (Exception ex)
        {
            _main.Message = "It couldn't be picked: " + ex.Message;
        }
    }

    /// <summary>From its own models or the game's own, with none chosen.</summary>
    [RelayCommand]
    private async Task ChooseModel(AttireCard card)
    {
        // Read by SetModel when the picker reports a choice.
        _chooserFor = card.Index;
        MakeCurrent(card.Index);
        var now = _attires[card.Index].Model;
        // Shows own models at once with whatever game list is in memory; the game list is only
        // read when it is missing and the recomp is linked.
        ShowModels(now, _main.GameAttiresNow);
        if (_main.GameAttiresNow != null)
        {
            return;
        }
        if (_main.Link == null)
        {
            ModelPicker.LoadingText =
                "Link the recomp first (Linked games): the original wrestlers are read from it.";
            return;
        }
        ModelPicker.LoadingText = "Reading the original wrestlers…";
        var attires = await _main.TryGameAttiresAsync();
        ModelPicker.LoadingText = attires == null ? "Original wrestlers can't be read." : "";
        if (attires != null)
        {
            // Shown again so the ORIGINAL group gets the game's attires.
            ShowModels(now, attires);
        }
    }

    /// <summary>
    /// Builds the model picker's CUSTOM, ORIGINAL and NONE groups, marking "now" on whichever
    /// matches the attire's current model key, null for NONE.
    /// </summary>
    private void ShowModels(string? now, IReadOnlyList<GameAttire>? game)
    {
        // Which downloaded wrestler a model came with, for its tag.
        var imported = RosterLibrary.List(_main.Home).Where(w => w.From != null).ToList();
        // The first downloaded wrestler with any attire using the model's folder supplies the tag;
        // a model used by none gets no tag.
        string? tagFor(ModelItem m) =>
            imported.FirstOrDefault(w => w.Attires.Any(a => a.Model == m.FolderName))
            is { } owner ? DownloadLibrary.Tag(owner.From, owner.Author) : null;
        ModelPicker.Show(
            ("CUSTOM", ModelLibrary.List(_main.Home).Select(m => new PickChoice
            {
                Name = m.Name, Line = m.Format, Tag = tagFor(m),
                Value = m.FolderName, Right = m.FolderName == now ? "now" : ""
            })),
            ("ORIGINAL", (game ?? []).Select(a => new PickChoice
            {
                Name = a.ToString()!, Value = GamePick.Of(a).Key,
                Right = GamePick.Of(a).Key == now ? "now" : "",
                Line = StandardWrestlers.IsNumber(a.Row) ? "the recomp's own" : ""
            })),
            ("NONE", [new PickChoice { Name = "No model",
                Line = "A placeholder model will be loaded.",
                Right = now == null ? "now" : "" }]));
    }

    /// <summary>
    /// Writes to the attire `_chooserFor` names, which ChooseModel set before showing the picker.
    /// </summary>
    private void SetModel(string? model)
    {
        _attires[_chooserFor] = _attires[_chooserFor] with { Model = model };
        Current = _chooserFor;
        Save();
    }

    // --- choosing a render, an icon or a logo ------------------------------

    public enum ChooserKind { None, Render, Icon, Logo }

    /// <summary>
    /// Setting it to None closes the picture chooser; the attribute raises the three dependent
    /// properties with it.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ChooserOpen),
        nameof(ChooserTitle), nameof(ChooserIsPicture))]
    private ChooserKind _chooser;
    /// <summary>
    /// Bumped by each OpenChooser, so a slower, earlier opening stops filling rows once the chooser
    /// has been opened again.
    /// </summary>
    private int _chooserOpened;
    /// <summary>
    /// Remembered so OpenPictures can go to the tab for the kind that was being chosen.
    /// </summary>
    private PictureKind _chooserKind;

    public bool ChooserOpen => Chooser != ChooserKind.None;
    public bool ChooserIsPicture => Chooser is ChooserKind.Render or ChooserKind.Icon or ChooserKind.Logo;
    /// <summary>Nothing of this wrestler's own to list.</summary>
    public bool ChooserIsEmpty =>
        ChooserGroups.FirstOrDefault(g => g.Heading == "CUSTOM")?.All.Count is null or 0;
    /// <summary>
    /// Always CUSTOM, ORIGINAL and NONE, in that order, as ShowChooserGroups adds them.
    /// </summary>
    public ObservableCollection<ChooserGroup> ChooserGroups { get; } = [];

    [ObservableProperty]
    private string _chooserSearch = "";

    /// <summary>Hides what neither the name nor the line of a row contains.</summary>
    private void FilterChooser()
    {
        // The search and each row are both cut down to lowercase letters and digits before a
        // substring test, so "Big-Ed" matches a row "Big Ed 400 × 600", which becomes
        // "biged400600".
        var words = new string(ChooserSearch.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        foreach (var group in ChooserGroups)
        {
            group.Rows.Clear();
            foreach (var row in group.All)
            {
                if (words.Length > 0 && !new string($"{row.Name} {row.Line}"
                    .Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant().Contains(words))
                {
                    continue;
                }
                group.Rows.Add(row);
            }
            // A group with no rows stays visible only for its note, and only while nothing is
            // typed in the search.
            group.IsShown = group.Rows.Count > 0 || (group.HasNote && words.Length == 0);
        }
        // Computed from the rows, so it is raised by hand after each filter.
        OnPropertyChanged(nameof(ChooserNothingFound));
    }

    /// <summary>Nothing in either group, but a search with something behind it.</summary>
    public bool ChooserNothingFound => ChooserSearch.Length > 0
        && ChooserGroups.All(g => g.Rows.Count == 0);

    /// <summary>Marks the row, and so what the explanation under the list is about.</summary>
    partial void OnChooserSelectedChanged(ChooserRow? oldValue, ChooserRow? newValue)
    {
        // Moves the IsSelected flag from the old row to the new one, so only one row is marked at
        // a time.
        if (oldValue != null)
        {
            oldValue.IsSelected = false;
        }
        if (newValue != null)
        {
            newValue.IsSelected = true;
        }
    }
    /// <summary>
    /// Each keystroke filters again from every group's full row list.
    /// </summary>
    partial void OnChooserSearchChanged(string value) => FilterChooser();

    [RelayCommand] private void PickChooserRow(ChooserRow row) => ChooserSelected = row;
    /// <summary>
    /// Closes the chooser first, so it isn't left open over the linked games page.
    /// </summary>
    [RelayCommand] private void ShowLinkedGames()
    {
        Chooser = ChooserKind.None;
        _main.PageIndex = MainViewModel.LinkedPage;
    }
    /// <summary>What the chosen image stands behind, named as such.</summary>
    public string ChooserTitle => Chooser switch
    {
        ChooserKind.Render => $"Attire {_chooserFor + 1} render",
        ChooserKind.Icon => $"Attire {_chooserFor + 1} icon",
        ChooserKind.Logo => $"Attire {_chooserFor + 1} logo",
        _ => ""
    };

    /// <summary>
    /// ConfirmChooser writes this row's Key into the attire.
    /// </summary>
    [ObservableProperty] private ChooserRow? _chooserSelected;
    /// <summary>
    /// Shared by the profile picker, the model picker and the picture chooser; each Choose or Open
    /// command sets it, and PickProfile, SetModel, ConfirmChooser and ChooserTitle read it.
    /// </summary>
    private int _chooserFor;

    [RelayCommand] private void ChooseRender(AttireCard card) => OpenChooser(ChooserKind.Render, card.Index);
    [RelayCommand] private void ChooseIcon(AttireCard card) => OpenChooser(ChooserKind.Icon, card.Index);
    [RelayCommand] private void ChooseLogo(AttireCard card) => OpenChooser(ChooserKind.Logo, card.Index);

    /// <summary>Its own pictures, then the game's own of that kind, or none.</summary>
    private async void OpenChooser(ChooserKind kind, int index)
    {
        _chooserFor = index;
        MakeCurrent(index);
        // This opening's token, compared after each await.
        var opened = ++_chooserOpened;
        var parts = _attires[index];
        var now = kind switch
        {
            ChooserKind.Render => parts.Render,
            ChooserKind.Icon => parts.Icon,
            _ => parts.Logo
        };
        PictureKind pk = kind switch
        {
            ChooserKind.Render => PictureKind.Render,
            ChooserKind.Icon => PictureKind.Icon,
            _ => PictureKind.Logo
        };
        _chooserKind = pk;
        // The selection and any search from an earlier opening are cleared; clearing the search
        // also runs FilterChooser.
        ChooserSelected = null;
        if (ChooserSearch.Length > 0)
        {
            ChooserSearch = "";
        }
        Chooser = kind;
        // Shows at once with whatever game list is already in memory.
        ShowChooserGroups(now, pk, index, _main.GameAttiresNow);
        // The game's list is read once the recomp is linked, and the groups
        // shown again while the chooser is still open on this kind.
        if (_main.GameAttiresNow == null && _main.Link != null
            && await _main.TryGameAttiresAsync() is { } game
            && opened == _chooserOpened && Chooser == kind)
        {
            // Shown again only when this is still the newest opening and the chooser is still on
            // this kind.
            ShowChooserGroups(now, pk, index, game);
        }
        // The ToList takes the rows at this moment, since a later ShowChooserGroups replaces the
        // groups; thumbnails missing from memory are then fetched one at a time.
        foreach (var row in ChooserGroups.Where(g => g.Heading == "ORIGINAL")
            .SelectMany(g => g.All).ToList())
        {
            if (opened != _chooserOpened || Chooser != kind)
            {
                break;
            }
            row.Thumb ??= await AttirePictures.LaterAsync(_main, row.Key, pk);
        }
    }

    /// <summary>Its own pictures, then what the game gave its own wrestlers.</summary>
    private void ShowChooserGroups(string? now, PictureKind pk, int index,
        IReadOnlyList<GameAttire>? game)
    {
        // Every row in all three groups gets the same tile and thumbnail size for this kind.
        var (width, thumb) = PictureRow.TileSize(pk);
        var custom = PictureLibrary.List(_main.Home, pk).Select(p => new ChooserRow
        {
            Key = p.Key, Name = p.Name,
            Line = PictureLibrary.Size(p.File) is { } s ? $"{s.Item1} × {s.Item2}" : "",
            Thumb = PictureRow.Small(p.File, 160),
            Problem = PictureLibrary.Problem(p) ?? "", InUse = p.Key == now,
            TileWidth = width, ThumbHeight = thumb, Page = this
        }).ToList();
        // The game's picture lookup takes its own kind enum, mapped one to one.
        var kind = pk switch
        {
            PictureKind.Render => SelectPictureKind.Render,
            PictureKind.Icon => SelectPictureKind.Icon,
            _ => SelectPictureKind.Logo
        };
        // For logos, wrestlers without one are dropped and rows are grouped by logo number, so a
        // shared logo is listed once; otherwise the first entry of each row is kept, so a wrestler
        // with three attires gives one row.
        var original = (game ?? [])
            .Where(a => pk != PictureKind.Logo || a.Logo >= 0)
            // One row per wrestler, or per logo.
            .GroupBy(a => pk == PictureKind.Logo ? a.Logo : a.Row)
            .Select(g => g.First())
            .Select(a =>
        {
            var key = GamePick.Of(a).Key;
            // Line is empty when Of is 1 or for logos. For logos, InUse also matches any pick for
            // the same wrestler name, since that wrestler's attires share one logo.
            return new ChooserRow
            {
                Key = key, Name = a.Name,
                Line = StandardWrestlers.IsNumber(a.Row) ? "the recomp's own"
                    : a.Of == 1 || pk == PictureKind.Logo ? "" : $"Attire {a.Attire}",
                Thumb = _main.GamePictureNow(kind, a),
                InUse = key == now || (pk == PictureKind.Logo && GamePick.Parse(now)?.Wrestler == a.Name),
                TileWidth = width, ThumbHeight = thumb, Page = this
            };
        }).ToList();
        // Its null Key clears the slot when confirmed.
        var none = new ChooserRow { Key = null, Name = "None", Line = "",
            // A logo's stand-in is the wrestler's name, typed.
            Typed = pk == PictureKind.Logo ? TypedName(index) : "",
            InUse = now == null,
            TileWidth = width, ThumbHeight = thumb, Page = this };
        ChooserGroups.Clear();
        ChooserGroups.Add(new ChooserGroup { Heading = "CUSTOM", All = custom, Page = this });
        // ORIGINAL lists the game's rows when linked and read, a reading note when linked but
        // unread, and a note with a link button when not linked.
        ChooserGroups.Add(_main.Link != null
            ? game != null
                ? new ChooserGroup { Heading = "ORIGINAL", All = original, Page = this }
                : new ChooserGroup { Heading = "ORIGINAL", All = [], Page = this,
                    Note = "Reading the original wrestlers…" }
            : new ChooserGroup { Heading = "ORIGINAL", All = [], Page = this, ShowsLink = true,
                Note = "Link the recomp first (Linked games): the original wrestlers are read from it." });
        ChooserGroups.Add(new ChooserGroup { Heading = "NONE", All = [none], Page = this });
        // Applies the search, which OpenChooser has just emptied, and sets each group's IsShown.
        FilterChooser();
        OnPropertyChanged(nameof(ChooserIsEmpty));
        // Selects the row already in use, falling back to None when no row matches.
        ChooserSelected = ChooserGroups.SelectMany(g => g.All).FirstOrDefault(r => r.InUse) ?? none;
    }

    [RelayCommand] private void CancelChooser() => Chooser = ChooserKind.None;
    [RelayCommand] private void OpenPictures()
    {
        Chooser = ChooserKind.None;
        // Closes the chooser before switching to the pictures tab for the same kind.
        _main.ShowPicturesTab(_chooserKind);
    }

    [RelayCommand]
    private void ConfirmChooser()
    {
        // Nothing happens without a selected row.
        if (ChooserSelected is not { } choice)
        {
            return;
        }
        var parts = _attires[_chooserFor];
        // Chooser must still name the open kind here, so it is cleared only after the write; any
        // value other than Render or Icon writes the logo.
        _attires[_chooserFor] = Chooser switch
        {
            ChooserKind.Render => parts with { Render = choice.Key },
            ChooserKind.Icon => parts with { Icon = choice.Key },
            _ => parts with { Logo = choice.Key }
        };
        // Closed before Save, so the Refresh that follows runs with the chooser shut.
        Chooser = ChooserKind.None;
        Current = _chooserFor;
        Save();
    }
}
