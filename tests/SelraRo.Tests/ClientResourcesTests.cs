using System.Collections;
using System.Resources;
using SelraRo.Client.Services;
using Xunit;

namespace SelraRo.Tests;

public class ClientResourcesTests
{
    // HardwareWallWorkspace.xaml and HardwareWallForm load /SelraRo.Client;component/Controls/HardwareWallTheme.xaml;
    // WPF looks that up in the assembly's g.resources as the lower-cased path with .baml.
    [Fact]
    public void TheWallThemeIsBuiltUnderTheNameTheCodeLoads()
    {
        using var stream = typeof(MapSelectionLayout).Assembly.GetManifestResourceStream("SelraRo.Client.g.resources")!;
        using var reader = new ResourceReader(stream);
        var names = reader.Cast<DictionaryEntry>().Select(entry => (string)entry.Key).ToList();
        Assert.Contains("controls/hardwarewalltheme.baml", names);
    }
}
