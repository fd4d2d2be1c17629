/*
 * Builds the file and folder paths the application uses from two roots: a folder under the
 * per-user local application data folder, named by CommonAppConfig and holding LogFiles, Config,
 * UpgradePackage and Cache, and the program's startup folder. Nearly every property and Get method
 * makes the target folder exist before returning, so merely reading a path can create directories,
 * and any exception from Directory.CreateDirectory reaches the caller. Two private helpers do this
 * work: CreateFolderIfNotExist takes a whole folder or file path and returns it unchanged, while
 * CreateFolderIfNotExsit joins a base and an optional subfolder and returns that folder. Because
 * the root name is read from CommonAppConfig on each access, folders created before UpdateOEM or
 * UpdateVersion run sit under the earlier root name.
 */
namespace Config
{
    /// <summary>
    /// 文件文件管理，方便未来修改
    /// </summary>
    public static class CommonFolderHelper
    {
        /// <summary>
        /// 缓存文件
        /// </summary>
        public static string CacheTextImage = "TextImages";

        /// <summary>
        /// Like CacheTextImage, a mutable public field rather than a constant, so assigning it
        /// changes where later colorful text image cache paths go under Cache.
        /// </summary>
        public static string CacheColorfulTextImage = "ColorfulTextImages";

        public const string SupportSensorConfigFileName = "supportSensorConfig.json";

        public const string PowerPolicyFileName = "PowerPolicy.json";
        public const string SoftwareConfigFileName = "SoftwareConfig.json";
        public const string HardwaireLogDownloadName = "HardwaireLogDownloadConfig.json";
        /// <summary>
        /// Used here for Config/Thumbnail by GetThumbnailPath and GetProgramThumbnailPath, and for
        /// Config/Medias/Thumbnail by GetMediasThumbnailPath.
        /// </summary>
        public const string SubFolderThumbnail = "Thumbnail";

        /// <summary>
        /// 被缓存项目文件资源子目录
        /// </summary>
        private const string SubFolderPublish = "Publish";

        /// <summary>
        /// 媒体数据文件资源子目录
        /// </summary>
        private const string SubFolderMedias = "Medias";

        /// <summary>
        /// 音频文件
        /// </summary>
        private const string SubFolderAudio = "Audio";

        /// <summary>
        /// 视频转码子目录
        /// </summary>
        private const string SubFolderVideoConvertFile = "VideoConvertFile";

        /// <summary>
        /// 视频转码子目录临时目录
        /// </summary>
        private const string SubFolderVideoConvertFileTemp = "VideoConvertFileTemp";

        /// <summary>
        /// 视频拆分子目录临时目录
        /// </summary>
        private const string SubFolderVideoSplitFileTemp = "VideoSplitFileTemp";

        /// <summary>
        /// 视频拆分子目录
        /// </summary>
        private const string SubFolderVideoSplitFile = "VideoSplitFile";

        /// <summary>
        /// 视频组合子目录临时目录
        /// </summary>
        private const string SubFolderVideoSpliceFileTemp = "VideoSpliceFileTemp";

        /// <summary>
        /// 视频组合子目录
        /// </summary>
        private const string SubFolderVideoSpliceFile = "VideoSpliceFile";

        /// <summary>
        /// 视频后处理子目录（转码结果写入此目录，命名：&lt;sourceMd5&gt;_rot_&lt;angle&gt;.mp4）
        /// </summary>
        private const string SubFolderVideoRotateFile = "VideoRotateFile";

        /// <summary>
        /// 视频后处理临时子目录（转码过程临时文件，完成后移动到 SubFolderVideoRotateFile）
        /// </summary>
        private const string SubFolderVideoRotateFileTemp = "VideoRotateFileTemp";

        /// <summary>
        /// 视频后处理封面图子目录（封面图写入此目录，命名：&lt;sourceMd5&gt;.png）
        /// </summary>
        private const string SubFolderVideoRotateThumb = "VideoRotateThumb";

        /// <summary>
        /// 媒体旋转缓存子目录（按 sourceMd5 分组）
        /// Rotate对应hdmi旋转
        /// Preview对应web预览
        /// </summary>
        private const string SubFolderMediasRotate = "Rotate";

        /// <summary>
        /// Sibling of Rotate under Config/Medias; GetMediaPreviewPath places files here directly,
        /// without a per-source subfolder.
        /// </summary>
        private const string SubFolderMediasPreview = "Preview";

