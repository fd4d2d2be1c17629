/*
 * Tests how the source MD5 of a media file is found. TryResolveWithoutHashing reads it only from
 * the name: rotate names, or the legacy md5_angle and md5 forms in a data source name. Resolve and
 * ResolveAsync hash the file's content when the name carries no hash, and give null when the name
 * has none and the file is missing. The last test checks that a file rewritten with a newer write
 * time is hashed again.
 */
using Brireria.Base.Utils.Helper;
using Xunit;

namespace Program.Tests.Base
{
    public class MediaTransformSourceMd5ResolverTests
    {
        /// <summary>
        /// Mixed-case hex; the resolver is expected to return it with its case unchanged.
        /// </summary>
        private const string Md5 = "0123456789ABCDEF0123456789abcdef";

        // MD5 of the UTF-8 text "hello"
        private const string HelloMd5 = "5d41402abc4b2a76b9719d911017c592";

        /// <summary>
        /// Every call gets its own folder, so two tests can use the same file name.
        /// </summary>
        private static string WriteTempFile(string name)
        {
            var dir = Path.Combine(Path.GetTempPath(), "md5resolver-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, name);
            File.WriteAllText(path, "hello");
            return path;
        }

        [Fact]
        public async Task PlainFile_FallsBackToContentHash()
        {
            var path = WriteTempFile("photo.jpg");

            // photo.jpg carries no hash, so the name-only lookup gives null and Resolve must hash
            // the content "hello".
            Assert.Null(MediaTransformSourceMd5Resolver.TryResolveWithoutHashing(path));
            Assert.Equal(HelloMd5, MediaTransformSourceMd5Resolver.Resolve(path));
            // useCache: false makes the async path hash the file itself and not reuse the earlier
            // result.
            Assert.Equal(HelloMd5, await MediaTransformSourceMd5Resolver.ResolveAsync(path, useCache: false));
        }

        [Fact]
        public void RotatedName_ResolvesWithoutReadingFile()
        {
            // The file does not exist, the name alone carries the hash
            Assert.Equal(Md5, MediaTransformSourceMd5Resolver.Resolve($"/no/such/{Md5}_90_HV.png"));
        }

        [Fact]
        public void DataSource_LegacyNamesNeedHexHash()
        {
            // The second argument is the data source name; md5_180.mp4 and md5.png both give the
            // md5 because its hex part is valid.
            Assert.Equal(Md5, MediaTransformSourceMd5Resolver.TryResolveWithoutHashing("a.png", $"{Md5}_180.mp4"));
            Assert.Equal(Md5, MediaTransformSourceMd5Resolver.TryResolveWithoutHashing("a.png", $"{Md5}.png"));
            // An ordinary name with a step angle is not a hash
            Assert.Null(MediaTransformSourceMd5Resolver.TryResolveWithoutHashing("a.png", "IMG_90.jpg"));
            // 45 is no step angle
            Assert.Null(MediaTransformSourceMd5Resolver.TryResolveWithoutHashing("a.png", $"{Md5}_45.jpg"));
        }

        [Fact]
        public void MissingFileWithOrdinaryName_IsNull()
        {
            // The name carries no hash and there is no file to hash, so both routes fail.
            Assert.Null(MediaTransformSourceMd5Resolver.Resolve("/no/such/photo.jpg"));
        }

        [Fact]
        public void ChangedFile_IsHashedAgain()
        {
            var path = WriteTempFile("clip.mp4");
            Assert.Equal(HelloMd5, MediaTransformSourceMd5Resolver.Resolve(path));

            File.WriteAllText(path, "hello!");
            // Moving the write time a minute ahead makes the file differ from what the first
            // Resolve saw, even if both writes land in the same clock tick.
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(1));

            Assert.NotEqual(HelloMd5, MediaTransformSourceMd5Resolver.Resolve(path));
        }
    }
}
