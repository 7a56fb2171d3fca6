/*
 * Reads one to three command-line arguments (torrent file, save path, listen port), builds a
 * MyTorrent and prints its metadata, then starts the download only if Enter is pressed.
 */
using System;
using MonoTorrent;
using MonoTorrent.Client;

namespace ConsoleTorrentClient
{
    class Program
    {
        static void Main(string[] args)
        {
            MyTorrent myTorrent=null;

            // The argument count selects the constructor; any other count prints an error and
            // leaves myTorrent null.
            switch (args.Length)
            {
                case 1:    
                    myTorrent = new MyTorrent(args[0]);
                    myTorrent.PreparingDownload();      
                    break;
                case 2:                    
                    myTorrent = new MyTorrent(args[0],args[1]);
                    myTorrent.PreparingDownload();
                    break;
                case 3:
                    myTorrent = new MyTorrent(args[0], args[1], int.Parse(args[2]));
                    myTorrent.PreparingDownload();
                    break;
                default:
                    Console.WriteLine("Input error\n");   
                    break;
            }
            // A key is read even after an input error; if myTorrent is null or the key is not
            // Enter, the process exits with code 0.
            if (Console.ReadKey().Key == ConsoleKey.Enter && myTorrent != null)
                myTorrent.StartDownload();
            else Environment.Exit(0);
            
             
        
        }
    }
}
