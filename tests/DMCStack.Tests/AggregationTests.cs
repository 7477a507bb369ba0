/*
 * Checks LibraryAggregation against StandInServer devices. Each test starts a device under its own
 * UDN and hands it to discovery with TestEnvironment.UseDevices. It then resolves the Server
 * through ServerManager and drives the aggregation through a Recorder, which logs added items and
 * events under one lock. Completion is detected by polling the Recorder's event list, because the
 * aggregation reports from its own worker. Cache files are found by a file-name prefix built from
 * the UDN, so each test's distinct UDN keeps its cache files apart from the others'.
 */
namespace DMCStack.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using DMCStack.Common;
    using DMCStack.MediaServer;
    using DMCStack.MediaServerAggregation;
    using DMCStack.Utils;
    using Xunit;

    /// <summary>
    /// xUnit runs tests that share a collection name one after another, not in parallel.
    /// DiscoveryTests uses the same name, which matters because ClearAll empties the whole cache
    /// folder.
    /// </summary>
    [Collection("DMCStack")]
    public class AggregationTests
    {
        [Fact]
        public void AggregatesTheLibraryByTheBrowseRulesAndCachesIt()
        {
            const string Udn = "uuid:11111111-2222-3333-4444-0000000000a1";
            using (var device = new StandInServer(Udn, TestEnvironment.Library))
            {
                TestEnvironment.UseDevices(device);
                Server server = new ServerManager().FindByUDN(Udn);
                var recorder = new Recorder(new LibraryAggregation());

                recorder.Aggregate(server);

                // These ids give the order in which ItemAdded fired. The fourth item, albumsong,
                // is checked below for its own title, storage path and rating.
                Assert.Equal(new[] { "song", "clip", "photo", "albumsong" }, recorder.Added.Select(i => i.Id));
                LibraryContainer song = recorder.Added[0], clip = recorder.Added[1], photo = recorder.Added[2], reference = recorder.Added[3];
                // The song has a library path and no storage path, and the photo the reverse. The
                // clip is checked only for its library path.
                Assert.True(song.IsMusicItem);
                Assert.Equal("\\Music\\Rock", song.LibraryPath);
                Assert.Null(song.StoragePath);
                Assert.Equal("3", song.Rating);
                Assert.True(clip.IsVideoItem);
                Assert.Equal("\\Videos", clip.LibraryPath);
                Assert.True(photo.IsPhotoItem);
                Assert.Equal("\\Folders", photo.StoragePath);
                Assert.Null(photo.LibraryPath);
                Assert.Equal("Second Song", reference.Title);
                Assert.Equal("\\Folders", reference.StoragePath);
                Assert.Equal("4", reference.Rating);
                // Completion of the server is reported before OneAggregationUpdated, and one run
                // writes exactly one cache file for the UDN.
                Assert.Equal(new[] { "completed " + Udn, "updated" }, recorder.Events);
                Assert.Single(CacheFiles(Udn));
            }
        }

        [Fact]
        public void AnExclusionSettingEndingInASemicolonExcludesOnlyItsClasses()
        {
            const string Udn = "uuid:11111111-2222-3333-4444-0000000000a7";
            using (var device = new StandInServer(Udn, TestEnvironment.Library))
            {
                TestEnvironment.UseDevices(device);
                // Appending ";" gives the setting an empty last entry, as in "A;B;". Getting all
                // four items back shows that the empty entry excludes nothing, while the named
                // classes keep their effect.
                var aggregation = new LibraryAggregation { ExcludeClassString = UserSettings.Instance.ExcludingClassesFromAggregation + ";" };
                var recorder = new Recorder(aggregation);

                recorder.Aggregate(new ServerManager().FindByUDN(Udn));

                Assert.Equal(new[] { "song", "clip", "photo", "albumsong" }, recorder.Added.Select(i => i.Id));
            }
        }

        [Fact]
        public void LoadsTheCacheInsteadOfBrowsingUntilItExpires()
        {
            const string Udn = "uuid:11111111-2222-3333-4444-0000000000a2";
            using (var device = new StandInServer(Udn, TestEnvironment.Library))
            {
                TestEnvironment.UseDevices(device);
                new Recorder(new LibraryAggregation()).Aggregate(new ServerManager().FindByUDN(Udn));
            }
            // The first run's device is already disposed here, so this file is all that remains of
            // it.
            string cacheFile = CacheFiles(Udn).Single();

            // Renaming ">Clip<" to ">Changed Clip<" makes a fresh browse visible: while the cache
            // is valid, the titles must still read "Clip".
            using (var changed = new StandInServer(Udn, TestEnvironment.Library.Replace(">Clip<", ">Changed Clip<")))
            {
                TestEnvironment.UseDevices(changed);
                var cached = new Recorder(new LibraryAggregation());
                cached.Aggregate(new ServerManager().FindByUDN(Udn));

                Assert.Equal(new[] { "First Song", "Clip", "Photo", "Second Song" }, cached.Added.Select(i => i.Title));
                Assert.Equal("\\Videos", cached.Added[1].LibraryPath);
                Assert.Equal("4", cached.Added[3].Rating);
                // The cached run neither adds a second cache file nor renames the existing one.
                Assert.Equal(new[] { cacheFile }, CacheFiles(Udn));

                // Moving the write time one day beyond the limit forces expiry. For example, with
                // ExpirationDaysOfCache 7 the file appears 8 days old.
                File.SetLastWriteTime(cacheFile, DateTime.Now.AddDays(-UserSettings.Instance.ExpirationDaysOfCache - 1));
                var browsed = new Recorder(new LibraryAggregation());
                browsed.Aggregate(new ServerManager().FindByUDN(Udn));

                // The expired cache is ignored, so the device is browsed again and its changed
                // title appears.
                Assert.Equal("Changed Clip", browsed.Added[1].Title);
                // A write time within the last day shows the cache file was written anew by this
                // browse.
                Assert.True(File.GetLastWriteTime(CacheFiles(Udn).Single()) > DateTime.Now.AddDays(-1));
            }
        }

        [Fact]
        public void ClearServerAndClearAllRemoveItemsAndCacheFiles()
        {
            const string Udn = "uuid:11111111-2222-3333-4444-0000000000a3";
            using (var device = new StandInServer(Udn, TestEnvironment.Library))
            {
                TestEnvironment.UseDevices(device);
                Server server = new ServerManager().FindByUDN(Udn);
                var recorder = new Recorder(new LibraryAggregation());
                recorder.Aggregate(server);

                // ClearServer must raise ServerItemCleared and leave no cache file for this UDN.
                recorder.Aggregation.ClearServer(server, true);

                Assert.Contains("server cleared", recorder.Events);
                Assert.Empty(CacheFiles(Udn));

                // The aggregation is run again so that a cache file exists for ClearAll to delete.
                recorder.Aggregate(server);
                Assert.Single(CacheFiles(Udn));
                recorder.Aggregation.ClearAll(true);

                Assert.Contains("all cleared", recorder.Events);
                // ClearAll is checked against the whole cache folder, not only this UDN's files.
                Assert.Empty(Directory.GetFiles(LibraryAggregation.CacheFolder));
            }
        }

        [Fact]
        public void ASecondServerWaitsForTheFirstAndThenRuns()
        {
            using (var first = new StandInServer("uuid:11111111-2222-3333-4444-0000000000a4", TestEnvironment.Library))
            using (var second = new StandInServer("uuid:11111111-2222-3333-4444-0000000000a5", TestEnvironment.Library))
            {
                TestEnvironment.UseDevices(first, second);
                var manager = new ServerManager();
                Server firstServer = manager.FindByUDN(first.Udn), secondServer = manager.FindByUDN(second.Udn);
                var recorder = new Recorder(new LibraryAggregation());

                // The second start comes while the first server is still being browsed, so it is
                // queued instead of run.
                recorder.Aggregation.StartAggregation(firstServer);
                recorder.Aggregation.StartAggregation(secondServer);

                Assert.True(recorder.Aggregation.IsProcessing(firstServer));
                Assert.True(recorder.Aggregation.IsWaitingUpdate(secondServer));
                Assert.False(recorder.Aggregation.IsProcessing(secondServer));
                // IsProcessing with no argument is true while any server is being aggregated.
                Assert.True(recorder.Aggregation.IsProcessing());
                recorder.WaitFor("completed " + second.Udn);
                // The second server's events come only after the first server's completion and
                // update. The 8 items are 4 from each server, because both serve the same library.
                Assert.Equal(new[] { "completed " + first.Udn, "updated", "completed " + second.Udn, "updated" }, recorder.Events);
                Assert.Equal(8, recorder.Added.Count);
                Assert.False(recorder.Aggregation.IsWaitingUpdate(secondServer));
            }
        }

        [Fact]
        public void StopAggregationStopsARunningBrowse()
        {
            const string Udn = "uuid:11111111-2222-3333-4444-0000000000a6";
            // 300 folders with one song each, plus the root, give 601 objects. The browse needs
            // many requests, so it can be stopped partway through.
            var content = new StringBuilder("<DIDL-Lite xmlns=\"urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\" xmlns:upnp=\"urn:schemas-upnp-org:metadata-1-0/upnp/\">");
            content.Append("<container id=\"0\" parentID=\"-1\"><dc:title>Root</dc:title><upnp:class>object.container</upnp:class></container>");
            for (int i = 0; i < 300; i++)
            {
                content.AppendFormat("<container id=\"f{0}\" parentID=\"0\"><dc:title>Folder {0}</dc:title><upnp:class>object.container</upnp:class></container>", i);
                content.AppendFormat("<item id=\"i{0}\" parentID=\"f{0}\"><dc:title>Song {0}</dc:title><upnp:class>object.item.audioItem</upnp:class></item>", i);
            }
            content.Append("</DIDL-Lite>");
            using (var device = new StandInServer(Udn, content.ToString()))
            {
                TestEnvironment.UseDevices(device);
                Server server = new ServerManager().FindByUDN(Udn);
                var recorder = new Recorder(new LibraryAggregation());
                recorder.Aggregation.StartAggregation(server);
                // Waiting up to 10 seconds for the first ItemAdded ensures that the browse is
                // running before it is stopped.
                Assert.True(recorder.FirstItem.Wait(10000));

                recorder.Aggregation.StopAggregation(server, false);

                Assert.False(recorder.Aggregation.IsProcessing(server));
                // The pause gives a worker that kept going 500 ms in which to report. No
                // completion or update event may appear.
                Thread.Sleep(500);
                Assert.Empty(recorder.Events);
                // At least one song and fewer than all 300 were added, so the browse was cut
                // short.
                Assert.InRange(recorder.Added.Count, 1, 299);
                // A stopped browse writes no cache file.
                Assert.Empty(CacheFiles(Udn));
            }
        }

        /// <summary>
        /// The UDN has its file-name-invalid characters replaced by "-" and is matched as a prefix
        /// before "_" and any suffix ending in ".xml".
        /// </summary>
        private static string[] CacheFiles(string udn)
        {
            return Directory.GetFiles(LibraryAggregation.CacheFolder, Helper.ReplaceInvalidFileNameChars(udn, "-") + "_*.xml");
        }

        /// <summary>
        /// Records what an aggregation reports, in order.
        /// </summary>
        private class Recorder
        {
            public readonly List<LibraryContainer> Added = new List<LibraryContainer>();
            public readonly List<string> Events = new List<string>();
            public readonly ManualResetEventSlim FirstItem = new ManualResetEventSlim();

            public Recorder(LibraryAggregation aggregation)
            {
                this.Aggregation = aggregation;
                aggregation.ItemAdded += (s, e) =>
                {
                    lock (this.Events)
                        this.Added.Add(e.NewItem);
                    this.FirstItem.Set();
                };
                aggregation.AggregationCompleted += server => this.Record("completed " + server.UniqueDeviceName);
                aggregation.OneAggregationUpdated += (s, e) => this.Record("updated");
                aggregation.ServerItemCleared += (s, e) => this.Record("server cleared");
                aggregation.AllItemCleared += (s, e) => this.Record("all cleared");
            }

            public LibraryAggregation Aggregation { get; private set; }

            /// <summary>
            /// The count of "updated" is taken first, so a run by an earlier call on the same
            /// Recorder is not mistaken for this one. The method polls up to 400 × 50 ms, that is
            /// 20 seconds, for a new "updated" event, and then up to 5 seconds for the worker to
            /// leave the running list.
            /// </summary>
            public void Aggregate(Server server)
            {
                int updates = this.Count("updated");
                this.Aggregation.StartAggregation(server);
                for (int i = 0; i < 400 && this.Count("updated") == updates; i++)
                    Thread.Sleep(50);
                Assert.True(this.Count("updated") > updates, "The aggregation did not complete.");
                // The worker leaves the running list just after reporting completion.
                for (int i = 0; i < 100 && this.Aggregation.IsProcessing(); i++)
                    Thread.Sleep(50);
            }

            /// <summary>
            /// Polls up to 20 seconds for the first occurrence of the text and returns even if it
            /// never comes, leaving the caller's asserts to fail.
            /// </summary>
            public void WaitFor(string text)
            {
                for (int i = 0; i < 400 && this.Count(text) == 0; i++)
                    Thread.Sleep(50);
                // OneAggregationUpdated follows the completion.
                Thread.Sleep(200);
            }

            private int Count(string text)
            {
                lock (this.Events)
                    return this.Events.Count(e => e == text);
            }

            private void Record(string text)
            {
                lock (this.Events)
                    this.Events.Add(text);
            }
        }
    }
}