        private const string SubFolderPowerPolicy = "PowerPolicy";

        private const string SubFolderMedias_OfficeMedia = "OfficeMedia";

        /// <summary>
        ///  默认应用数据文件夹路径
        /// </summary>
        public static string DefaultAppDataFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            CommonAppConfig.DefaultAppDataFolderName);

        /// <summary>
        /// 默认执行启动文件夹
        /// </summary>
        public static string DefaultStartupFolder => AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// 应用数据日志文件夹路径（如果没有创建先）
        /// </summary>
        public static string LogFilesFolder => CreateFolderIfNotExist(
            Path.Combine(DefaultAppDataFolder, "LogFiles"));

        /// <summary>
        /// 应用数据配置文件夹路径（如果没有创建先）
        /// </summary>
        public static string ConfigFolder => CreateFolderIfNotExist(
            Path.Combine(DefaultAppDataFolder, "Config"));

        /// <summary>
        /// 升级包文件夹
        /// </summary>
        public static string UpgradePackageFolder => CreateFolderIfNotExist(Path.Combine(DefaultAppDataFolder,
            "UpgradePackage"));

        /// <summary>
        /// 媒体文件缓存文件夹
        /// </summary>
        public static string MediaFolder => CreateFolderIfNotExist(Path.Combine(ConfigFolder, "Media"));

        /// <summary>
        /// Ai相关文件存储文件夹
        /// </summary>
        public static string AiMediaFolder => CreateFolderIfNotExist(Path.Combine(ConfigFolder, "AiMedia"));

        /// <summary>
        /// WebView2数据文件夹
        /// </summary>
        public static string WebView2DataFolder => CreateFolderIfNotExist(Path.Combine(ConfigFolder, "WebView2Data"));

        /// <summary>
        /// 文件组件缓存
        /// </summary>
        public static string TableMediaFolder => CreateFolderIfNotExist(Path.Combine(ConfigFolder, "TableMedia"));

        /// <summary>
        /// 文件组件创建文件缓存
        /// </summary>
        public static string TableMediaFolderCreate => CreateFolderIfNotExist(Path.Combine(TableMediaFolder, "CreateTable"));

        /// <summary>
        /// 文件组件拷贝文件缓存
        /// </summary>
        public static string TableMediaFolderCopy => CreateFolderIfNotExist(Path.Combine(TableMediaFolder, "CopyTable"));

        /// <summary>
        /// Office文件打开后转换的图片缓存至此文件夹
        /// </summary>
        public static string OfficeImagesFolder => CreateFolderIfNotExist(Path.Combine(ConfigFolder, "OfficeImages"));

        /// <summary>
        /// 传感器配置缓存到此文件夹
        /// </summary>
        public static string SensorConfigFolder => CreateFolderIfNotExist(Path.Combine(ConfigFolder, "SensorConfig"));

        /// <summary>
        /// 静态图形缓存到此文件夹
        /// </summary>
        public static string TempFolder => CreateFolderIfNotExist(Path.Combine(ConfigFolder, "Temp"));

        /// <summary>
        /// 节目缩略图
        /// </summary>
        public static string ProgramThumbnailFolder => CreateFolderIfNotExist(Path.Combine(ConfigFolder, "ProgramThumbnail"));

        /// <summary>
        ///  数据库媒体子目录
        /// </summary>
        public static string DataBaseMediaFolder => CreateFolderIfNotExist(Path.Combine(ConfigFolder, "DataBaseMedia"));

        /// <summary>
        ///  开机动画文件夹
        /// </summary>
        public static string BootAnimationPath => CreateFolderIfNotExist(Path.Combine(ConfigFolder,
            "BootAnimationPath"));

        /// <summary>
        /// 开机预设文件
        /// </summary>
        public static string BootPresetPicPath => CreateFolderIfNotExist(Path.Combine(ConfigFolder,
            "BootPresetPicPath"));

        /// <summary>
        /// 离线图片
        /// </summary>
        public static string OfflinePicturePath => CreateFolderIfNotExist(Path.Combine(ConfigFolder,
            "OfflinePicture"));

        /// <summary>
        /// 缓存数据
        /// </summary>
        private static string CacheFolder => CreateFolderIfNotExist(Path.Combine(DefaultAppDataFolder,
             "Cache"));

        /// <summary>
        /// 数据库地址
        /// </summary>
        public static string DbPath => CreateFolderIfNotExist(Path.Combine(ConfigFolder, "DB", "DBV2.sqlite"), false);

