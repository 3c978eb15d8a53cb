/*
 * Checks the grid MapSelectionLayout.ForCount picks: 0 gives 1×1, 26 gives 5×6, 31 gives 4×8, and
 * 100 stops at 7×7.
 */
using SelraRo.Client.Services;
using Xunit;

namespace SelraRo.Tests;

public class MapSelectionLayoutTests
{
    [Theory]
    [InlineData(0, 1, 1)]
    [InlineData(26, 5, 6)]
    [InlineData(31, 4, 8)]
    [InlineData(100, 7, 7)]
    public void SmallestGridThatHoldsTheSelection(int count, int rows, int columns)
        => Assert.Equal((rows, columns), MapSelectionLayout.ForCount(count));
}
