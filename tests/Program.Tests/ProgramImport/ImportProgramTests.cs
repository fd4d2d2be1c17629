/*
 * Tests ImportProgram.GetMediaFiles, which rewrites a program in place and also returns the media
 * files still to fetch. Each test builds a program with the ImportSamples helpers and calls
 * GetMediaFiles once. It then checks the rewritten pages, windows, layouts and durations together
 * with the returned entries. Each instance gets a new temp app-data folder and database, so files
 * and media-store records written by one test are not seen by another.
 */
using System.Collections.ObjectModel;
using Brireria.Base.DB.DAL.DBModels;
using Brireria.Core.Program.DbAccess.Media;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.Models.JsonModel.RichText;
using Brireria.Core.ProgramImport.Common;
using Brireria.ProgramManager.Models.JsonModel;
using Config;
using Program.Tests.DB;
using Xunit;
using static Program.Tests.ProgramImport.ImportSamples;

namespace Program.Tests.ProgramImport
{
    /// <summary>
    /// ImportProgram.GetMediaFiles on programs handed back by a device or a package, with the local
    /// media folders and media store in a temp app-data folder.
    /// </summary>
    [Collection(LocalDbCollection.Name)]
    public class ImportProgramTests : IDisposable
    {
        /// <summary>
        /// xunit builds a new instance for each test, so each test owns this folder and Dispose
        /// removes it afterwards.
        /// </summary>
        private readonly TempAppData _appData = new();

        public ImportProgramTests()
        {
            // The media-store lookup inside GetMediaFiles reads this database, so it must exist
            // before any test calls it.
            TempAppData.NewDbAtVersion11(_appData);
        }

        public void Dispose() => _appData.Dispose();

        [Fact]
        public void ImportedProgramIsNormalisedAndItsMissingFilesAreListed()
        {
            // The duration 5 is the seconds value a device hands back; it is expected to come out
            // as 5000.
            var picture = Widget("PICTURE", "aa11.jpg", duration: 5);
            // 15000 is expected back unchanged, which makes this the longest widget and so sets
            // the duration of both the page and the program.
            var video = Widget("VIDEO", "bb22.mp4", duration: 15000);
            // One page holds four windows: a percent window that is kept, a watermark window, an
            // empty window, and a pixel window on a 960 by 540 canvas. A blank second page
            // follows.
            var playList = Playlist("p1",
                Scene("th1.jpg",
                    Container("window", Layout("10%", "20%", "50%", "50%"), picture),
                    Container("ai-watermark-window", Layout("0%", "0%", "10%", "10%"), Widget("PICTURE", "wm.png")),
                    Container("empty", Layout("0%", "0%", "10%", "10%")),
                    Container("pixels", Layout("0", "0", "480", "270", 960, 540), video)),
                Scene(null));

            // The playlist is changed in place; the returned list only describes files.
            var media = ImportProgram.GetMediaFiles(playList);

            // The blank page goes; the watermark and the empty window go, the rest are numbered in order.
            var scene = Assert.Single(playList.SceneItems);
            // ZOrder counts only the windows that remain, so pixels gets 1 although it was fourth.
            Assert.Equal(new[] { ("window", 0), ("pixels", 1) }, scene.Page.WidgetContainers.Select(c => (c.Name, c.ZOrder)));
            var window = scene.Page.WidgetContainers[0].Layout;
            // Percent values are resolved against the 1920 by 1080 program: 10% of 1920 is 192,
            // 20% of 1080 is 216, and 50% gives 960 and 540.
            Assert.Equal(("192", "216", "960", "540", 1920.0, 1080.0), (window.x, window.y, window.width, window.height, window.screenWidth, window.screenHeight));
            // XMax = 1920 - 960 (width) = 960 and WMax = 1920 - 192 (x) = 1728.
            Assert.Equal((960, 1728), (window.XMax, window.WMax));
            // Seconds become milliseconds; the page and the program take the longest widget.
            Assert.Equal((5000L, 15000L), (picture.Duration, video.Duration));
            Assert.Equal((15000L, "15000"), (scene.Duration, playList.Duration));

            // Thumbnail first, then each widget's file, pointed at the local media folder.
            var thumbnail = CommonFolderHelper.GetThumbnailPath("th1.jpg", "p1");
            // Md5 is expected to be the file name without its extension. Widget entries carry the
            // FileSize 3 set in ImportSamples.Widget, while the thumbnail is listed with 1024.
            Assert.Equal(new[]
            {
                ("th1.jpg", thumbnail, "th1", "Thumbnail", (long?)1024),
                ("aa11.jpg", CommonFolderHelper.GetMediaPath("aa11.jpg"), "aa11", "PICTURE", 3),
                ("bb22.mp4", CommonFolderHelper.GetMediaPath("bb22.mp4"), "bb22", "VIDEO", 3),
            }, media.Select(m => (m.FileName, m.Url, m.Md5, m.Type, m.Size)));
            Assert.Equal(DesUnitType.FileMedia, media[1].DesType);
            // The widget itself is repointed at the media folder, replacing the /elsewhere path
            // set by the sample.
            Assert.Equal(CommonFolderHelper.GetMediaPath("aa11.jpg"), picture.OriginalDataSource);
            // The page's thumbnail path is built with an empty program id, unlike the listed
            // entry, which uses p1.
            Assert.Equal(CommonFolderHelper.GetThumbnailPath("th1.jpg", ""), scene.Thumbpath);
        }

