namespace DMCStack.Tests
{
    using System.IO;
    using System.Linq;
    using System.Runtime.Serialization.Formatters.Binary;
    using DMCStack.Common;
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
            Assert.Equal(string.Empty, song.Genre);
            Assert.Equal("0:03:20.000", song.Duration);
            Assert.Equal(4000000, song.Lsize);
            Assert.Equal("3", song.Rating);
            Assert.Equal(LibraryObjectType.AudioItem, song.Type);
            Assert.Equal(LibraryObjectType.VideoItem, clip.Type);
            Assert.Equal(1280, clip.FrameSize);
            Assert.Equal(720, clip.FrameSize2);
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

        private static LibraryContainer FromLibrary(string id)
        {
            var objects = new UPnPObjectCollectionClass();
            objects.Init(TestEnvironment.Library);
            return new LibraryContainer { InternalObject = objects.Cast<IUPnPObject>().Single(o => o.Id == id) };
        }
    }
}
