/*
 * Wraps a single MonoTorrent download for a console client. A constructor builds the ClientEngine
 * from a save path and listen port. PreparingDownload loads the .torrent file and prints its
 * metadata, and StartDownload registers a TorrentManager, starts it and polls its status until it
 * ends. StartDownload depends on PreparingDownload having run first, because it returns at once
 * while the loaded torrent is null. The engine, manager and port are static, so all instances
 * share them and the engine from the most recent constructor call is the one in use.
 */
using System;
using System.Threading;
using MonoTorrent;
using MonoTorrent.Client;

namespace ConsoleTorrentClient
{
    class MyTorrent
    {
        /// <summary>
        /// Only the one-argument constructor uses this; the other constructors take the save path
        /// from their caller.
        /// </summary>
        static string defaultDownloadPath = @"E:\Torent";
        static int _port;
        static ClientEngine _engine;
        static TorrentManager _manager;
        private Torrent torrent;
        public string torrentPath { get; set; }
        public string downloadPath { get; set; }
        TorrentSettings torrentSettings = new TorrentSettings();
        EngineSettings engineSettings = new EngineSettings();

        /// <summary>
        /// Uses listen port 31337 and the default save path; both go into engineSettings before the
        /// engine is built from it.
        /// </summary>
        public MyTorrent(string torrentPath)
        {
            this.torrentPath = torrentPath;
            _port = 31337;
            downloadPath = defaultDownloadPath;
            engineSettings.SavePath = downloadPath;
            engineSettings.ListenPort = _port;

            _engine = new ClientEngine(engineSettings);
        }
        public MyTorrent(string torrentPath, string downloadPath)
        {
            this.torrentPath = torrentPath;
            this.downloadPath = downloadPath;
            _port = 31337;
            engineSettings.SavePath = downloadPath;
            engineSettings.ListenPort = _port;

            _engine = new ClientEngine(engineSettings);
        }
        /// <summary>
        /// The port is passed straight into EngineSettings.ListenPort and also overwrites the
        /// shared static _port.
        /// </summary>
        public MyTorrent(string torrentPath, string downloadPath, int port)
        {
            this.torrentPath = torrentPath;
            this.downloadPath = downloadPath;
            _port = port;
            engineSettings.SavePath = downloadPath;
            engineSettings.ListenPort = _port;

            _engine = new ClientEngine(engineSettings);
        }
        public void PreparingDownload()
        {
            try
            {
                // If loading or decoding throws, the engine is disposed and torrent stays null, so
                // a later StartDownload does nothing.
                torrent = Torrent.Load(torrentPath);
            }
            catch
            {
                Console.Write("Decoding error\n");
                _engine.Dispose();
                return;
            }
            // The closing prompt matches the Enter key that Program.Main reads next.
            Console.WriteLine(
               "\nCreated by: " + torrent.CreatedBy + "\n" +
               $"CreationDate: {torrent.CreationDate}\n" +
               "Comment: " + torrent.Comment + "\nPublisher Url: "
               + torrent.PublisherUrl + "\n" +
               $"Size: {torrent.Size}\n" +
               $"Piece length: {torrent.PieceLength}\n" +
               $"Piece count: {torrent.Pieces.Count}\n" +
               $"Announce Urls: {torrent.AnnounceUrls}\n\n" +
               "Press <Enter> to continue...\n");
        }
        public void StartDownload()
        {
            if (torrent == null)
                return;

            // The manager saves files under downloadPath using torrentSettings, and it is
            // registered with the engine before it is started.
            _manager = new TorrentManager(torrent, downloadPath, torrentSettings);
            _engine.Register(_manager);
            foreach (TorrentFile file in _manager.Torrent.Files)
                Console.WriteLine(file); 

            Console.WriteLine("\nStart Downloading...\n");
            // Blocks until the start call completes.
            _manager.StartAsync().Wait();

            bool loading = true;
           
            while (loading)
            {
                // The state is read before printing, so one last status line is written after the
                // manager reports Stopped, Seeding (the download is complete) or Error.
                if (_manager.State is TorrentState.Stopped or TorrentState.Seeding or TorrentState.Error)
                    loading = false;

                // The leading carriage return makes each status overwrite the previous one;
                // PartialProgress is cast to int, so 57.9 shows as 57.
                Console.Write($"\r" +
                    $"\tSpeed: {_manager.Monitor.DownloadSpeed}\t|" +
                    $"\tDownload [{_manager.Monitor.DataBytesDownloaded}]\t|"+
                    $"\tProgress: [{(int)_manager.PartialProgress}%]"
                    );


                // Polls the status twice a second.
                Thread.Sleep(500);
            }

            Console.WriteLine("\n\nDownolad succseful\nTo path: " + _manager.SavePath + "\n");


        }
    }
}