        [Fact]
        public void PercentLayoutsAreConvertedAgainstTheProgramAndPixelLayoutsOnlyTakeItsSize()
        {
            // On a 1000 by 600 program: 25% of 1000 = 250, 50% of 600 = 300, 12.5% of 1000 = 125,
            // 100% of 600 = 600.
            var percent = Layout("25%", "50%", "12.5%", "100%");
            // A pixel layout on a 640 by 480 canvas, to show its numbers are not rescaled to the
            // program.
            var pixels = Layout("10", "20", "300", "200", 640, 480);
            var playList = Playlist("p2", Scene(null,
                Container("a", percent, Widget("PICTURE", "a.jpg")),
                Container("b", pixels, Widget("PICTURE", "b.jpg"))));
            // Set after Playlist so the layouts are judged against this size rather than the 1920
            // by 1080 default.
            playList.Width = 1000;
            playList.Height = 600;

            ImportProgram.GetMediaFiles(playList);

            Assert.Equal(("250", "300", "125", "600", 1000.0, 600.0), (percent.x, percent.y, percent.width, percent.height, percent.screenWidth, percent.screenHeight));
            // Pixel values stay as they are; only the canvas size and the edit limits follow the program.
            Assert.Equal(("10", "20", "300", "200", 1000.0, 600.0), (pixels.x, pixels.y, pixels.width, pixels.height, pixels.screenWidth, pixels.screenHeight));
            // Each limit is the program size minus a size or position: 1000 - 300 = 700, 600 - 200
            // = 400, 1000 - 10 = 990, 600 - 20 = 580.
            Assert.Equal((700, 400, 990, 580), (pixels.XMax, pixels.YMax, pixels.WMax, pixels.HMax));
        }

