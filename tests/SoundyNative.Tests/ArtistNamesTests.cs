using SoundyNative.Services;

namespace SoundyNative.Tests;

public class ArtistNamesTests
{
    [Fact]
    public void Split_SeparatesCreditsOnCommasAmpersandsAndFeat()
    {
        // The leading "●" is dropped, and "imagine dragons" is removed as a case-insensitive
        // duplicate.
        var names = ArtistNames.Split("● Imagine Dragons, JID & Arcane feat. imagine dragons");

        Assert.Equal(new[] { "Imagine Dragons", "JID", "Arcane" }, names);
        Assert.Equal(new[] { "А", "Б" }, ArtistNames.Split("А • Б"));
        Assert.Empty(ArtistNames.Split("   "));
    }
}
