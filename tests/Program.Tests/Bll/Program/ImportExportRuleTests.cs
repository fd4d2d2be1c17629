/*
 * Pins down the helper rules beneath the folder import and export: stage-to-percent mapping, batch
 * result counting, merging entries into command.json, copying media with progress and cancel,
 * package paths, background-audio rewriting and how command-file versions split playlists from
 * schedules. Each test works in its own temp folder, which the constructor creates and Dispose
 * deletes recursively. The last test runs the batch export and import with a token that is already
 * canceled, to show both stop before the first item.
 */
using Brireria.Base.Utils.Helper;
using Brireria.Bll.ProgramScheduleCommon;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.Models.JsonModel.USBProgram;
using Xunit;
using Brireria.Bll.Base.Threading;

namespace Program.Tests.Bll.Program
{
    /// <summary>
    /// The rules under the folder/U-disk import and export: progress mapping, batch results, the
    /// Base64 command file, file copying and the background-audio rewrite.
    /// </summary>
    public class ImportExportRuleTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID-named folder per test instance, so no test sees another's files.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "ie-" + Guid.NewGuid().ToString("N"));

        public ImportExportRuleTests() => Directory.CreateDirectory(_folder);

        public void Dispose() => Directory.Delete(_folder, true);

        /// <summary>
        /// This method hides System.IO.File inside the class, which is why other calls spell out
        /// System.IO.File in full.
        /// </summary>
        private string File(string name, string content)
        {
            var path = Path.Combine(_folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            System.IO.File.WriteAllText(path, content);
            return path;
        }

        [Fact]
        public void StageProgressIsMappedIntoTheItemsShareOfTheBatch()
        {
            // Transcoding, protocol processing and media copy each map a stage percent onto the
            // item's overall percent, and these expected values pin where each stage lands.
            Assert.Equal(15, ImportExportShared.CalculateOverallProgress(ProgressStatus.Transcoding, 50));
            Assert.Equal(32, ImportExportShared.CalculateOverallProgress(ProgressStatus.ProtocolProcessing, 40));
            Assert.Equal(67, ImportExportShared.CalculateOverallProgress(ProgressStatus.MediaCopy, 50));
            // Unmapped stages pass through, clamped.
            Assert.Equal(100, ImportExportShared.CalculateOverallProgress(ProgressStatus.Failed, 120));

            // Item 1 of 4 at 67 % of its own work: (1 + 0.67) / 4.
            Assert.Equal(42, BatchImportExportProgress.CalculateDisplayPercent(4, 67, 1));
            // A zero total yields 100 rather than dividing by zero.
            Assert.Equal(100, BatchImportExportProgress.CalculateDisplayPercent(0, 100, 0));
            // Item 3 of 4 at 150 % would give (3 + 1.5) / 4 = 112.5, which is clamped to 100.
            Assert.Equal(100, BatchImportExportProgress.CalculateDisplayPercent(4, 150, 3));
        }

        [Fact]
        public void BatchResultsCountOnlyFinishedItems()
        {
            // A cancel during item 2 counts it only if it had already succeeded.
            Assert.Equal((2, 3, 0), (BatchImportExportResult.GetCanceledCompletedCount(false, 2),
                BatchImportExportResult.GetCanceledCompletedCount(true, 2), BatchImportExportResult.GetCanceledCompletedCount(false, -1)));

            // A failure at s2 after one of three items completed keeps both counts and records the
            // name, message and code.
            var failed = BatchImportExportResult.FailedResult("s2", "copy", 1, 3, ExportErrorCode.CopyFailed);
            Assert.Equal((BatchImportExportOutcome.Failed, 1, 3), (failed.Outcome, failed.CompletedCount, failed.TotalCount));
            Assert.Equal(("s2", "copy", ExportErrorCode.CopyFailed, BatchImportExportOutcome.Failed),
                (failed.FailedItem.Name, failed.FailedItem.ErrorMessage, failed.FailedItem.ErrorCode, failed.FailedItem.Outcome));
            // The error code is optional and stays null when it is not given.
            Assert.Null(BatchImportExportResult.FailedResult("i", "no code", 0, 1).FailedItem.ErrorCode);
            // Success is not a failure code, so passing it throws.
            Assert.Throws<ArgumentException>(() => BatchImportExportResult.FailedResult("x", "e", 0, 1, ExportErrorCode.Success));

            // A cancel carries no failed item.
            Assert.Null(BatchImportExportResult.CanceledResult(1, 3).FailedItem);
            Assert.Equal((BatchImportExportOutcome.Success, 3, 3), (BatchImportExportResult.SuccessResult(3).Outcome,
                BatchImportExportResult.SuccessResult(3).CompletedCount, BatchImportExportResult.SuccessResult(3).TotalCount));
        }

        [Fact]
        public void CommandFileEntriesAreMergedByName()
        {
            var command = Path.Combine(_folder, "nova", "command.json");
            // Entries differ by name and identifier; Url mirrors the name and every version is
            // 1.0.
            ProgramInfo Entry(string name, string id, bool play = false) => new() { Name = name, Identifier = id, IsPlay = play, Url = name, Version = "1.0" };

            Assert.True(CommandJsonMergeHelper.UpsertProgramInfo(command, Entry("a", "1", play: true)));
            Assert.True(CommandJsonMergeHelper.UpsertProgramInfo(command, Entry("b", "2")));
            // The same name replaces the entry and moves it last; the play flags stay as given.
            Assert.True(CommandJsonMergeHelper.UpsertProgramInfo(command, Entry("a", "3")));

            // One line of Base64 over the JSON.
            Assert.Single(System.IO.File.ReadAllLines(command));
            var model = FileManager.ObjectFromFileByBase64<USBProgramJsonModel>(command);
            // Without setDefaultPlay, no entry plays, even though a was first added with play set.
            Assert.Equal(new[] { ("b", "2", false), ("a", "3", false) }, model.ProgramInfos.Select(p => (p.Name, p.Identifier, p.IsPlay)));

            // With the default-play rule, an entry already marked wins, else the first one plays.
            Assert.True(CommandJsonMergeHelper.UpsertProgramInfo(command, Entry("c", "2", play: true), setDefaultPlay: true));
            // The order is b, a, c: b, now first, plays and c keeps the true it was given, while a
            // stays false.
            Assert.Equal(new[] { true, false, true }, FileManager.ObjectFromFileByBase64<USBProgramJsonModel>(command).ProgramInfos.Select(p => p.IsPlay));
            // After the reset, Single below shows the file holds only the one new entry, which
            // becomes the one that plays.
            CommandJsonMergeHelper.ResetCommandFile(command);
            Assert.True(CommandJsonMergeHelper.UpsertProgramInfo(command, Entry("d", "4"), setDefaultPlay: true));
            Assert.True(FileManager.ObjectFromFileByBase64<USBProgramJsonModel>(command).ProgramInfos.Single().IsPlay);

            // A file that cannot be read is left alone instead of being replaced by one entry.
            System.IO.File.WriteAllText(command, "not base64");
            // Returns false and leaves the unreadable file untouched.
            Assert.False(CommandJsonMergeHelper.UpsertProgramInfo(command, Entry("e", "5")));
            Assert.Equal("not base64", System.IO.File.ReadAllText(command));
        }

        [Fact]
        public void MediaCopyReportsProgressCancelAndUnavailableSources()
        {
            var source = File("src/a.mp4", new string('x', 25000));
            var dest = Path.Combine(_folder, "nova", "media", "a.mp4");
            var progress = new List<double>();

            Assert.Equal(ResultStatus.Success, ImportExportShared.CopyFileToDesPath(source, dest, progress.Add));
            // This copy reports progress three times, ending at 100.
            Assert.Equal((3, 100.0), (progress.Count, progress.Last()));
            // A destination matching its source is skipped; one appended byte makes them differ,
            // so the file would be copied again.
            Assert.True(ImportExportShared.ShouldSkipMediaCopy(source, dest));
            System.IO.File.AppendAllText(dest, "y");
            Assert.False(ImportExportShared.ShouldSkipMediaCopy(source, dest));

            var canceledDest = Path.Combine(_folder, "nova", "media", "b.mp4");
            // With a token that is already canceled, the copy returns Canceled and leaves no
            // destination file behind.
            Assert.Equal(ResultStatus.Canceled, ImportExportShared.CopyFileToDesPath(source, canceledDest, null, new CancellationToken(true)));
            Assert.False(System.IO.File.Exists(canceledDest));
            // A missing source fails the copy.
            Assert.Equal(ResultStatus.Failed, ImportExportShared.CopyFileToDesPath(source + ".gone", canceledDest, null));

            Assert.Equal(ExportErrorCode.MediaMissing, ImportExportShared.ClassifyUnavailableSource(source + ".gone"));
            // A missing file and a file in a missing folder both count as missing media, while a
            // path naming a directory is an invalid source.
            Assert.Equal(ExportErrorCode.MediaMissing, ImportExportShared.ClassifyUnavailableSource(Path.Combine(_folder, "none", "a.mp4")));
            Assert.Equal(ExportErrorCode.SourceInvalid, ImportExportShared.ClassifyUnavailableSource(_folder));

            // One byte fits on the temp drive; a relative path is refused, and long.MaxValue bytes
            // never fit.
            Assert.True(ImportExportShared.CheckTargetSpaceEnough(dest, 1));
            Assert.False(ImportExportShared.CheckTargetSpaceEnough("relative/a.mp4", 1));
            Assert.False(ImportExportShared.CheckTargetSpaceEnough(dest, long.MaxValue));
        }

        [Fact]
        public void PackagePathsSitUnderNova()
        {
            Assert.Equal(Path.Combine(_folder, "nova", "program"), ImportExportShared.GetImportPath(_folder, "program"));
            // A base path that already ends in nova does not get a second nova level.
            Assert.Equal(Path.Combine(_folder, "nova", ""), ImportExportShared.GetImportPath(Path.Combine(_folder, "nova")));
            // The subfolder under the base folder is created and returned.
            Assert.Equal(Path.Combine(_folder, "nova", "program"), ImportExportShared.GetExportPath(_folder, "program"));
            // The nova level itself is created along the way.
            Assert.True(Directory.Exists(Path.Combine(_folder, "nova")));
            Assert.True(Directory.Exists(Path.Combine(_folder, "nova", "program")));

            var names = new List<string> { "Show" };
            // A name not already in the list is returned as is and added to the list through ref.
            Assert.Equal("show2", ImportExportShared.GetUniqueProgramName("show2", ref names));
            Assert.Equal(new[] { "Show", "show2" }, names);
        }

        [Fact]
        public void BackgroundAudioIsMadeLocal()
        {
            var local = Path.Combine(_folder, "audio");
            string Resolve(string name) => Path.Combine(local, name);
            // kept.mp3 already exists in the local folder that Resolve points to.
            var existing = File("audio/kept.mp3", "local");
            var original = File("old/moved.mp3", "original");
            File("pkg/media/packed.mp3", "packed");
            var audios = new List<AudioDetail>
            {
                new() { dataSource = "kept.mp3", originalDataSource = "X:/gone/kept.mp3" },
                new() { dataSource = "moved.mp3", originalDataSource = original },
                new() { dataSource = "packed.mp3", originalDataSource = "X:/gone/packed.mp3" },
                // ".." would name the package folder itself.
                new() { dataSource = "..", originalDataSource = "unchanged" },
                new() { dataSource = "missing.mp3", originalDataSource = "unchanged" },
            };

            // Resolve maps a bare file name into the local audio folder, and pkg/media is where
            // the package's media are looked up.
            BackgroundAudioImportHelper.RewriteAudioSources(audios, Path.Combine(_folder, "pkg", "media"), Resolve);

            // kept points at the existing local copy, moved and packed are copied into the local
            // folder from their original and package sources, and entries with nothing to copy
            // keep their old source.
            Assert.Equal(new[] { existing, Resolve("moved.mp3"), Resolve("packed.mp3"), "unchanged", "unchanged" },
                audios.Select(a => a.originalDataSource));
            // The copies carry their sources' content.
            Assert.Equal(("original", "packed"), (System.IO.File.ReadAllText(Resolve("moved.mp3")), System.IO.File.ReadAllText(Resolve("packed.mp3"))));
        }

        [Fact]
        public void CommandFileVersionsSeparatePlaylistsFromSchedules()
        {
            var command = Path.Combine(_folder, "nova", "command.json");
            // Five entries spanning versions 0.9 to 3.0 probe which version bands each reader
            // accepts.
            foreach (var (name, version) in new[] { ("p", "1.0"), ("p-next", "1.9"), ("s", "2.0"), ("old", "0.9"), ("new", "3.0") })
            {
                Assert.True(CommandJsonMergeHelper.UpsertProgramInfo(command, new ProgramInfo { Name = name, Url = name, Version = version }));
            }

            // The playlist reader takes only the 1.x entries; 0.9, 2.0 and 3.0 are left out.
            Assert.Equal(new[] { "p", "p-next" }, PlayListImportBLL.GetJsonFileData(command).ProgramInfos.Select(p => p.Name));
            // The schedule reader takes the 2.0 entry alone, not 3.0.
            Assert.Equal("s", ScheduleImportBLL.GetJsonFileData(command).ProgramInfos.Single().Name);
            // A missing file yields null.
            Assert.Null(PlayListImportBLL.GetJsonFileData(Path.Combine(_folder, "none.json")));
        }

        [Fact]
        public void CanceledBatchesStopBeforeTheNextItem()
        {
            // A stale command file from an earlier run.
            var command = File("nova/command.json", "old");
            var canceled = new CancellationToken(true);

            // The export clears the old command file first, then stops with nothing done.
            var export = BatchPlayListExportBLL.Export(new[] { new Brireria.Core.Program.Model.Data.PlayListData { Name = "a" } },
                null, _folder, null, canceled);
            Assert.Equal((BatchImportExportOutcome.Canceled, 0, 1), (export.Outcome, export.CompletedCount, export.TotalCount));
            Assert.False(System.IO.File.Exists(command));

            // A one-entry package is rebuilt so the import has an item to stop before.
            Assert.True(CommandJsonMergeHelper.UpsertProgramInfo(command, new ProgramInfo { Name = "a", Url = "a", Version = "1.0" }));
            Directory.CreateDirectory(Path.Combine(_folder, "nova", "program", "a"));
            var import = BatchPlayListImportBLL.Import(_folder, new List<string>(), null, canceled);
            // Canceled before the first item: none completed out of one, and nothing is reported
            // as first imported.
            Assert.Equal((BatchImportExportOutcome.Canceled, 0, 1, null), (import.Result.Outcome, import.Result.CompletedCount, import.Result.TotalCount, import.FirstImported));
        }
    }
}
