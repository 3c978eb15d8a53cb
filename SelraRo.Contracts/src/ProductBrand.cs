namespace SelraRo.Contracts;

/// <summary>
/// The product name this build carries. Shortcuts are rebranded only when it differs from the
/// default name.
/// </summary>
public static class ProductBrand
{
    private const string DefaultName = "SelraRo";

    public static string Name => DefaultName;

    public static bool IsCustom => !string.Equals(Name, DefaultName, StringComparison.Ordinal);

    public static string Text(string value) => value.Replace(DefaultName, Name, StringComparison.Ordinal);
}
