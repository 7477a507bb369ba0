/*
 * Returns 2 when the argument count is wrong and 1 when no server has the given UDN. Otherwise it
 * subscribes to the aggregation's events before starting it, then blocks on a reset event that the
 * completion handler sets, so Main returns 0 only after that event fires.
 */
namespace LibraryExample
{
    using System;
    using System.Threading;
    using DMCStack.Common;
    using DMCStack.MediaServer;
    using DMCStack.MediaServerAggregation;

    /// <summary>
    /// Finds a media server by its UDN and aggregates its library, printing each item as it is
    /// added and when the aggregation completes.
    /// </summary>
    internal class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono LibraryExample.exe <server UDN>");
                return 2;
            }

            Server server = new ServerManager().FindByUDN(args[0]);
            if (server == null)
            {
                Console.Error.WriteLine("No server {0} found.", args[0]);
                return 1;
            }

            ManualResetEvent completed = new ManualResetEvent(false);
            LibraryAggregation aggregation = new LibraryAggregation();
            // Each line shows the kind, then the title left-aligned in at least 24 columns (longer
            // titles are not cut), then the library path, or the storage path when the library
            // path is null.
            aggregation.ItemAdded += (sender, e) =>
                Console.WriteLine("{0,-6} {1,-24} {2}", Kind(e.NewItem), e.NewItem.Title, e.NewItem.LibraryPath ?? e.NewItem.StoragePath);
            aggregation.AggregationCompleted += s =>
            {
                Console.WriteLine("Aggregation of {0} completed.", s.Name);
                completed.Set();
            };

            Console.WriteLine("Aggregating {0} at {1}", server.Name, server.IPAddress);
            aggregation.StartAggregation(server);
            completed.WaitOne();
            return 0;
        }

        /// <summary>
        /// The checks run in the order music, video, photo, so an item flagged as more than one
        /// kind gets the first that matches, and an item with no flag gives "other".
        /// </summary>
        private static string Kind(LibraryContainer item)
        {
            if (item.IsMusicItem)
                return "music";
            if (item.IsVideoItem)
                return "video";
            if (item.IsPhotoItem)
                return "photo";
            return "other";
        }
    }
}