        [Fact]
        public void PictureGroupsBecomeTheirOwnWindowsNumberedAfterTheOthers()
        {
            // The group's name becomes the name of its new window and the prefix of its pictures'
            // widget names.
            var group = Widget("PICTURE_GROUP", "group", name: "Banner");
            var pictures = new PictureList();
            pictures.PictureListSource.Add(new PictureItem { DataSource = "p1.png", OriginalDataSource = "/gone/p1.png", Duration = 3000 });
            pictures.PictureListSource.Add(new PictureItem { DataSource = "p2.png", OriginalDataSource = "/gone/p2.png", Duration = 4000 });
            // The picture list travels as the widget's metadata, which is where GetMediaFiles
            // reads it from.
            group.SetMetadata(pictures);
            var first = Widget("PICTURE", "a.jpg");
            var second = Widget("VIDEO", "b.mp4");
            // The group sits between two ordinary widgets, so the test also shows what remains of
            // the mixed window.
            var playList = Playlist("p3", Scene(null,
                Container("mixed", Layout("0%", "0%", "50%", "50%"), first, group, second),
                Container("other", Layout("50%", "0%", "50%", "50%"), Widget("PICTURE", "c.jpg"))));

            var media = ImportProgram.GetMediaFiles(playList);

            var containers = Assert.Single(playList.SceneItems).Page.WidgetContainers;
            // The group's window takes the number after the window it came from; later windows move on.
            Assert.Equal(new[] { ("mixed", 0), ("other", 2), ("Banner", 1) }, containers.Select(c => (c.Name, c.ZOrder)));
            // Widgets left in a window are renumbered from 1.
            Assert.Equal(new[] { ("a.jpg", 1), ("b.mp4", 2) }, containers[0].Contents.Widgets.Select(w => (w.Name, w.ZOrder)));
            // Group pictures are cached under a folder made from the widget type and the program
            // id.
            var cached = CommonFolderHelper.GetCachePath("p1.png", Path.Combine("PICTURE_GROUP", "p3"));
            var groupWindow = containers[2];
            // The new window reuses the very Layout object of its source window, so the group
            // keeps that area.
            Assert.Same(containers[0].Layout, groupWindow.Layout);
            // Pictures become PICTURE widgets named from the group name plus their index, each
            // keeping its own duration.
            Assert.Equal(new[] { ("Banner0", "PICTURE", cached, 3000L), ("Banner1", "PICTURE", CommonFolderHelper.GetCachePath("p2.png", Path.Combine("PICTURE_GROUP", "p3")), 4000L) },
                groupWindow.Contents.Widgets.Select(w => (w.Name, w.Type, w.OriginalDataSource, w.Duration)));
            // The listed entry keeps the group's type even though its widgets became PICTURE.
            Assert.Contains(media, m => m.Url == cached && m.Type == "PICTURE_GROUP" && m.FileName == "p1.png");
        }

