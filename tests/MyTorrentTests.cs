/*
 * Drives MyTorrent against the MonoTorrent stubs, checking what it prints and the files it writes.
 * Each test has its own temporary folder and captured console. MakeTorrent builds the shared
 * two-file torrent. The download test points TORRENT_SEED at a folder laid out like the finished
 * content.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using ConsoleTorrentClient;
using Xunit;

// Through MyTorrent as Program uses it: PreparingDownload, then StartDownload on Enter.
public class MyTorrentTests
{
    readonly string dir = Directory.CreateTempSubdirectory().FullName;
    readonly StringWriter output = new();

    /// <summary>
    /// xUnit builds a new instance for each test, so every test redirects Console to its own fresh
    /// writer and temp folder.
    /// </summary>
    public MyTorrentTests() => Console.SetOut(output);

    // c/a.txt "hello " and c/b.txt "world", in 4-byte pieces, one crossing from a.txt to b.txt.
    string MakeTorrent()
    {
        // "hello world" splits into "hell", "o wo" and "rld". Latin1 turns each 20-byte SHA1 hash
        // into 20 chars, giving the 60 chars that "6:pieces60:" announces.
        string path = Path.Combine(dir, "t.torrent"), pieces = string.Concat("hello world".Chunk(4).Select(piece => Encoding.Latin1.GetString(SHA1.HashData(Encoding.ASCII.GetBytes(piece)))));
        // Written as Latin1 so the hash bytes survive unchanged. Creation date 86400 is one day
        // after the epoch. Lengths 6 and 5 make Size 11, which is three 4-byte pieces.
        File.WriteAllText(path, "d13:announce-listll14:http://trackeree7:comment2:hi10:created by4:test13:creation datei86400e13:publisher-url9:http://pu4:infod5:filesld6:lengthi6e4:pathl5:a.txteed6:lengthi5e4:pathl5:b.txteee4:name1:c12:piece lengthi4e6:pieces60:" + pieces + "ee", Encoding.Latin1);
        return path;
    }

    [Fact]
    public void PreparingDownloadPrintsTheDetails()
    {
        new MyTorrent(MakeTorrent()).PreparingDownload();
        Assert.Contains($"Created by: test\nCreationDate: {DateTime.UnixEpoch.AddDays(1)}\nComment: hi\nPublisher Url: http://pu\nSize: 11\nPiece length: 4\nPiece count: 3\nAnnounce Urls: http://tracker\n", output.ToString());
    }

    [Fact]
    public void AFileThatIsNoTorrentPrintsDecodingErrorAndDownloadsNothing()
    {
        File.WriteAllText(Path.Combine(dir, "x"), "no torrent");
        var myTorrent = new MyTorrent(Path.Combine(dir, "x"));
        myTorrent.PreparingDownload();
        myTorrent.StartDownload();
        // Equal, not Contains: after the failed load, StartDownload must print nothing more.
        Assert.Equal("Decoding error\n", output.ToString());
    }

    [Fact]
    public void StartDownloadFetchesTheSeedIntoTheChosenFolderListeningOnTheChosenPort()
    {
        string seed = Path.Combine(dir, "seed"), target = Path.Combine(dir, "down");
        Directory.CreateDirectory(Path.Combine(seed, "c"));
        File.WriteAllText(Path.Combine(seed, "c", "a.txt"), "hello ");
        File.WriteAllText(Path.Combine(seed, "c", "b.txt"), "world");
        // Process-wide, and the seed keeps the "c" folder named by the torrent's name.
        Environment.SetEnvironmentVariable("TORRENT_SEED", seed);
        // Port 0 makes the system pick a free port, which is released so MyTorrent can bind it.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();

        var myTorrent = new MyTorrent(MakeTorrent(), target, port);
        myTorrent.PreparingDownload();
        Assert.True(Task.Run(myTorrent.StartDownload).Wait(9000));   // returns once the manager seeds

        foreach (string file in new[] { "a.txt", "b.txt" })
            Assert.Equal(File.ReadAllBytes(Path.Combine(seed, "c", file)), File.ReadAllBytes(Path.Combine(target, "c", file)));
        Assert.EndsWith("Progress: [100%]\n\nDownolad succseful\nTo path: " + target + "\n\n", output.ToString());
        // Connect throws unless something still listens on the port after StartDownload has
        // returned.
        new TcpClient().Connect(IPAddress.Loopback, port);
    }
}
