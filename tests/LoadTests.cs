/*
 * Checks what Host captured at plugin load: the config got all 36 settings with their defaults,
 * the pre-written MaxStoredItems = 7 was kept and read, and a load message was logged.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace TruckStorage.Tests;

public class LoadTests
{
    [Fact]
    public void J1_LoadBindsEverySettingWritesTheDefaultsAndReadsTheFile()
    {
        var text = Host.ConfigTextAtLoad;
        // Counts lines starting with a name followed by " = ", one per bound setting; section
        // headers and comment lines do not match.
        Assert.Equal(36, Regex.Matches(text, @"^\w+ = ", RegexOptions.Multiline).Count);
        Assert.Contains("[Placement]", text);
        Assert.Contains("EnableMod = true", text);
        Assert.Contains("ValueRetentionMultiplier = 1", text);
        Assert.Contains("DisplayDollarColorHex = #bd4300", text);
        Assert.Contains("ZoneSize = {\"x\":1.75,\"y\":1.4,\"z\":1.05}", text);
        Assert.Contains("SkipLevelKey = F7", text);
        Assert.Contains("MaxStoredItems = 7", text);
        Assert.Equal(7, Host.MaxStoredItemsAtLoad);
        Assert.Contains("TruckStorage 1.2.1 loaded.", Host.LogAtLoad);
    }
}