        /// <summary>
        /// 数据库文件夹
        /// </summary>
        public static string DbFolder => CreateFolderIfNotExist(Path.Combine(ConfigFolder, "DB"));

        /// <summary>
        /// 播控缩放地址
        /// </summary>
        public static string LayoutBorderPath => CreateFolderIfNotExist(Path.Combine(ConfigFolder, "Program", "LayoutBorder.json"), false);

        /// <summary>
        /// 屏组拼接缓存
        /// </summary>
        public static string MediumFileItemPath => CreateFolderIfNotExist(Path.Combine(ConfigFolder, "Program", "MediumFileItem.json"), false);

        /// <summary>
        ///  OTA地址
        /// </summary>
        public static string OtaUrlPath => GetStartupPath("OtaUrl.json", "Config");

        /// <summary>
        /// 背景图
        /// </summary>
        public static string TexturePath => GetStartupPath("texture1.jpg", "Images");

        /// <summary>
        /// The subfolder text contains a forward slash; Path.Combine keeps it and
        /// Directory.CreateDirectory creates both Image and Common under the startup folder.
        /// </summary>
        public static string HdmiImagePath => GetStartupPath("PlaceholderPictureHDMI.png", "Image/Common");

        /// <summary>
        /// 默认支持到配置文件的地址
        /// </summary>
        public static string DefaultSupportSensorPath =>
            GetStartupPath(SupportSensorConfigFileName, "Config");

        /// <summary>
        /// 获取设备多语言配置文件路径
        /// </summary>
        public static string LastLanConfigFile => CreateFolderIfNotExist(Path.Combine(ConfigFolder, "Language",
            "LastLangConfig.txt"), false);

        /// <summary>
        /// 安装后的文字配置
        /// </summary>
        public static string InstallLanConfigFile => CreateFolderIfNotExist(Path.Combine(ConfigFolder,
            "Language", "InstallLangConfig.txt"), false);

        /// <summary>
        /// 获取日志文件路径
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="subFolderPath"></param>
        /// <returns></returns>
        public static string GetLogFilesPath(string fileName, string subFolderPath = "")
        {
            // LogFiles, then the optional subfolder, then fileName; both folders are created, the
            // file is not.
            return Path.Combine(CreateFolderIfNotExsit(LogFilesFolder, subFolderPath), fileName);
        }

        public static string GetAudioPath(string fileName, string subFolderPath = "")
        {
            // Goes through GetConfigPath, so the result is Config/Audio/[sub]/fileName;
            // Path.Combine drops an empty subFolderPath.
            return GetConfigPath(fileName, Path.Combine(SubFolderAudio, subFolderPath));
        }

        public static string GetMediasThumbnailPath(string fileName, string subFolderPath = "")
        {
            // Config/Medias/Thumbnail/[sub]/fileName, separate from the top-level Config/Thumbnail
            // used by GetThumbnailPath.
            return GetConfigPath(fileName, Path.Combine(SubFolderMedias, SubFolderThumbnail, subFolderPath));
        }

        public static string GetMediaPath(string fileName, string subFolderPath = "")
        {
            // Config/Medias/[sub]/fileName; for example CommonAppConfig.VideoPlaceHolderPath
            // resolves to Config/Medias/video_placeholder.mp4. This is not the MediaFolder
            // property, which is Config/Media.
            return GetConfigPath(fileName, Path.Combine(SubFolderMedias, subFolderPath));
        }

        /// <summary>
        /// 媒体旋转缓存路径（Medias/Rotate/&lt;sourceMd5&gt;/...）
        /// 转码产物写入此目录
        /// </summary>
        public static string GetMediaRotatePath(string sourceMd5, string fileName)
        {
            // Groups results per source file: GetMediaRotatePath("abc", "abc_rot_90.mp4") gives
            // Config/Medias/Rotate/abc/abc_rot_90.mp4 and creates the abc folder.
            return GetConfigPath(fileName, Path.Combine(SubFolderMedias, SubFolderMediasRotate, sourceMd5));
        }

        public static string GetMediaPreviewPath(string fileName)
        {
            // A null fileName becomes empty, and Path.Combine with an empty last part returns the
            // Preview folder itself.
            return GetConfigPath(fileName ?? string.Empty, Path.Combine(SubFolderMedias, SubFolderMediasPreview));
        }

