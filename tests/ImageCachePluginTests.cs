/*
 * These tests drive the image-cache plug-in against a local HTTP server that is started once for
 * the class and shared by all tests, and each test works in its own new temporary folder.
 * Downloads finish on the plug-in's own tasks, so the tests poll with Wait until a cached path or
 * the saved info file shows the expected state. A shared request counter lets Add hold back the
 * next call until a download has reached the server, which keeps the calls in order. Cached images
 * are checked as numbered slot files such as 0.jpg.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Tizen.TV.Service.ImageCachePlugin;
using Xunit;

public class ImageCachePluginTests : IDisposable
{
    // The server answers /a.jpg ... /j.jpg with 1000 bytes and /big.jpg with 3000; anything else is 404.
    static readonly string[] Names = "abcdefghij".Select(c => c.ToString()).ToArray();
    /// <summary>
    /// Static initializers run in the order they are written, so Sizes must stay above Server:
    /// StartServer adds /big.jpg to it and would find it null otherwise.
    /// </summary>
    static readonly Dictionary<string, int> Sizes = Names.ToDictionary(n => "/" + n + ".jpg", n => 1000);
    static readonly string Server = StartServer();
    /// <summary>
    /// The server thread increments this with Interlocked, and tests compare it with an earlier
    /// reading, never with a fixed count.
    /// </summary>
    static int requests;
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own folder, and Dispose
    /// deletes it.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    static string StartServer()
    {
        Sizes["/big.jpg"] = 3000;
        // Binding port 0 lets the system choose a free port. The probe is stopped so that
        // HttpListener can take the same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string prefix = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        // The server is a background thread so it does not keep the test process alive. It serves
        // one request at a time.
        new Thread(() =>
        {
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                Interlocked.Increment(ref requests);
                string path = context.Request.Url.AbsolutePath;
                // Any path not in Sizes gets a 404 with an empty body, which is how the tests
                // cause a failed download.
                if (Sizes.ContainsKey(path))
                    context.Response.OutputStream.Write(Body(path));
                else
                    context.Response.StatusCode = 404;
                context.Response.Close();
            }
        }) { IsBackground = true }.Start();
        return prefix;
    }

    /// <summary>
    /// The body repeats the character after the slash, so "/a.jpg" gives 1000 bytes of 'a' and
    /// different images are easy to tell apart.
    /// </summary>
    static byte[] Body(string path) => Enumerable.Repeat((byte)path[1], Sizes[path]).ToArray();

    static string Url(string name) => Server + name + ".jpg";

    /// <summary>
    /// This throws if the info file does not exist yet, so only call it after InitEnv has
    /// succeeded.
    /// </summary>
    string Info => File.ReadAllText(dir + "/CacheInfo.data");

    public void Dispose() => Directory.Delete(dir, true);

    ImageCachePlugin NewPlugin(int single = 1024, int total = 1024, int count = 50)
    {
        var plugin = new ImageCachePlugin();
        Assert.True(plugin.InitEnv(dir, single, total, count));
        return plugin;
    }

    // Starts AddImage and waits until its download reaches the server: its task holds the lock
    // by then, so the plug-in handles the next call after it.
    static void Add(ImageCachePlugin plugin, string name, bool save = false)
    {
        int before = requests;
        plugin.AddImage(Url(name), save);
        Wait(() => requests > before);
    }

    static void Wait(Func<bool> done)
    {
        // This polls up to 200 times, 50 ms apart, which is about ten seconds. The last Assert
        // then fails the test if the state never arrived.
        for (int i = 0; i < 200 && !done(); i++)
            Thread.Sleep(50);
        Assert.True(done());
    }

    void Cached(ImageCachePlugin plugin, string name, string file) =>
        Wait(() => plugin.GetCachedImagePath(Url(name)) == dir + "/" + file);

    [Fact]
    public void InitEnvRefusesAnEmptyFolderAndCreatesAMissingOne()
    {
        // An empty folder name is refused. NewPlugin then checks that a missing folder is created
        // and that the new info file is empty.
        Assert.False(new ImageCachePlugin().InitEnv(""));
        NewPlugin();
        Assert.Equal("", Info);
    }

    [Fact]
    public void AddImageCachesTheImageAndSaves()
    {
        var plugin = NewPlugin();
        plugin.AddImage(Url("a"), true);
        // SAFEEND at the end of the file shows that the info was written in full.
        Wait(() => Info.EndsWith("SAFEEND"));
        Assert.Equal(dir + "/0.jpg", plugin.GetCachedImagePath(Url("a")));
        Assert.Equal(Body("/a.jpg"), File.ReadAllBytes(dir + "/0.jpg"));
        Assert.Contains(Url("a"), Info);
    }

    [Fact]
    public void AddImageListFillsSuccessiveSlots()
    {
        var plugin = NewPlugin();
        plugin.AddImageList(new List<string> { Url("a"), Url("b"), Url("c") }, false);
        Cached(plugin, "c", "2.jpg");
        Assert.Equal(dir + "/0.jpg", plugin.GetCachedImagePath(Url("a")));
        Assert.Equal(dir + "/1.jpg", plugin.GetCachedImagePath(Url("b")));
    }

    [Fact]
    public void SaveCacheInfoWaitsForPendingImages()
    {
        var plugin = NewPlugin();
        int before = requests;
        // Waiting for the first request means SaveCacheInfo is called while downloads are still
        // queued. The info must still list the last URL, j.
        plugin.AddImageList(Names.Select(Url).ToList(), false);
        Wait(() => requests > before);
        plugin.SaveCacheInfo();
        Wait(() => Info.EndsWith("SAFEEND"));
        Assert.Contains(Url("j"), Info);
        plugin.AddImage(Url("big"), false);
        plugin.SaveCacheInfo();
        Wait(() => Info.Contains(Url("big")));
    }

    [Fact]
    public void GetCachedImagePathGivesTheUrlWhenNotCachedOrFileGone()
    {
        var plugin = NewPlugin();
        Assert.Equal(Url("b"), plugin.GetCachedImagePath(Url("b")));
        plugin.AddImage(Url("a"), false);
        Cached(plugin, "a", "0.jpg");
        File.Delete(dir + "/0.jpg");
        Assert.Equal(Url("a"), plugin.GetCachedImagePath(Url("a")));
    }

    [Fact]
    public void ClearAllDeletesEveryImageAndStartsAtSlotZero()
    {
        var plugin = NewPlugin();
        plugin.AddImageList(new List<string> { Url("a"), Url("b") }, false);
        Cached(plugin, "b", "1.jpg");
        plugin.ClearAll();
        Wait(() => plugin.GetCachedImagePath(Url("a")) == Url("a"));
        Assert.Equal(Url("b"), plugin.GetCachedImagePath(Url("b")));
        Assert.False(File.Exists(dir + "/0.jpg") || File.Exists(dir + "/1.jpg"));
        plugin.AddImage(Url("c"), false);
        Cached(plugin, "c", "0.jpg");
    }

    [Fact]
    public void InitEnvRestoresOnlyASavedCacheWithTheSameLimits()
    {
        NewPlugin().AddImage(Url("a"), true);
        Wait(() => Info.EndsWith("SAFEEND"));
        string saved = Info;
        Assert.Equal(dir + "/0.jpg", NewPlugin().GetCachedImagePath(Url("a")));
        Assert.Equal(saved, Info);
        // A different count limit makes InitEnv discard the saved cache and empty the info file.
        NewPlugin(count: 10);
        Assert.Equal("", Info);
        // Without the SAFEEND marker the saved info is treated as incomplete, so nothing is
        // restored.
        File.WriteAllText(dir + "/CacheInfo.data", saved.Replace("SAFEEND", ""));
        Assert.Equal(Url("a"), NewPlugin().GetCachedImagePath(Url("a")));
    }

    [Fact]
    public void InitEnvWithFilePostfixNamesTheSlotFiles()
    {
        var png = new ImageCachePlugin();
        // With ".png", slots are named 0.png in the subfolder. An empty postfix falls back to
        // .jpg, as the second plug-in shows.
        Assert.True(png.InitEnvWithFilePostfix(dir + "/png", ImagePostFix: ".png"));
        png.AddImage(Url("a"), false);
        Wait(() => png.GetCachedImagePath(Url("a")) == dir + "/png/0.png");
        var plain = new ImageCachePlugin();
        Assert.True(plain.InitEnvWithFilePostfix(dir, ImagePostFix: ""));
        plain.AddImage(Url("a"), false);
        Cached(plain, "a", "0.jpg");
    }

    [Fact]
    public void AnImageOverTheSingleLimitOrAFailedDownloadTakesNoSlot()
    {
        // With a single limit of 1, the 3000-byte big.jpg is too large. Neither it nor the 404
        // download takes a slot, so a still lands in slot 0.
        var plugin = NewPlugin(single: 1);
        plugin.AddImage(Url("big"), true);
        Wait(() => Info.EndsWith("SAFEEND"));
        Assert.False(File.Exists(dir + "/0.jpg"));
        Add(plugin, "missing");
        plugin.AddImage(Url("a"), false);
        Cached(plugin, "a", "0.jpg");
        Assert.Equal(Url("big"), plugin.GetCachedImagePath(Url("big")));
    }

    [Fact]
    public void AnImageAddedAgainMovesToTheNextSlot()
    {
        var plugin = NewPlugin();
        plugin.AddImage(Url("a"), false);
        Cached(plugin, "a", "0.jpg");
        plugin.AddImage(Url("a"), false);
        Cached(plugin, "a", "1.jpg");
        Assert.False(File.Exists(dir + "/0.jpg"));
    }

    [Fact]
    public void SlotsWrapAtTheCountLimitAndDropTheUrlThatHeldTheSlot()
    {
        // With two slots, a goes to 0 and b to 1, then c wraps to 0 and drops a. Later d takes
        // slot 1 and drops b, and e takes slot 0 and drops c.
        var plugin = NewPlugin(count: 2);
        Add(plugin, "a");
        Add(plugin, "b");
        plugin.AddImage(Url("c"), false);
        Cached(plugin, "c", "0.jpg");
        Assert.Equal(Url("a"), plugin.GetCachedImagePath(Url("a")));
        Assert.Equal(dir + "/1.jpg", plugin.GetCachedImagePath(Url("b")));
        plugin.AddImageList(new List<string> { Url("d"), Url("e") }, false);
        Cached(plugin, "e", "0.jpg");
        Assert.Equal(Url("b"), plugin.GetCachedImagePath(Url("b")));
        Assert.Equal(Url("c"), plugin.GetCachedImagePath(Url("c")));
    }

    [Theory]
    [InlineData(4, 2, 1)] // four images one by one over 2 KB: at least one goes
    [InlineData(10, 8, 2)] // ten images as a list over 8 KB: a fifth goes
    public void OverTheFolderLimitTheOldestFifthIsDeleted(int images, int totalLimit, int deleted)
    {
        var plugin = NewPlugin(total: totalLimit);
        List<string> names = Names.Take(images).ToList();
        // Small cases add one image at a time and save only with the last one. Larger cases go
        // through AddImageList.
        if (images < 5)
            names.ForEach(name => Add(plugin, name, name == names[^1]));
        else
            plugin.AddImageList(names.Select(Url).ToList(), true);
        Wait(() => Info.EndsWith("SAFEEND"));
        for (int i = 0; i < images; i++)
            Assert.Equal(i < deleted ? Url(names[i]) : dir + "/" + i + ".jpg", plugin.GetCachedImagePath(Url(names[i])));
        Assert.DoesNotContain(Url(names[deleted - 1]), Info);
    }

    [Fact]
    public void OverTheFolderLimitWithFewerSlotFilesThanToDeleteTheCacheGoesOn()
    {
        var plugin = NewPlugin(total: 1);
        // The query strings make twelve distinct URLs for the same body. Deleting every slot file
        // then leaves fewer files than the cleanup expects to remove, and the cache must still
        // accept big.jpg and clear to an empty hashDict.
        plugin.AddImageList(Enumerable.Range(0, 12).Select(i => Url("a") + "?" + i).ToList(), true);
        Wait(() => Info.EndsWith("SAFEEND"));
        foreach (string file in Directory.GetFiles(dir, "*.jpg"))
            File.Delete(file);
        plugin.AddImage(Url("big"), false);
        plugin.ClearAll();
        Wait(() => Info.Contains("\"hashDict\":{}"));
    }

    [Fact]
    public void AddImageListSkipsCachedUrls()
    {
        var plugin = NewPlugin();
        plugin.AddImage(Url("a"), false);
        Cached(plugin, "a", "0.jpg");
        // a is already cached, so only b is downloaded. b takes slot 1 and a stays in slot 0.
        plugin.AddImageList(new List<string> { Url("a"), Url("b") }, false);
        Cached(plugin, "b", "1.jpg");
        Assert.Equal(dir + "/0.jpg", plugin.GetCachedImagePath(Url("a")));
    }
}
