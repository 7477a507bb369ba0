/*
 * Checks how LibraryContainer reads a DIDL-Lite object from Data/library.xml through the UPnP AV
 * toolkit's object collection. It covers the mapped properties and object-type flags, and a binary
 * serialization round trip that keeps the read values while dropping the toolkit object. It also
 * covers parsing of text that uses an undeclared dlna prefix once Helper.SanitizeDIDLLiteString
 * has processed it, and the private FinishLoad step that resolves a server by device name.
 * FromLibrary parses the whole file on each call and wraps the single object with the given id.
 */
namespace DMCStack.Tests
{
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.Serialization.Formatters.Binary;
    using DMCStack.Common;
    using DMCStack.MediaServer;
    using DMCStack.Utils;
    using UPNPAVTOOLKITlib;
    using Xunit;

    [Collection("DMCStack")]
    public class LibraryContainerTests
    {
        [Fact]
        public void TakesItsPropertiesFromTheDidlLiteObject()
        {
            LibraryContainer song = FromLibrary("song"), clip = FromLibrary("clip");

            Assert.Equal("rock", song.ParentID);
            Assert.Equal("First Song", song.Title);
            Assert.Equal("The Band", song.Artist);
            Assert.Equal("The Album", song.Album);
            // The song's genre is expected as an empty string rather than null.
            Assert.Equal(string.Empty, song.Genre);
            Assert.Equal("0:03:20.000", song.Duration);
            Assert.Equal(4000000, song.Lsize);
            Assert.Equal("3", song.Rating);
            Assert.Equal(LibraryObjectType.AudioItem, song.Type);
            Assert.Equal(LibraryObjectType.VideoItem, clip.Type);
            // FrameSize and FrameSize2 come out as 1280 and 720, which the round trip below
            // reports as Resolution "1280x720".
            Assert.Equal(1280, clip.FrameSize);
            Assert.Equal(720, clip.FrameSize2);
            // Containers carry the Container flag combined with a flag for their kind.
            Assert.Equal(LibraryObjectType.Container | LibraryObjectType.RootContainer, FromLibrary("0").Type);
            Assert.Equal(LibraryObjectType.Container | LibraryObjectType.FolderContainer, FromLibrary("folders").Type);
            Assert.Equal(LibraryObjectType.Container | LibraryObjectType.MusicAlbumContainer, FromLibrary("albums").Type);
        }

        [Fact]
        public void SurvivesASerializationRoundTrip()
        {
            LibraryContainer clip = FromLibrary("clip");
            clip.UniqueDeviceName = "uuid:one";
            clip.LibraryPath = "\\Videos";

            var formatter = new BinaryFormatter();
            var stream = new MemoryStream();
            formatter.Serialize(stream, clip);
            stream.Position = 0;
            var copy = (LibraryContainer)formatter.Deserialize(stream);

            // The toolkit object does not come through the stream, so every later assertion checks
            // values the copy carried on its own.
            Assert.Null(copy.InternalObject);
            Assert.Equal("uuid:one", copy.UniqueDeviceName);
            Assert.Equal("clip", copy.Id);
            Assert.Equal("Clip", copy.Title);
            Assert.Equal("\\Videos", copy.LibraryPath);
            Assert.Equal(LibraryObjectType.VideoItem, copy.Type);
            Assert.Equal(9000000, copy.Lsize);
            Assert.Equal("1280x720", copy.Resolution);
            Assert.Equal(clip.ArtUri, copy.ArtUri);
        }

        [Fact]
        public void ReadsDidlLiteThatUsesTheDlnaPrefixWithoutDeclaringIt()
        {
            // Adds an element with the dlna prefix inside the music container; the sample text
            // does not declare that prefix.
            string didl = TestEnvironment.Library.Replace("<dc:title>Music</dc:title>", "<dc:title>Music</dc:title><dlna:dlnaManaged>00000004</dlna:dlnaManaged>");
            var objects = new UPnPObjectCollectionClass();

            objects.Init(Helper.SanitizeDIDLLiteString(didl));

            // Reading Title shows that the sanitized text parsed, music container included.
            Assert.Equal("Music", new LibraryContainer { InternalObject = objects.Cast<IUPnPObject>().Single(o => o.Id == "music") }.Title);
        }

        /// <summary>
        /// FinishLoad is what PlayListItem runs before it reads an entry's resources.
        /// </summary>
        [Fact]
        public void FinishLoadWaitsForAnUnavailableDeviceAndThenReadsTheEntry()
        {
            const string Udn = "uuid:11111111-2222-3333-4444-0000000000c1";
            var entry = new LibraryContainer(new ServerManager()) { UniqueDeviceName = Udn, Id = "song" };
            // FinishLoad is private, so it is reached by reflection and looked up by name at run
            // time.
            MethodInfo finishLoad = typeof(LibraryContainer).GetMethod("FinishLoad", BindingFlags.NonPublic | BindingFlags.Instance);
            // An empty device list leaves the entry's UDN unreachable for the first call.
            TestEnvironment.UseDevices();

            finishLoad.Invoke(entry, null);

            // With no device found, the call returns with Server still null instead of throwing.
            Assert.Null(entry.Server);
            using (var device = new StandInServer(Udn, TestEnvironment.Library))
            {
                // Listing the running server's location lets the second call find the UDN and fill
                // in the entry's details, such as its title.
                TestEnvironment.UseDevices(device);
                finishLoad.Invoke(entry, null);

                Assert.Equal(Udn, entry.Server.UniqueDeviceName);
                Assert.Equal("First Song", entry.Title);
            }
        }

        private static LibraryContainer FromLibrary(string id)
        {
            var objects = new UPnPObjectCollectionClass();
            objects.Init(TestEnvironment.Library);
            return new LibraryContainer { InternalObject = objects.Cast<IUPnPObject>().Single(o => o.Id == id) };
        }
    }
}