        public static string GetPublishPath(string fileName, string subFolderPath = "")
        {
            // Config/Publish/[sub]/fileName, with the folders created on demand like the other
            // Config paths.
            return GetConfigPath(fileName, Path.Combine(SubFolderPublish, subFolderPath));
        }

        public static string GetThumbnailPath(string fileName, string subFolderPath = "")
        {
            // Config/Thumbnail/[sub]/fileName.
            return GetConfigPath(fileName, Path.Combine(SubFolderThumbnail, subFolderPath));
        }

        public static string GetProgramThumbnailPath(string programUuid)
        {
            // Config/Thumbnail/<programUuid> with no extension added and nothing created at that
            // final path; this differs from the ProgramThumbnailFolder property, which is
            // Config/ProgramThumbnail.
            return Path.Combine(CreateFolderIfNotExsit(ConfigFolder, SubFolderThumbnail), programUuid);
        }

        /// <summary>
        /// 电源策略保存路径
        /// </summary>
        ///
        /// <returns></returns>
        public static string GetPowerPolicy(string subFolderPath = "")
        {
            // The file name is fixed, so only the subfolder varies: GetPowerPolicy("dev1") gives
            // Config/PowerPolicy/dev1/PowerPolicy.json.
            return GetConfigPath(PowerPolicyFileName, Path.Combine(SubFolderPowerPolicy, subFolderPath));
        }

        public static string GetStartupPath(string fileName, string subFolderPath = "")
        {
            // Creates the subfolder beside the program if missing: GetStartupPath("texture1.jpg",
            // "Images") ensures <base>/Images and returns <base>/Images/texture1.jpg without
            // checking that the file exists.
            return Path.Combine(CreateFolderIfNotExsit(DefaultStartupFolder, subFolderPath), fileName);
        }

        public static string GetGrabTextExePath()
        {
            // <base>/rtpreview/grabtext.exe; the rtpreview folder is created if absent, and the
            // executable's presence is not checked.
            return GetStartupPath("grabtext.exe", "rtpreview");
        }

        public static string GetConfigPath(string fileName, string subFolderPath = "")
        {
            // Common route for most Config files: ensures Config and the subfolder exist, then
            // appends fileName as given.
            return Path.Combine(CreateFolderIfNotExsit(ConfigFolder, subFolderPath), fileName);
        }

        /// <summary>
        /// Returns a folder, not a file path; an empty subFolder means folderPath itself is
        /// ensured. Directory.CreateDirectory makes every missing parent, so a nested subfolder
        /// such as "Medias/Rotate/abc" works in one call.
        /// </summary>
        private static string CreateFolderIfNotExsit(string folderPath, string subFolder)
        {
            var result = folderPath;
            if (!string.IsNullOrEmpty(subFolder))
            {
                result = Path.Combine(folderPath, subFolder);
            }

            if (!Directory.Exists(result))
            {
                Directory.CreateDirectory(result);
            }

            return result;
        }

        public static string GetTextImagesCachePath(string fileName, string subFolderPath = "")
        {
            // Cache/TextImages/[sub]/fileName via GetCachePath, so an empty fileName yields an
            // empty string and creates nothing.
            return GetCachePath(fileName, string.IsNullOrEmpty(subFolderPath) ? CacheTextImage : Path.Combine(CacheTextImage, subFolderPath));
        }

        public static string GetColorfulTextImagesCachePath(string fileName, string subFolderPath = "")
        {
            // Same rules as the text image cache, under Cache/ColorfulTextImages.
            return GetCachePath(fileName, string.IsNullOrEmpty(subFolderPath) ? CacheColorfulTextImage : Path.Combine(CacheColorfulTextImage, subFolderPath));
        }

        public static string GetProgramCacheFolder(string subFolderPath = "")
        {
            // Cache/ProgramTemp/[sub]; the method returns the folder itself after creating it.
            var fullFolderPath = Path.Combine(CacheFolder, "ProgramTemp");
            if (!string.IsNullOrEmpty(subFolderPath))
            {
                fullFolderPath = Path.Combine(fullFolderPath, subFolderPath);
            }

            if (!Directory.Exists(fullFolderPath))
            {
                Directory.CreateDirectory(fullFolderPath);
            }

            return fullFolderPath;
        }

