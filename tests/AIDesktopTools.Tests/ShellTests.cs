/*
 * Checks how CloudHistoryClassifier reads remote addresses and history records, and how
 * Img2DescHistoryStore caps its list and raises change events.
 */
using AIDesktopTools.Utils;
using Xunit;

namespace AIDesktopTools.Tests;

public class ShellTests
{
    [Fact]
    public void CloudHistoryClassifierSortsRecords()
    {
        // Surrounding whitespace is trimmed and the case of the path is kept.
        Assert.True(CloudHistoryClassifier.TryGetRemoteMediaUri(" https://cdn.example/v/a.MP4?sig=1 ", out var uri));
        Assert.Equal("https://cdn.example/v/a.MP4?sig=1", uri.AbsoluteUri);
        // An https address passes; an ftp address, a rooted local path and an empty string all
        // fail.
        Assert.False(CloudHistoryClassifier.TryGetRemoteMediaUri("ftp://cdn.example/a.mp4", out _));
        Assert.False(CloudHistoryClassifier.TryGetRemoteMediaUri("/local/a.mp4", out _));
        Assert.False(CloudHistoryClassifier.TryGetRemoteMediaUri("", out _));

        // The extension comes from the path, lower-cased, never from the query string; with none,
        // the given fallback is returned.
        Assert.Equal(".mp4", CloudHistoryClassifier.GetRemoteExtension("https://cdn.example/v/a.MP4?x=.png", ".bin"));
        Assert.Equal(".bin", CloudHistoryClassifier.GetRemoteExtension("https://cdn.example/v/stream", ".bin"));

        // A video extension wins over a non-video gen_type, and with no extension a video gen_type
        // decides.
        Assert.True(CloudHistoryClassifier.IsVideoRecord("https://cdn.example/v/a.webm", "NanoBananaProAPI"));
        Assert.True(CloudHistoryClassifier.IsVideoRecord("https://cdn.example/v/get?id=1", "ReplicateImg2VideoAPI"));
        Assert.False(CloudHistoryClassifier.IsVideoRecord("https://cdn.example/i/a.jpg", "NanoBananaProAPI"));
    }

    [Fact]
    public void Img2DescHistoryKeepsNewestFirstUpToMax()
    {
        int changes = 0;
        Img2DescHistoryStore.HistoryChanged += () => changes++;
        for (int i = 1; i <= Img2DescHistoryStore.MaxCount + 1; i++)
        {
            // The first item has no image; it is the one pushed out once MaxCount + 1 items are
            // added.
            Img2DescHistoryStore.AddHistory("desc " + i, i == 1 ? null : "in.png");
        }

        var items = Img2DescHistoryStore.GetHistoryItems();
        Assert.Equal(Img2DescHistoryStore.MaxCount, items.Count);
        Assert.Equal("desc " + (Img2DescHistoryStore.MaxCount + 1), items[0].Content);
        Assert.Equal("in.png", items[0].ImagePath);
        Assert.DoesNotContain(items, x => x.Content == "desc 1");
        // One event per add, including the add that pushed out the oldest item.
        Assert.Equal(Img2DescHistoryStore.MaxCount + 1, changes);
    }
}
