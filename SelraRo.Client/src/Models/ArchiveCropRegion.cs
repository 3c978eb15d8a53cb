/*
 * A crop area given as fractions of the source frame.
 */
namespace SelraRo.Client.Models;

/// <summary>
/// Нормализованная область кадра: значения долей 0..1 от ширины и высоты
/// источника, с левым верхним углом в (X, Y).
/// </summary>
public sealed record ArchiveCropRegion(double X, double Y, double Width, double Height)
{
    /// <summary>
    /// The small tolerance allows edges that reach 1 after rounding.
    /// </summary>
    public bool IsValid => X >= 0 && Y >= 0 && Width > 0 && Height > 0 && X + Width <= 1.000001 && Y + Height <= 1.000001;
}