        public static string GetColorfulTextMediaCacheFolder(string subFolderPath = "")
        {
            // Cache/ColorfulTextMedia/[sub], built and created the same way as the program cache
            // folder.
            var fullFolderPath = Path.Combine(CacheFolder, "ColorfulTextMedia");
            if (!string.IsNullOrEmpty(subFolderPath))
            {
                fullFolderPath = Path.Combine(fullFolderPath, subFolderPath);
            }

            if (!Directory.Exists(fullFolderPath))
            {
                Directory.CreateDirectory(fullFolderPath);
            }

            return fullFolderPath;
        }

        public static string GetCachePath(string fileName, string subFolderPath = "")
        {
            // An empty fileName returns an empty string before any folder is touched, so callers
            // get "" rather than a folder path.
            if (string.IsNullOrEmpty(fileName)) return string.Empty;

            // Reading CacheFolder already creates Cache; only the subfolder needs the existence
            // check below.
            var folderPath = CacheFolder;
            if (!string.IsNullOrEmpty(subFolderPath))
            {
                folderPath = Path.Combine(folderPath, subFolderPath);
            }

            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }

            return Path.Combine(folderPath, fileName);
        }

        /// <summary>
        /// 视频转码路径
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="isTemp"></param>
        /// <returns></returns>
        public static string GetVideoConvertPath(string fileName, bool isTemp)
        {
            // Temporary and final transcode results go to separate Cache folders,
            // VideoConvertFileTemp and VideoConvertFile, so the two never share a folder.
            if (isTemp)
            {
                return Path.Combine(CreateFolderIfNotExsit(CacheFolder, SubFolderVideoConvertFileTemp), fileName);
            }

            return Path.Combine(CreateFolderIfNotExsit(CacheFolder, SubFolderVideoConvertFile), fileName);
        }

        /// <summary>
        /// 媒体旋转结果文件路径
        /// 文件名约定示例：abc12345_rot_90.mp4
        /// </summary>
        /// <param name="sourceMd5">源视频 md5（用于分组目录）</param>
        /// <param name="fileName">缓存文件名</param>
        /// <param name="isTemp">是否临时文件目录</param>
        public static string GetVideoRotatePath(string sourceMd5, string fileName, bool isTemp = false)
        {
            // A blank md5 or fileName returns an empty string and creates no folder.
            if (string.IsNullOrWhiteSpace(sourceMd5) || string.IsNullOrWhiteSpace(fileName))
            {
                return string.Empty;
            }

            // Example: ("abc", "abc_rot_90.mp4", true) gives
            // Cache/VideoRotateFileTemp/abc/abc_rot_90.mp4; with isTemp false the folder is
            // VideoRotateFile instead.
            var subFolder = isTemp ? SubFolderVideoRotateFileTemp : SubFolderVideoRotateFile;
            return Path.Combine(CreateFolderIfNotExsit(CacheFolder, Path.Combine(subFolder, sourceMd5)), fileName);
        }

        /// <summary>
        /// 视频后处理封面图路径：
        /// Cache/VideoRotateThumb/{sourceMd5}/{fileName}
        /// </summary>
        public static string GetVideoRotateThumbPath(string sourceMd5, string fileName)
        {
            if (string.IsNullOrWhiteSpace(sourceMd5) || string.IsNullOrWhiteSpace(fileName))
            {
                return string.Empty;
            }

            // Cache/VideoRotateThumb/<md5>/fileName, with the same blank-input rule as
            // GetVideoRotatePath.
            return Path.Combine(CreateFolderIfNotExsit(CacheFolder, Path.Combine(SubFolderVideoRotateThumb, sourceMd5)), fileName);
        }

        /// <summary>
        /// 判断路径是否位于视频后处理缓存目录内（旋转产物 / 转码产物 / 封面图）。
        /// 用于区分"转码缓存"和"用户原始文件"，避免在 UI 切换到其它媒体时误清理旋转缓存。
        /// </summary>
        public static bool IsUnderVideoRotateCache(string? path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            // Reading CacheFolder creates Cache as a side effect, even though this method only
            // checks a path.
            var cacheFolder = CacheFolder;
            if (string.IsNullOrEmpty(cacheFolder))
            {
                return false;
            }

            // GetFullPath resolves relative parts and ".." segments so the prefix test compares
            // absolute paths; a relative input is resolved against the current directory.
            var fullPath = Path.GetFullPath(path);
            var rotateFile = Path.GetFullPath(Path.Combine(cacheFolder, SubFolderVideoRotateFile));
            var rotateFileTemp = Path.GetFullPath(Path.Combine(cacheFolder, SubFolderVideoRotateFileTemp));
            var rotateThumb = Path.GetFullPath(Path.Combine(cacheFolder, SubFolderVideoRotateThumb));

            // A plain case-insensitive string prefix test against the three rotate roots; a path
            // equal to a root also counts.
            return fullPath.StartsWith(rotateFile, StringComparison.OrdinalIgnoreCase)
                   || fullPath.StartsWith(rotateFileTemp, StringComparison.OrdinalIgnoreCase)
                   || fullPath.StartsWith(rotateThumb, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 视频分割结果文件路径
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="isTemp"></param>
        /// <returns></returns>
        public static string GetVideoSplitPath(string fileName)
        {
            // The single-argument overload always targets the final VideoSplitFile folder.
            return GetVideoSplitPath(fileName, false);
        }

        public static string GetVideoSplitPath(string fileName, bool isTemp)
        {
            if (isTemp)
            {
                return Path.Combine(CreateFolderIfNotExsit(CacheFolder, SubFolderVideoSplitFileTemp), fileName);
            }

            return Path.Combine(CreateFolderIfNotExsit(CacheFolder, SubFolderVideoSplitFile), fileName);
        }

        /// <summary>
        /// 视频组合结果文件路径
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="isTemp"></param>
        /// <returns></returns>
        public static string GetVideoSplicePath(string fileName, bool isTemp)
        {
            if (isTemp)
            {
                // Splice results follow the same temp and final split: Cache/VideoSpliceFileTemp
                // or Cache/VideoSpliceFile.
                return Path.Combine(CreateFolderIfNotExsit(CacheFolder, SubFolderVideoSpliceFileTemp), fileName);
            }

            return Path.Combine(CreateFolderIfNotExsit(CacheFolder, SubFolderVideoSpliceFile), fileName);
        }

        /// <summary>
        /// 检查文件夹是否存在，如果不存在创建
        /// </summary>
        /// <param name="path">文件或者文件夹路径</param>
        /// <param name="isFolderPath">传入的是不是文件夹路径</param>
        /// <returns>返回路径</returns>
        private static string CreateFolderIfNotExist(string path, bool isFolderPath = true)
        {
            // Returns "" for empty input, and also when a file path has no directory part, such as
            // a bare "a.json".
            if (string.IsNullOrEmpty(path))
            {
                return "";
            }

            var folderPath = path;

            // With isFolderPath false only the parent is created, so DbPath returns
            // Config/DB/DBV2.sqlite with Config/DB existing but no database file made.
            if (!isFolderPath)
            {
                folderPath = Path.GetDirectoryName(path);
            }

            if (string.IsNullOrEmpty(folderPath))
            {
                return "";
            }

            // 检查文件夹是否已经存在
            if (!Directory.Exists(folderPath))
            {
                // 不存在就创建
                Directory.CreateDirectory(folderPath);
            }

            // Returns the original argument, whether file or folder, not folderPath.
            return path;
        }

        private static string GetTodayName()
        {
            return DateTime.Now.ToString("yyyy-MM-dd");
        }

        /// <summary>
        /// Ai媒体路径
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="subFolderPath"></param>
        /// <returns></returns>
        public static string GetAiMediaPath(string fileName, string subFolderPath = "")
        {
            // Config/AiMedia/[sub]/fileName, with both folders created.
            return Path.Combine(CreateFolderIfNotExsit(AiMediaFolder, subFolderPath), fileName);
        }

        /// <summary>
        /// AI语音文件缓存
        /// </summary>
        /// <param name="subFolderPath"></param>
        /// <returns></returns>
        public static string GetTemplateAiFolder(string subFolderPath = "")
        {
            // Cache/templateAi/[sub], created through CreateFolderIfNotExist and returned as a
            // folder path.
            var fullFolderPath = Path.Combine(CacheFolder, "templateAi");
            if (!string.IsNullOrEmpty(subFolderPath))
            {
                fullFolderPath = Path.Combine(fullFolderPath, subFolderPath);
            }

            return CreateFolderIfNotExist(fullFolderPath);
        }

        public static string GetTemplateAiPath(string fileName,string subFolderPath)
        {
            // An empty fileName returns an empty string without creating the templateAi folder.
            if (string.IsNullOrEmpty(fileName)) return string.Empty;
            return Path.Combine(GetTemplateAiFolder(subFolderPath), fileName);
        }
    }
}
