/*
 * Checks that ArchiveSaveData writes each set as one comma-separated value in insertion order, and
 * that loading drops empty and non-numeric entries, with an empty value giving an empty set.
 */
using System.Linq;
using JebediahArchives;
using StandIn;
using Xunit;

public class BuildTests
{
    [Fact]
    public void ArchiveSetsSurviveSaveAndLoadAndDropStrayEntries()
    {
        Harness.NewGame();
        GameHost.LoadScene(GameScenes.SPACECENTER);
        var data = ArchiveSaveData.Instance;
        data.UnlockedJebFiles.UnionWith(new[] { 12, 3, 7 });
        data.UnlockedSearchHistory.Add(4);
        var node = new ConfigNode("SCENARIO");
        data.OnSave(node);
        Assert.Equal("12,3,7", node.GetValue("UnlockedJebFiles"));

        node.SetValue("UnlockedJebFiles", "3,,7,x,9");
        node.SetValue("UnlockedSearchHistory", "");
        data.OnLoad(node);
        Assert.Equal(new[] { 3, 7, 9 }, data.UnlockedJebFiles.OrderBy(x => x));
        Assert.Empty(data.UnlockedSearchHistory);
    }
}
