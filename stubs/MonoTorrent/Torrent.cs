// Stand-in for the MonoTorrent library, which NuGet does not serve here: only the members that
// src/ calls. Reading .torrent files (bencoding) is done for real.
using System.Text;

namespace MonoTorrent;

public class Torrent
{
    public string CreatedBy, Comment, PublisherUrl;
    public DateTime CreationDate;
    public long Size, PieceLength;
    public List<byte[]> Pieces = new();   // one SHA1 hash a piece
    public UrlList AnnounceUrls = new();
    public List<TorrentFile> Files = new();

    // Throws when the file is no bencoded torrent.
    public static Torrent Load(string path)
    {
        int at = 0;
        var root = (Dictionary<string, object>)Decode(File.ReadAllBytes(path), ref at);
        var info = (Dictionary<string, object>)root["info"];
        string name = Text(info, "name");
        var torrent = new Torrent
        {
            CreatedBy = Text(root, "created by"),
            CreationDate = DateTime.UnixEpoch.AddSeconds(root.TryGetValue("creation date", out var date) ? (long)date : 0),
            Comment = Text(root, "comment"),
            PublisherUrl = Text(root, "publisher-url"),
            PieceLength = (long)info["piece length"],
        };
        // Tiers are flattened into one list, unlike MonoTorrent, whose AnnounceUrls keeps one list
        // of URLs per tier.
        if (root.TryGetValue("announce-list", out var tiers))
            foreach (List<object> tier in (List<object>)tiers)
                torrent.AnnounceUrls.AddRange(tier.Select(Text));
        else if (root.ContainsKey("announce"))
            torrent.AnnounceUrls.Add(Text(root, "announce"));
        // Several files lie under a folder called "name".
        if (info.TryGetValue("files", out var files))
            foreach (Dictionary<string, object> file in (List<object>)files)
                torrent.Add(Path.Combine(((List<object>)file["path"]).Select(Text).Prepend(name).ToArray()), (long)file["length"]);
        else
            torrent.Add(name, (long)info["length"]);
        var pieces = (byte[])info["pieces"];
        for (int i = 0; i < pieces.Length; i += 20)
            torrent.Pieces.Add(pieces[i..(i + 20)]);
        return torrent;
    }

    void Add(string path, long length)
    {
        Files.Add(new TorrentFile { Path = path, Length = length, StartOffset = Size });
        Size += length;
    }

    static string Text(object bytes) => Encoding.UTF8.GetString((byte[])bytes);

    static string Text(Dictionary<string, object> dictionary, string key)
        => dictionary.TryGetValue(key, out var value) ? Text(value) : null;

    // i<number>e, <length>:<bytes>, l<items>e or d<keys and values>e.
    static object Decode(byte[] data, ref int at)
    {
        if (data[at] == 'l' || data[at] == 'd')
        {
            bool isDictionary = data[at++] == 'd';
            var items = new List<object>();
            while (data[at] != 'e')
                items.Add(Decode(data, ref at));
            at++;
            return isDictionary ? items.Chunk(2).ToDictionary(pair => Text(pair[0]), pair => pair[1]) : items;
        }
        bool isNumber = data[at] == 'i';
        int start = at, end = Array.IndexOf(data, (byte)(isNumber ? 'e' : ':'), at);
        at = end + 1;
        if (isNumber)
            return long.Parse(Encoding.ASCII.GetString(data, start + 1, end - start - 1));
        at += int.Parse(Encoding.ASCII.GetString(data, start, end - start));
        return data[(end + 1)..at];
    }
}

public class UrlList : List<string>
{
    public override string ToString() => string.Join(", ", this);
}

public class TorrentFile
{
    public string Path;
    public long Length;
    internal long StartOffset;   // where the file begins in the torrent's content

    public override string ToString() => $"{Path} ({Length} bytes)";
}
