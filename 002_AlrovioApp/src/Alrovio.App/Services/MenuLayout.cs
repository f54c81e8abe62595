using System.Globalization;
using System.Reflection;

namespace Alrovio.App.Services;

/// <summary>
/// Where the game draws each menu piece on each screen view. The layouts are the game's running state, which no
/// file of the game holds: they are read from the table embedded in the program (menus/menu_layout.csv, the stand-in
/// game's), a row a place; a screen without places isn't drawn (<see cref="MenuScreenDraw.Has"/>).
/// </summary>
public static class MenuLayout
{
    public static IReadOnlyList<MenuPlace> Places { get; } = Read();

    /// <summary>The places of one view.</summary>
    public static IEnumerable<MenuPlace> On(string screen) => Places.Where(p => p.Screen == screen);

    private static List<MenuPlace> Read()
    {
        var places = new List<MenuPlace>();
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("menus/menu_layout.csv");
        if (stream == null) return places;
        using var reader = new StreamReader(stream);
        string[]? head = null;
        while (reader.ReadLine() is { } line)
        {
            if (line.StartsWith('#') || line.Length == 0) continue;
            var cells = MenuCatalogue.SplitCsv(line);
            if (head == null) { head = [.. cells]; continue; }
            string Cell(string name) => Array.IndexOf(head, name) is var i and >= 0 && i < cells.Count ? cells[i] : "";
            double Number(string name) => double.TryParse(Cell(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : 0;
            var scale = Cell("scale").Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            var colour = Cell("colour").Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            places.Add(new MenuPlace(Cell("screen"), Cell("piece"), Cell("shown") == "1", MenuCatalogue.ParseInt(Cell("n")),
                Number("x0"), Number("y0"), Number("x1"), Number("y1"), MenuCatalogue.ParseInt(Cell("order")),
                colour is [var r, var g, var b] ? [(r, g, b, 255)] : [],
                scale.FirstOrDefault(), scale.LastOrDefault(), MenuCatalogue.ParseInt(Cell("chars")),
                Cell("tex0").Length > 0 ? Convert.ToUInt64(Cell("tex0"), 16) : 0, MenuCatalogue.ParseInt(Cell("font")),
                (uint)Number("space"), (uint)Number("gap"))
            {
                SampleText = Cell("sample") is { Length: > 0 } sample ? sample : null,
                Photo = Cell("photo") is { Length: > 0 } photo ? photo : null,
                Scenery = Cell("scenery") == "1",
                CentreOn = Number("centre"),
            });
        }
        return places;
    }
}
