// Stand-in for the MonoTorrent engine: no peer or tracker can be reached here, so its swarm is a
// local folder, named by the environment variable TORRENT_SEED, holding the complete content laid
// out as a finished download.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace MonoTorrent.Client;

public enum TorrentState { Stopped, Downloading, Seeding, Error }

public class EngineSettings
{
    public string SavePath;
    public int ListenPort;
}

public class TorrentSettings { }

public class ClientEngine
{
    readonly TcpListener listener;

    public ClientEngine(EngineSettings settings) => listener = new TcpListener(IPAddress.Any, settings.ListenPort);

    // Listens on ListenPort until Dispose, and serves nobody.
    public void Register(TorrentManager manager) => listener.Start();

    public void Dispose() => listener.Stop();
}

public class TransferMonitor
{
    internal readonly Stopwatch Clock = new();
    public long DataBytesDownloaded { get; internal set; }
    public long DownloadSpeed => (long)(DataBytesDownloaded / Math.Max(Clock.Elapsed.TotalSeconds, 0.001));   // bytes a second
}

public class TorrentManager(Torrent torrent, string savePath, TorrentSettings settings)
{
    public Torrent Torrent => torrent;
    public string SavePath => savePath;
    public TorrentState State { get; private set; }
    public TransferMonitor Monitor { get; } = new();
    public double PartialProgress { get; private set; }   // 0 to 100

    public Task StartAsync()
    {
        State = TorrentState.Downloading;
        Task.Run(Download);
        return Task.CompletedTask;
    }

    // Reads each piece from the seed folder and writes it only when it matches its hash; a
    // piece that the folder lacks, or that fails its hash, is left out.
    void Download()
    {
        string seed = Environment.GetEnvironmentVariable("TORRENT_SEED");
        Monitor.Clock.Start();
        for (int i = 0; i < torrent.Pieces.Count; i++)
        {
            long offset = i * torrent.PieceLength;
            var piece = new byte[Math.Min(torrent.PieceLength, torrent.Size - offset)];
            try
            {
                Transfer(offset, piece, seed, false);
            }
            catch
            {
                continue;
            }
            if (!SHA1.HashData(piece).SequenceEqual(torrent.Pieces[i]))
                continue;
            Transfer(offset, piece, savePath, true);
            Monitor.DataBytesDownloaded += piece.Length;
            PartialProgress = 100.0 * Monitor.DataBytesDownloaded / torrent.Size;
        }
        Monitor.Clock.Stop();
        State = Monitor.DataBytesDownloaded == torrent.Size ? TorrentState.Seeding : TorrentState.Stopped;
    }

    // Reads the piece at offset from, or writes it to, the parts of the files under folder that it spans.
    void Transfer(long offset, byte[] piece, string folder, bool write)
    {
        foreach (var file in torrent.Files)
        {
            long from = Math.Max(offset, file.StartOffset), to = Math.Min(offset + piece.Length, file.StartOffset + file.Length);
            if (from >= to)
                continue;
            string path = Path.Combine(folder, file.Path);
            if (write)
                Directory.CreateDirectory(Path.GetDirectoryName(path));
            using var stream = write ? new FileStream(path, FileMode.OpenOrCreate) : File.OpenRead(path);
            stream.Position = from - file.StartOffset;
            if (write)
                stream.Write(piece, (int)(from - offset), (int)(to - from));
            else
                stream.ReadExactly(piece, (int)(from - offset), (int)(to - from));
        }
    }
}
