/*
 * Tests the Excel-to-image helper against a file named sheet.xlsx that holds plain text. Each test
 * makes its own temp folder and calls GetImages with an output folder inside it. The first test
 * checks the code reported when no spreadsheet application can be reached and that the source is
 * copied into the output folder. The second test changes one argument per call and checks each
 * rejection code.
 */
using Brireria.Base.Utils.Helper.Office;
using Brireria.Base.Utils.Helper.Office.Excel;
using Xunit;

namespace Program.Tests.Base
{
    public class ExcelHelperByOfficeInteropTests
    {
        /// <summary>
        /// Implements the parameter interface without being ExcelConversionParameters, so GetImages
        /// must treat it as the wrong request type.
        /// </summary>
        private sealed class OtherParameters : IOfficeConversionParameters
        {
        }

        /// <summary>
        /// The GUID in the name keeps concurrent tests and reruns from sharing files.
        /// </summary>
        private static string NewFolder() =>
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"excel-{Guid.NewGuid():N}")).FullName;

        private static string NewSheet(string folder)
        {
            var file = Path.Combine(folder, "sheet.xlsx");
            // Only the file's existence matters to the checks below, so its content is plain text.
            File.WriteAllText(file, "not a real workbook");
            return file;
        }

        [Fact]
        public void GetImages_WithoutExcel_ReportsOfficeNotInstalled()
        {
            var folder = NewFolder();
            var file = NewSheet(folder);
            var outDir = Path.Combine(folder, "out");

            var code = new ExcelHelperByOfficeInterop().GetImages(file, outDir, out var images,
                new ExcelConversionParameters(1920, 1080, true, 2));

            // The expected code holds only where neither Office nor WPS is installed on the test
            // machine.
            Assert.Equal(OfficeHelperResultCode.OfflineAndWpsNotInstalled, code);
            Assert.Empty(images);
            // Excel is given a copy in the output folder, never the source.
            Assert.True(File.Exists(Path.Combine(outDir, "sheet.xlsx")));
        }

        [Fact]
        public void GetImages_RejectsBadRequests()
        {
            var folder = NewFolder();
            var file = NewSheet(folder);
            var helper = new ExcelHelperByOfficeInterop();
            // The parameters are of the right type, so each call below differs from a valid
            // request in exactly one argument.
            var excel = new ExcelConversionParameters(1920, 1080, false, 0);

            Assert.Equal(OfficeHelperResultCode.SourceFileNotFound,
                helper.GetImages(Path.Combine(folder, "missing.xlsx"), Path.Combine(folder, "o1"), out var images, excel));
            Assert.Empty(images);
            Assert.Equal(OfficeHelperResultCode.InconsistentRequestParameterTypes,
                helper.GetImages(file, Path.Combine(folder, "o2"), out _, null));
            Assert.Equal(OfficeHelperResultCode.InconsistentRequestParameterTypes,
                helper.GetImages(file, Path.Combine(folder, "o3"), out _, new OtherParameters()));
            // The output folder cannot be made under a file.
            Assert.Equal(OfficeHelperResultCode.CreateOutputPathFailed,
                helper.GetImages(file, Path.Combine(file, "o4"), out _, excel));
        }
    }
}
