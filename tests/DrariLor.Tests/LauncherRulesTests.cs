/*
 * Pins three rules: version strings with a leading v or V compare per segment as integers, game
 * names normalize for matching, and LoadGamesFromJson keeps only enabled entries from
 * Games/games.json.
 */
using System.IO;
using DrariLor.Core;
using DrariLor.ViewModels;
using Xunit;

namespace DrariLor.Tests;

public class LauncherRulesTests
{
    [Theory]
    [InlineData("v0.4.3", "0.4.10", -1)]
    [InlineData("V1.2", "1.2.0", 0)]
    public void CompareVersions_ComparesSegmentsAsIntegers(string local, string remote, int sign)
    {
        // As integers, 3 < 10 gives -1, where a text comparison would rank "3" above "10"; 1.2
        // equals 1.2.0, so a missing segment counts as 0.
        Assert.Equal(sign, System.Math.Sign(VersionCheckService.CompareVersions(local, remote)));
    }

    [Fact]
    public void NormalizeName_DropsPunctuationSpacesAndCase()
    {
        Assert.Equal(HomeViewModel.NormalizeName("iron harbor remastered"), HomeViewModel.NormalizeName("Iron Harbor: Remastered"));
        Assert.Equal("halflife2", HomeViewModel.NormalizeName("Half-Life 2"));
    }

    [Fact]
    public void LoadGamesFromJson_SkipsDisabled_AndMissingFileIsEmpty()
    {
        var path = Path.Combine(AppDirHelper.AppDir, "Games", "games.json");
        // The test overwrites the real games.json beside the test binary, so the shipped content
        // is saved here and put back in finally.
        var shipped = File.Exists(path) ? File.ReadAllText(path) : null;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, """
                {"games":[
                  {"id":"1","name":"On","nameEn":"On","process":"on.exe","cover":"on.png","gameDir":"","enabled":true},
                  {"id":"2","name":"Off","nameEn":"Off","process":"off.exe","cover":"off.png","gameDir":"","enabled":false}]}
                """);
            var games = HomeViewModel.LoadGamesFromJson();
            Assert.Equal("On", Assert.Single(games).Name);
            Assert.Equal("on.png", games[0].LocalCover);

            File.Delete(path);
            Assert.Empty(HomeViewModel.LoadGamesFromJson());
        }
        finally
        {
            if (shipped != null) File.WriteAllText(path, shipped);
        }
    }
}
