/*
 * Exercises the local media library. WidgetMediaStore.CreateByFile classifies files by extension,
 * MediaStoreDB stores, lists by type and deletes entries, and ConvertMediaModel maps between
 * stored rows and library items. Each test gets its own app-data folder, whose database the
 * constructor creates. NewFile writes zero-filled files of a chosen length there, which is why the
 * listed FileSize matches the size argument.
 */
using Brireria.Base.DB.DAL.DBModels;
using Brireria.Base.Utils.Models.Enum;
using Brireria.Core.Program.DbAccess.Media;
using Brireria.Core.Program.Models.Enums;
using Brireria.UI.Program.DataAccess;
using Brireria.UI.Program.Models;
using Program.Tests.DB;
using Xunit;

namespace Program.Tests.UIProgram.ProgramList
{
    /// <summary>The media library's store: files taken in, listed by type and deleted, in the local database.</summary>
    [Collection(LocalDbCollection.Name)]
    public class MediaLibraryTests : IDisposable
    {
        private readonly TempAppData _appData = new();

        public MediaLibraryTests()
        {
            // The database is recreated for every test instance, so rows added in one test are not
            // visible in another.
            TempAppData.NewDbAtVersion11(_appData);
        }

        public void Dispose() => _appData.Dispose();

        /// <summary>
        /// Writes size zero bytes under the test's folder and returns the full path.
        /// </summary>
        private string NewFile(string name, int size)
        {
            var path = Path.Combine(_appData.Folder, name);
            File.WriteAllBytes(path, new byte[size]);
            return path;
        }

        [Fact]
        public void AnImportedFileIsStoredOnceListedByItsTypeAndDeleted()
        {
            // With needLoading false a picture is usable at once.
            var picture = WidgetMediaStore.CreateByFile(NewFile("a.png", 10), needLoading: false);
            // The video is created with the default loading behaviour, which leaves it unable to
            // go to a screen yet.
            var video = WidgetMediaStore.CreateByFile(NewFile("b.mp4", 20));
            Assert.Equal((MediaStoreType.PICTURE, MediaTypeEnum.PICTURE, true), (picture.FileExtendType, picture.MediaType, picture.CanAddToScreen));
            // a video waits for its processing before it can go to a screen
            Assert.Equal((MediaStoreType.VIDEO, MediaTypeEnum.VIDEO, false), (video.FileExtendType, video.MediaType, video.CanAddToScreen));
            // a document is library text
            Assert.Equal(MediaTypeEnum.Text, WidgetMediaStore.CreateByFile(NewFile("c.pdf", 5)).MediaType);

            var store = MediaStoreDB.Instance;
            Assert.True(store.AddMediaStore(picture));
            Assert.True(store.AddMediaStore(video));
            // the same file again has the same key, so the library knows it already has it
            Assert.True(store.IsExist(WidgetMediaStore.CreateByFile(picture.FilePath)));

            var pictures = store.QueryMediaStoreListsByType(new List<MediaStoreType> { MediaStoreType.PICTURE });
            var listed = Assert.Single(pictures);
            Assert.Equal((picture.GuidStr, "a.png", picture.FilePath, 10L, MediaStoreType.PICTURE), (listed.GuidStr, listed.FileName, listed.FilePath, listed.FileSize, listed.FileExtendType));
            // Passing both types lists the picture and the video together.
            Assert.Equal(2, store.QueryMediaStoreListsByType(new List<MediaStoreType> { MediaStoreType.PICTURE, MediaStoreType.VIDEO }).Count);

            Assert.True(store.DeleteMediaStore(listed));
            Assert.Null(store.QueryMediaStoreList(picture.GuidStr));
            // Deleting the picture leaves the video's entry untouched.
            Assert.Equal(video.GuidStr, store.QueryMediaStoreList(video.GuidStr).GuidStr);
        }

        [Fact]
        public void StoredRowsBecomeLibraryItemsByTheirTypeName()
        {
            var file = NewFile("c.mp4", 5);
            // Duraion is the entity's own field name. ThumbPath points at a file that is never
            // written.
            var row = new MediaStoreEntity { Uuid = "v1", Name = "c.mp4", MediaType = "VIDEO", FilePath = file, ThumbPath = Path.Combine(_appData.Folder, "none.jpg"), Width = 1920, Height = 1080, Duraion = 3000 };
            var item = ConvertMediaModel.ToMediaStoreModel(row);
            // a video shows its duration; without a thumbnail on disk it is not loaded yet
            Assert.Equal((MediaTypeEnum.VIDEO, true, true, false, "1920*1080", "00:00:03"),
                (item.MediaType, item.IsExist, item.IsVisDurationTime, item.IsLoadcompleted, item.Resolution, item.DurationTimeStr));
            // Converting back keeps the type name, the file path and the duration of 3000.
            Assert.Equal(("VIDEO", file, 3000L), (ConvertMediaModel.ToMediaStoreEntity(item).MediaType, ConvertMediaModel.ToMediaStoreEntity(item).FilePath, ConvertMediaModel.ToMediaStoreEntity(item).Duraion));

            // a type name the library does not have gives no item
            row.MediaType = "Sticker";
            // An unknown type name makes the conversion return null instead of an item.
            Assert.Null(ConvertMediaModel.ToMediaStoreModel(row));

            // Both WORD and PDF map to Text, and GIF maps to Unknown rather than Image.
            Assert.Equal(new[] { MediaTypeEnum.Image, MediaTypeEnum.Video, MediaTypeEnum.Audio, MediaTypeEnum.Text, MediaTypeEnum.Text, MediaTypeEnum.URL, MediaTypeEnum.AIWeather, MediaTypeEnum.Unknown },
                new[] { MediaStoreType.PICTURE, MediaStoreType.VIDEO, MediaStoreType.Audio, MediaStoreType.WORD, MediaStoreType.PDF, MediaStoreType.Webpage, MediaStoreType.AIWeather, MediaStoreType.GIF }.Select(ConvertMediaModel.ConvertMediaType));
        }

        [Fact]
        public void AVideoIsUsableOnlyOnceLoadedWithASizeAndADuration()
        {
            var video = WidgetMediaStore.CreateByFile(NewFile("d.mp4", 5), needLoading: false);
            // loaded but with no size or duration read: abnormal
            Assert.Equal((true, false, false), (video.IsVideoAbnormal, video.IsAvailable, video.CanAddToScreen));

            video.Width = 1280;
            video.Height = 720;
            video.DurationTimeNum = 4000;
            // Setting width, height and duration clears the abnormal flag, making the video
            // available and addable.
            Assert.Equal((false, true, true), (video.IsVideoAbnormal, video.IsAvailable, video.CanAddToScreen));

            video.IsProcessed = true;
            // While IsProcessed is true the video cannot go to a screen, even though it is
            // otherwise available.
            Assert.False(video.CanAddToScreen);
            video.IsProcessed = false;
            video.IsExist = false;
            // A file that no longer exists makes the video unavailable regardless of its size and
            // duration.
            Assert.Equal((false, false), (video.IsAvailable, video.CanAddToScreen));
        }
    }
}
