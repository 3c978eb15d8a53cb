/*
 * Picks the smallest grid in a fixed list that holds the camera count, after clamping it to 1..49.
 * For example, 26 cameras give 5x6, which has 30 cells.
 */
namespace SelraRo.Client.Services;

public static class MapSelectionLayout
{
    private static readonly (int Rows, int Columns)[] Steps =
    [
        (1, 1), (2, 2), (3, 3), (4, 4), (5, 5), (5, 6), (4, 8), (6, 7), (7, 7),
    ];

    public static (int Rows, int Columns) ForCount(int count) =>
        Steps.First(
            step => step.Rows * step.Columns >= Math.Clamp(count, 1, 49));
}