        [Fact]
        public void MediaPathsMapToCopiesAlreadyHereOrToTheMediaFolder()
        {
            // At its original path without a store record: listed as a file to take from there.
            var original = Path.Combine(_appData.Folder, "mine.jpg");
            // The file must exist at its original path for the FilePath kind to be chosen.
            File.WriteAllBytes(original, new byte[] { 1 });
            var atOriginal = Widget("PICTURE", "cc33.jpg");
            atOriginal.OriginalDataSource = original;
            // In the media folder with a store record: reused, nothing listed.
            var stored = CommonFolderHelper.GetMediaPath("dd44.jpg");
            File.WriteAllBytes(stored, new byte[] { 2 });
            // The record's FilePath matches the media-folder file, so this widget gets a local
            // copy and no listed entry.
            Assert.True(new MediaStoreDataAccess().AddOrUpdate(new MediaStoreEntity { Uuid = "m1", Name = "dd44.jpg", MediaType = "Image", FilePath = stored, ThumbPath = "", Md5 = "dd44" }));
            var inMediaFolder = Widget("PICTURE", "dd44.jpg");
            // In the media folder without a record: fetched again.
            File.WriteAllBytes(CommonFolderHelper.GetMediaPath("ee55.jpg"), new byte[] { 3 });
            var unrecorded = Widget("PICTURE", "ee55.jpg");
            // A split video lists only its segments, each with the whole video's size.
            var split = Widget("VIDEO", "ff66.mp4");
            // The segment with an empty name is expected to be skipped, so only segments 0 and 2
            // are listed.
            split.Segments = new List<VideoSegment> { new() { Index = 0, Name = "ff66_0.mp4" }, new() { Index = 1, Name = "" }, new() { Index = 2, Name = "ff66_2.mp4" } };
            // A picture group made from arch text goes back to arch text; its pictures are listed as images.
            var archText = Widget("PICTURE_GROUP", "text");
            // GetMediaFiles restores this earlier type into Type.
            archText.OriginalType = "ARCH_TEXT";
            var text = new RichTextInfo { PictureListSource = new ObservableCollection<PictureItem> { new() { DataSource = "gg77.png", OriginalDataSource = "/gone/gg77.png" } } };
            // Arch text keeps its pictures in a RichTextInfo rather than a PictureList, set as
            // metadata in the same way.
            archText.SetMetadata(text);
            var playList = Playlist("p4", Scene(null, Container("w", Layout("0%", "0%", "100%", "100%"), atOriginal, inMediaFolder, unrecorded, split, archText)));

            var media = ImportProgram.GetMediaFiles(playList);

            // Entries follow the widget order. dd44 is absent because it has both a file and a
            // store record. The arch text picture has no Md5 and is of kind CopyAndImport.
            Assert.Equal(new[]
            {
                ("mine.jpg", original, DesUnitType.FilePath, "cc33"),
                ("ee55.jpg", CommonFolderHelper.GetMediaPath("ee55.jpg"), DesUnitType.FileMedia, "ee55"),
                ("ff66_0.mp4", CommonFolderHelper.GetMediaPath("ff66_0.mp4"), DesUnitType.FileMedia, "ff66_0"),
                ("ff66_2.mp4", CommonFolderHelper.GetMediaPath("ff66_2.mp4"), DesUnitType.FileMedia, "ff66_2"),
                ("gg77.png", CommonFolderHelper.GetMediaPath("gg77.png"), DesUnitType.CopyAndImport, null),
            }, media.Select(m => (m.FileName, m.Url, m.DesType, m.Md5)));
            // A segment carries the whole video's FileSize of 3.
            Assert.Equal(3, media[2].Size);
            // Each widget ends up pointing at the copy it will use: its original path, the stored
            // record's path, or the media folder.
            Assert.Equal(new[] { original, stored, CommonFolderHelper.GetMediaPath("ee55.jpg") },
                new[] { atOriginal, inMediaFolder, unrecorded }.Select(w => w.OriginalDataSource));
            Assert.Equal("ARCH_TEXT", archText.Type);
            // The rich text's own picture item is repointed at the media folder.
            Assert.Equal(CommonFolderHelper.GetMediaPath("gg77.png"), text.PictureListSource[0].OriginalDataSource);
        }

        [Fact]
        public void BlankPagesAreDroppedUnlessImportedLocallyAndAProgramOfBlankPagesGivesNull()
        {
            // A page with no windows, which a device import drops.
            var blank = Scene(null);
            var playList = Playlist("p5", Scene(null, Container("w", Layout("0%", "0%", "100%", "100%"), Widget("PICTURE", "a.jpg"))), blank);
            ImportProgram.GetMediaFiles(playList);
            Assert.DoesNotContain(blank, playList.SceneItems);

            var kept = Scene(null);
            var local = Playlist("p6", Scene(null, Container("w", Layout("0%", "0%", "100%", "100%"), Widget("PICTURE", "a.jpg"))), kept);
            // isLocalImport keeps a page that never had windows.
            ImportProgram.GetMediaFiles(local, isLocalImport: true);
            Assert.Contains(kept, local.SceneItems);
            // The kept blank page gets a duration of 10000 under the DURATION rule.
            Assert.Equal(("DURATION", 10000L), (kept.Rules, kept.Duration));
            // The program duration sums its pages: 5000 from the picture page plus 10000 from the
            // blank page gives 15000.
            Assert.Equal("15000", local.Duration);

            // Pages whose windows all go count as blank even in a local import.
            var onlyWatermark = Playlist("p7", Scene(null, Container("ai-watermark-window", Layout("0%", "0%", "10%", "10%"), Widget("PICTURE", "wm.png"))));
            // The only window is a watermark, so the page empties and is dropped; with no page
            // left, the result is null instead of a list.
            Assert.Null(ImportProgram.GetMediaFiles(onlyWatermark, isLocalImport: true));
            Assert.Empty(onlyWatermark.SceneItems);
        }
    }
}
