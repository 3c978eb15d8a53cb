/*
 * Provides the record types used in pickers and drag data, the properties that locate the selected
 * wall, screen and cell in the current state JSON, and forgiving readers that turn missing or
 * mistyped JSON into fallback values.
 */
using System.Text.Json.Nodes;
using System.Windows.Media;
using SelraRo.Contracts;
using WinMediaBrush = System.Windows.Media.Brush;

namespace SelraRo.Client.Controls;

public partial class HardwareWallWorkspace
{
    /// <summary>Элемент выбора с человекочитаемым названием раскладки или экрана.</summary>
    public sealed record Choice(string Id, string Name)
    {
        /// <summary>
        /// Lists display Name, while Id is the value sent to the server.
        /// </summary>
        public override string ToString() => Name;
    }

    /// <summary>Видеостена и её разрешения.</summary>
    private sealed record WallChoice(
        long Id,
        string Name,
        VideoWallPermission Permission)
    {
        public override string ToString() => Name;
    }

    /// <summary>Перетаскиваемая ячейка видеостены.</summary>
    private sealed record CellDrag(long Wall, string Screen, int Window);

    /// <summary>
    /// Throws when no wall is selected, so every server call that needs a wall id fails with this
    /// message.
    /// </summary>
    private long WallId => (WallPicker.SelectedItem as WallChoice
        ?? throw new InvalidOperationException("Выберите видеостену.")).Id;
    /// <summary>
    /// main only when the selected cell's source is enabled, relayed and has profile Main in any
    /// letter case; an empty cell, an unrelayed source or any other profile gives sub.
    /// </summary>
    private string Quality => ReadBool(Cell?["source"], "enabled") && ReadBool(Cell?["source"], "relay") &&
            ReadString(Cell?["source"], "profile").Equals("Main", StringComparison.OrdinalIgnoreCase)
        ? "main" : "sub";
    /// <summary>
    /// Screen and Cell are recomputed from state, composite and window on every access, so they
    /// follow the latest accepted state; each is null when its id is absent.
    /// </summary>
    private JsonNode? Screen => Items(state["screens"]).FirstOrDefault(s => ReadString(s, "composite") == composite);
    private JsonNode? Cell => Items(Screen?["windows"]).FirstOrDefault(w => ReadInt(w, "id") == window);
    private bool Protected => ReadBool(Screen, "eventProtected");
    private bool Locked => ReadBool(Screen, "locked");

    /// <summary>Перечисляет элементы JSON-массива.</summary>
    internal static IEnumerable<JsonNode> Items(JsonNode? node) =>
        node is JsonArray array ? array.OfType<JsonNode>() : [];
    /// <summary>
    /// A missing node, a missing key or a JSON null gives the fallback; any other value is returned
    /// as its ToString text, numbers and booleans included.
    /// </summary>
    internal static string ReadString(JsonNode? node, string key, string fallback = "")
        => node?[key]?.ToString() ?? fallback;
    /// <summary>
    /// Parses that text: 7 or "7" gives 7, while anything that is not an integer gives the
    /// fallback.
    /// </summary>
    internal static int ReadInt(JsonNode? node, string key, int fallback = 0) =>
        int.TryParse(ReadString(node, key), out var value) ? value : fallback;
    /// <summary>
    /// True only for JSON true or a string equal to true in any letter case.
    /// </summary>
    internal static bool ReadBool(JsonNode? node, string key) =>
        node is not null && node[key]?.ToString()
            ?.Equals("true", StringComparison.OrdinalIgnoreCase) == true;
    internal static WinMediaBrush Brush(string hex) => (WinMediaBrush)new BrushConverter().ConvertFromString(hex)!;
}
