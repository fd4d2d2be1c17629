/*
 * Turns a beautify result payload into a self-contained local page. It gathers the manifest fonts
 * and remote image URLs, downloads each into the shared font and image directories under stable
 * hash-based names, and registers the fonts with the font registrar. It then rewrites the HTML
 * through the document processor and writes index.html and layers.json into a per-page temp
 * directory. All downloads go through DownloadSharedAsync, which reuses any non-empty file already
 * at the stable name, so pages share one copy of each resource. EnsurePageFontsAsync works on a
 * page already on disk, re-listing fonts named in its @font-face rules and fetching missing ones
 * through the result.json beside it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Brireria.Base.Log;
using Brireria.Base.Network.Http.Download;
using Brireria.Core.AiBeautify.Model;

namespace Brireria.Core.AiBeautify.Asset
{
	//  下载与本地化编排
	public sealed class AiBeautifyResourceLocalizer
	{
		/// <summary>
		/// Percentage that Report sends when total is zero and the call is in the font phase;
		/// otherwise progress is done/total scaled to 100.
		/// </summary>
		private const int FontProgressWeight = 20;

		/// <summary>
		/// Bounds each regex match attempt so a large page cannot stall font scanning; on timeout
		/// EnsurePageFontsAsync logs the error and gives up.
		/// </summary>
		private static readonly TimeSpan FontFamilySourceMatchTimeout = TimeSpan.FromSeconds(1d);

		private static readonly Regex FontFamilySourceRegex = new Regex(
			"@font-face\\s*\\{[^}]*?font-family:\\s*['\"](?<fontFamily>[^'\"]+)['\"][^}]*?src:\\s*url\\(\\s*['\"]?(?<fontSource>[^'\"\\)]+)",
			RegexOptions.IgnoreCase | RegexOptions.Compiled, FontFamilySourceMatchTimeout);

		private readonly AiBeautifyAssetStore _store;
		private readonly IAiBeautifyFontRegistrar _fontRegistrar;
		private readonly AiBeautifyHtmlDocumentProcessor _htmlProcessor;
		private readonly UrlFileDownloader _downloader;

		public AiBeautifyResourceLocalizer(AiBeautifyAssetStore store, IAiBeautifyFontRegistrar fontRegistrar,
			AiBeautifyHtmlDocumentProcessor htmlProcessor, UrlFileDownloader downloader = null)
		{
			_store = store ?? throw new ArgumentNullException(nameof(store));
			_fontRegistrar = fontRegistrar ?? throw new ArgumentNullException(nameof(fontRegistrar));
			_htmlProcessor = htmlProcessor ?? throw new ArgumentNullException(nameof(htmlProcessor));
			// A downloader is created when none is injected, so the field is never null.
			_downloader = downloader ?? new UrlFileDownloader();
		}

		/// <summary>确保页面引用的字体已可用。</summary>
		public async Task EnsurePageFontsAsync(string indexHtmlPath, CancellationToken cancellationToken = default)
		{
			// A missing path, a missing page or a path without a directory makes this a no-op
			// rather than an error.
			if (string.IsNullOrWhiteSpace(indexHtmlPath) || !File.Exists(indexHtmlPath))
			{
				return;
			}

			var pageDir = Path.GetDirectoryName(indexHtmlPath);
			if (string.IsNullOrWhiteSpace(pageDir))
			{
				return;
			}

			var html = await File.ReadAllTextAsync(indexHtmlPath, cancellationToken).ConfigureAwait(false);

			// result.json is optional; without it, or when TryParse yields null, fonts that are
			// neither registered nor on disk are only logged.
			AiBeautifyResultPayload payload = null;
			var resultPath = Path.Combine(pageDir, "result.json");
			if (File.Exists(resultPath))
			{
				var resultJsonText = await File.ReadAllTextAsync(resultPath, cancellationToken).ConfigureAwait(false);
				payload = AiBeautifyResultDataParser.TryParse(resultJsonText);
			}

			MatchCollection matches;

			try
			{
				matches = FontFamilySourceRegex.Matches(html);
			}
			catch (RegexMatchTimeoutException timeoutException)
			{
				NLogHelper.LogError((LogModuleType)2, "【AiBeautify】解析页面字体超时 path=" + indexHtmlPath,
					timeoutException, "EnsurePageFontsAsync",
					"C:\\home\\jenkins\\agent\\workspace\\VPlayer\\StandAlone\\TalleDex_PKG\\code\\CoreAiBeautify\\Asset\\AiBeautifyResourceLocalizer.cs",
					320);
				return;
			}

			foreach (Match match in matches)
			{
				cancellationToken.ThrowIfCancellationRequested();
				var family = match.Groups["fontFamily"].Value.Trim();
				var fontSource = match.Groups["fontSource"].Value.Trim();
				// Skips empty families, sources that are http(s) URLs, and families the registrar
				// already maps to an existing file. Because && binds tighter than ||, the
				// registrar is asked only when the first two tests fail.
				if (string.IsNullOrWhiteSpace(family) || IsHttpUrl(fontSource)
				                                      || _fontRegistrar.TryGetExistingFont(family, out var registeredPath)
				                                      && !string.IsNullOrWhiteSpace(registeredPath)
				                                      && File.Exists(registeredPath))
				{
					continue;
				}

				// A relative source is resolved against the page directory; a file found there is
				// only listed under the family, not registered again.
				var localPath = ResolvePageFontPath(pageDir, fontSource);
				if (localPath != null && File.Exists(localPath))
				{
					_fontRegistrar.EnsureFamilyListed(family, localPath);
					continue;
				}

				// Falls back to the manifest entry whose trimmed family matches
				// case-insensitively.
				var manifestFont = payload?.Fonts.FirstOrDefault(
					x => string.Equals(x.Family?.Trim(), family, StringComparison.OrdinalIgnoreCase));
				var fontUrl = manifestFont?.Url;
				if (!IsHttpUrl(fontUrl))
				{
					NLogHelper.LogInfo((LogModuleType)2, "【AiBeautify】页面字体不在列表且无法补下载 family=" + family,
						"EnsurePageFontsAsync",
						"C:\\home\\jenkins\\agent\\workspace\\VPlayer\\StandAlone\\TalleDex_PKG\\code\\CoreAiBeautify\\Asset\\AiBeautifyResourceLocalizer.cs",
						355);
					continue;
				}

				// Fonts go to the shared fonts directory, not the page directory, so later pages
				// reuse the same file.
				var (success, _, fileName, statusCode)
					= await DownloadSharedAsync(fontUrl, _store.FontsDir, cancellationToken).ConfigureAwait(false);
				if (!success)
				{
					NLogHelper.LogInfo((LogModuleType)2,
						$"【AiBeautify】页面字体补下载失败 family={family} status={statusCode}", "EnsurePageFontsAsync",
						"C:\\home\\jenkins\\agent\\workspace\\VPlayer\\StandAlone\\TalleDex_PKG\\code\\CoreAiBeautify\\Asset\\AiBeautifyResourceLocalizer.cs",
						365);
					continue;
				}

				var downloadedPath = Path.Combine(_store.FontsDir, fileName);
				var registered = _fontRegistrar.RegisterFontFile(downloadedPath);
				// When the file declares a family name other than the one the page uses, an alias
				// maps the page's name to that file.
				if (!string.IsNullOrWhiteSpace(registered)
				    && !string.Equals(registered, family, StringComparison.OrdinalIgnoreCase))
				{
					_fontRegistrar.RegisterFamilyAlias(family, downloadedPath, registered);
				}

				_fontRegistrar.EnsureFamilyListed(family, downloadedPath);
			}
		}

		/// <summary>执行 HTML 中转本地化流程。</summary>
		public async Task<AiBeautifyLocalizeResult> LocalizeAsync(string playListUuid, string pageUuid,
			AiBeautifyResultPayload payload, IProgress<int> progress = null, CancellationToken cancellationToken = default)
		{
			// An empty RenderHtml is reported as retryable before anything is written to disk.
			ArgumentNullException.ThrowIfNull(payload);
			if (string.IsNullOrWhiteSpace(payload.RenderHtml))
			{
				return Fail(AiBeautifyLocalizeFailKind.Retryable);
			}

			string tempDir = null;
			try
			{
				tempDir = _store.PrepareTempPageDir(playListUuid, pageUuid);
				// Keeps one manifest entry per family, compared case-insensitively after trimming,
				// and the first one wins; "Foo" and " foo " collapse to the first.
				var manifestFonts = payload.Fonts
					.Where(font => !string.IsNullOrWhiteSpace(font.Family))
					.GroupBy(font => font.Family.Trim(), StringComparer.OrdinalIgnoreCase)
					.Select(group => group.First())
					.ToList();
				// Image URLs come from image layers first, then any remote image in the HTML not
				// already listed; order is kept and duplicates compare ordinally.
				var imageUrls = payload.Layers
					.Where(layer => string.Equals(layer.Type, "image", StringComparison.OrdinalIgnoreCase))
					.Select(layer => layer.Src)
					.Where(IsHttpUrl)
					.Distinct(StringComparer.Ordinal)
					.ToList();
				foreach (var url in AiBeautifyHtmlDocumentProcessor.ExtractRemoteImageUrls(payload.RenderHtml))
				{
					if (!imageUrls.Contains(url, StringComparer.Ordinal))
					{
						imageUrls.Add(url);
					}
				}

				// Each font and each image is one step: with 2 fonts and 3 images the first font
				// reports 20 and the last image 100.
				var total = manifestFonts.Count + imageUrls.Count;
				var done = 0;
				var localizedFonts = new List<AiBeautifyLocalizedFont>(manifestFonts.Count);
				var imageSrcMap = new Dictionary<string, string>(StringComparer.Ordinal);

				foreach (var font in manifestFonts)
				{
					cancellationToken.ThrowIfCancellationRequested();
					var family = font.Family.Trim();
					string localPath;
					// An already registered font is copied into the shared fonts directory so the
					// page can reference it by a relative path.
					if (_fontRegistrar.TryGetExistingFont(family, out var existingPath)
					    && !string.IsNullOrWhiteSpace(existingPath)
					    && File.Exists(existingPath))
					{
						localPath = MaterializeExistingFont(family, existingPath);
						NLogHelper.LogDebug((LogModuleType)2, "【AiBeautify】复用已注册字体 family=" + family
						                                      + " file=" + Path.GetFileName(localPath), "LocalizeAsync",
							"C:\\home\\jenkins\\agent\\workspace\\VPlayer\\StandAlone\\TalleDex_PKG\\code\\CoreAiBeautify\\Asset\\AiBeautifyResourceLocalizer.cs",
							131);
					}
					else
					{
						if (!IsHttpUrl(font.Url))
						{
							NLogHelper.LogInfo((LogModuleType)2, "【AiBeautify】字体缺少有效下载地址 family=" + family,
								"LocalizeAsync",
								"C:\\home\\jenkins\\agent\\workspace\\VPlayer\\StandAlone\\TalleDex_PKG\\code\\CoreAiBeautify\\Asset\\AiBeautifyResourceLocalizer.cs",
								139);
							// A font with no http(s) URL fails the whole page, since it can
							// neither be reused nor fetched.
							return FailAfterCleanup(tempDir, AiBeautifyLocalizeFailKind.Retryable);
						}

						var (success, expired, fileName, statusCode) =
							await DownloadSharedAsync(font.Url, _store.FontsDir, cancellationToken).ConfigureAwait(false);
						if (!success)
						{
							NLogHelper.LogInfo((LogModuleType)2,
								$"【AiBeautify】字体下载失败 expired={expired} status={statusCode} family={family}",
								"LocalizeAsync",
								"C:\\home\\jenkins\\agent\\workspace\\VPlayer\\StandAlone\\TalleDex_PKG\\code\\CoreAiBeautify\\Asset\\AiBeautifyResourceLocalizer.cs",
								152);
							// Status 403, 404 or 410 from DownloadSharedAsync makes the result
							// SourceExpired; any other failure is Retryable.
							return FailAfterCleanup(tempDir,
								expired ? AiBeautifyLocalizeFailKind.SourceExpired : AiBeautifyLocalizeFailKind.Retryable);
						}

						localPath = Path.Combine(_store.FontsDir, fileName);
						var registeredFamily = _fontRegistrar.RegisterFontFile(localPath);
						// An empty family from the registrar means the file could not be
						// registered; the downloaded file is left in the shared directory.
						if (string.IsNullOrWhiteSpace(registeredFamily))
						{
							NLogHelper.LogInfo((LogModuleType)2,
								"【AiBeautify】字体注册失败 family=" + family + " file=" + fileName, "LocalizeAsync",
								"C:\\home\\jenkins\\agent\\workspace\\VPlayer\\StandAlone\\TalleDex_PKG\\code\\CoreAiBeautify\\Asset\\AiBeautifyResourceLocalizer.cs",
								166);
							return FailAfterCleanup(tempDir, AiBeautifyLocalizeFailKind.Retryable);
						}

						NLogHelper.LogDebug((LogModuleType)2,
							$"【AiBeautify】字体已注册 manifestFamily={family} registeredFamily={registeredFamily} file={fileName}",
							"LocalizeAsync",
							"C:\\home\\jenkins\\agent\\workspace\\VPlayer\\StandAlone\\TalleDex_PKG\\code\\CoreAiBeautify\\Asset\\AiBeautifyResourceLocalizer.cs",
							172);
						if (!string.Equals(registeredFamily, family, StringComparison.OrdinalIgnoreCase))
						{
							_fontRegistrar.RegisterFamilyAlias(family, localPath, registeredFamily);
						}
					}

					// Paths handed to the HTML processor are relative to the temp page directory
					// and use forward slashes.
					localizedFonts.Add(new AiBeautifyLocalizedFont(family, ToWebRelativePath(tempDir, localPath)));
					done++;
					Report(progress, done, total, true);
				}

				foreach (var url in imageUrls)
				{
					cancellationToken.ThrowIfCancellationRequested();
					var (success, expired, fileName, statusCode) =
						await DownloadSharedAsync(url, _store.ImagesDir, cancellationToken).ConfigureAwait(false);
					if (!success)
					{
						NLogHelper.LogInfo((LogModuleType)2,
							$"【AiBeautify】图片下载失败 expired={expired} status={statusCode} url={url}", "LocalizeAsync",
							"C:\\home\\jenkins\\agent\\workspace\\VPlayer\\StandAlone\\TalleDex_PKG\\code\\CoreAiBeautify\\Asset\\AiBeautifyResourceLocalizer.cs",
							204);
						return FailAfterCleanup(tempDir,
							expired ? AiBeautifyLocalizeFailKind.SourceExpired : AiBeautifyLocalizeFailKind.Retryable);
					}

					var localPath = Path.Combine(_store.ImagesDir, fileName);
					// Maps the original URL to its local relative path; the HTML processor uses
					// this map to rewrite image sources.
					imageSrcMap[url] = ToWebRelativePath(tempDir, localPath);
					NLogHelper.LogDebug((LogModuleType)2, "【AiBeautify】图片已本地化 file=" + fileName, "LocalizeAsync",
						"C:\\home\\jenkins\\agent\\workspace\\VPlayer\\StandAlone\\TalleDex_PKG\\code\\CoreAiBeautify\\Asset\\AiBeautifyResourceLocalizer.cs",
						216);
					done++;
					Report(progress, done, total, false);
				}

				var localizedHtml = _htmlProcessor.Process(payload.RenderHtml, imageSrcMap, localizedFonts);
				// Any remote image still present after rewriting fails the page as
				// BeautifyContentInvalid, not Retryable, and only the first URL is logged as a
				// sample.
				var residualRemote = AiBeautifyHtmlDocumentProcessor.ExtractRemoteImageUrls(localizedHtml);
				if (residualRemote.Count > 0)
				{
					var sample = residualRemote.FirstOrDefault() ?? string.Empty;
					NLogHelper.LogWarn((LogModuleType)2,
						$"【AiBeautify】本地化后仍有远程图 count={residualRemote.Count} sample={sample}",
						"LocalizeAsync",
						"C:\\home\\jenkins\\agent\\workspace\\VPlayer\\StandAlone\\TalleDex_PKG\\code\\CoreAiBeautify\\Asset\\AiBeautifyResourceLocalizer.cs",
						235);
					return FailAfterCleanup(tempDir, AiBeautifyLocalizeFailKind.BeautifyContentInvalid);
				}

				var tempIndex = Path.Combine(tempDir, "index.html");
				// UTF8Encoding(false) writes the file without a byte order mark.
				await File.WriteAllTextAsync(tempIndex, localizedHtml, new System.Text.UTF8Encoding(false),
					cancellationToken).ConfigureAwait(false);

				// Layers are parsed from the rewritten HTML, with the shared images directory
				// passed in, so they refer to the localized files.
				var layers = AiBeautifyHtmlLayerParser.Parse(localizedHtml, _store.ImagesDir);
				await File.WriteAllTextAsync(Path.Combine(tempDir, "layers.json"),
						JsonSerializer.Serialize(layers),
						new System.Text.UTF8Encoding(false), cancellationToken)
					.ConfigureAwait(false);

				progress?.Report(100);
				return new AiBeautifyLocalizeResult { Success = true, TempIndexHtmlPath = tempIndex };
			}
			catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
			{
				// Cancellation requested through this token removes the partial page and rethrows;
				// an OperationCanceledException from another source reaches the general handler
				// and becomes Retryable.
				CleanupTempDirectory(tempDir);
				throw;
			}
			catch (Exception exception)
			{
				// Any other thrown exception is logged and reported as Retryable after the temp
				// directory is removed.
				CleanupTempDirectory(tempDir);
				NLogHelper.LogError((LogModuleType)2, "【AiBeautify】HTML 本地化失败", exception, "LocalizeAsync",
					"C:\\home\\jenkins\\agent\\workspace\\VPlayer\\StandAlone\\TalleDex_PKG\\code\\CoreAiBeautify\\Asset\\AiBeautifyResourceLocalizer.cs",
					275);
				return Fail(AiBeautifyLocalizeFailKind.Retryable);
			}
		}

		/// <summary>解析页面内字体的完整路径，仅接受位于资源根目录下的路径。</summary>
		private string ResolvePageFontPath(string pageDir, string fontSource)
		{
			// URL escapes are decoded and forward slashes turned into the platform separator, so
			// fonts/My%20Font.ttf becomes fonts\My Font.ttf on Windows.
			var relativePath = Uri.UnescapeDataString(fontSource).Replace('/', Path.DirectorySeparatorChar);
			string fullPath;
			try
			{
				// Rooted sources are used as they are; GetFullPath also collapses .. segments
				// before the root check below.
				fullPath = Path.GetFullPath(Path.IsPathRooted(relativePath)
					? relativePath
					: Path.Combine(pageDir, relativePath));
			}
			catch (Exception exception)
			{
				NLogHelper.LogError((LogModuleType)2, "【AiBeautify】解析页面字体路径失败 fontSource=" + fontSource, exception,
					"ResolvePageFontPath",
					"C:\\home\\jenkins\\agent\\workspace\\VPlayer\\StandAlone\\TalleDex_PKG\\code\\CoreAiBeautify\\Asset\\AiBeautifyResourceLocalizer.cs",
					395);
				return null;
			}

			var root = Path.GetFullPath(_store.Root);
			// Only paths that begin with the store root, compared case-insensitively, are
			// returned; anything else gives null and the caller falls back to the manifest.
			if (!fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
			{
				return null;
			}

			return fullPath;
		}

		/// <summary>已有字体文件复制到字体目录，返回其本地路径。</summary>
		private string MaterializeExistingFont(string family, string sourcePath)
		{
			var fileName = BuildExistingFontFileName(family, sourcePath);
			var resourcePath = Path.Combine(_store.FontsDir, fileName);
			// If the registered font already sits at the target name, nothing is copied.
			if (Path.GetFullPath(sourcePath).Equals(Path.GetFullPath(resourcePath),
				    StringComparison.OrdinalIgnoreCase))
			{
				return resourcePath;
			}

			// A non-empty file at the target name is reused; the name depends on family and source
			// file name, not on the file's contents.
			if (File.Exists(resourcePath)
			    && new FileInfo(resourcePath).Length > 0L)
			{
				return resourcePath;
			}

			Directory.CreateDirectory(_store.FontsDir);
			// Copying to a unique side file and then moving it over the target keeps a
			// half-written copy from ever sitting at the target name.
			var copyPath = resourcePath + ".copying-" + Guid.NewGuid().ToString("N");
			try
			{
				File.Copy(sourcePath, copyPath, true);
				File.Move(copyPath, resourcePath, true);
				return resourcePath;
			}
			finally
			{
				// The side file is left only when the copy or move threw; errors deleting it are
				// logged, so they do not replace the exception already in flight.
				try
				{
					if (File.Exists(copyPath))
					{
						File.Delete(copyPath);
					}
				}
				catch (Exception exception)
				{
					NLogHelper.LogError((LogModuleType)2, "【AiBeautify】清理字体复制临时文件失败 path=" + copyPath, exception,
						"MaterializeExistingFont",
						"C:\\home\\jenkins\\agent\\workspace\\VPlayer\\StandAlone\\TalleDex_PKG\\code\\CoreAiBeautify\\Asset\\AiBeautifyResourceLocalizer.cs",
						446);
				}
			}
		}

		private async Task<(bool Success, bool Expired, string FileName, int StatusCode)> DownloadSharedAsync(string url,
			string sharedDir, CancellationToken cancellationToken)
		{
			// The name depends only on the URL, so one URL always maps to the same file within a
			// directory.
			var fileName = BuildStableFileName(url, sharedDir);
			var localPath = Path.Combine(sharedDir, fileName);
			// A non-empty file counts as a finished download and is reported with status 200
			// without a request; an empty file is downloaded again.
			if (File.Exists(localPath) && new FileInfo(localPath).Length > 0)
			{
				NLogHelper.LogDebug((LogModuleType)2, "【AiBeautify】命中资源缓存 file=" + fileName, "DownloadSharedAsync",
					"C:\\home\\jenkins\\agent\\workspace\\VPlayer\\StandAlone\\TalleDex_PKG\\code\\CoreAiBeautify\\Asset\\AiBeautifyResourceLocalizer.cs",
					463);
				return (true, false, fileName, 200);
			}

			var result = await _downloader.DownloadAsync(url, localPath, null, cancellationToken).ConfigureAwait(false);
			if (result.IsSuccess)
			{
				return (true, false, fileName, result.StatusCode);
			}

			// Removing any file left at the target after a failure keeps the non-empty check above
			// from treating it as a completed download.
			try
			{
				if (File.Exists(localPath))
				{
					File.Delete(localPath);
				}
			}
			catch (Exception exception)
			{
				NLogHelper.LogError((LogModuleType)2, "【AiBeautify】清理下载失败文件异常 file=" + localPath, exception,
					"DownloadSharedAsync",
					"C:\\home\\jenkins\\agent\\workspace\\VPlayer\\StandAlone\\TalleDex_PKG\\code\\CoreAiBeautify\\Asset\\AiBeautifyResourceLocalizer.cs",
					488);
			}

			var expired = result.StatusCode is 403 or 404 or 410;
			return (false, expired, fileName, result.StatusCode);
		}

		internal static string BuildStableFileName(string url, string sharedDir)
		{
			var extension = "file.bin";
			try
			{
				if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
				{
					extension = Path.GetFileName(uri.LocalPath);
				}
			}
			catch (Exception exception)
			{
				NLogHelper.LogError((LogModuleType)2, "【AiBeautify】提取资源文件名失败 url=" + url, exception,
					"BuildStableFileName",
					"C:\\home\\jenkins\\agent\\workspace\\VPlayer\\StandAlone\\TalleDex_PKG\\code\\CoreAiBeautify\\Asset\\AiBeautifyResourceLocalizer.cs",
					514);
			}

			if (string.IsNullOrWhiteSpace(extension))
			{
				extension = "file.bin";
			}

			extension = SanitizeFileName(extension);
			var hash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(url))).ToLowerInvariant();
			return hash[..8] + "_" + extension;
		}

		private static string BuildExistingFontFileName(string family, string sourcePath)
		{
			// A source without an extension gets ".font"; one without a base name uses the family
			// instead.
			var extension = Path.GetExtension(sourcePath);
			if (string.IsNullOrWhiteSpace(extension))
				extension = ".font";

			var sourceName = Path.GetFileNameWithoutExtension(sourcePath);
			if (string.IsNullOrWhiteSpace(sourceName))
				sourceName = family;

			// The prefix hashes the upper-cased family, so "Foo" and "foo" share one file name
			// when the source file is the same.
			var hash = Convert.ToHexString(SHA256.HashData(
				System.Text.Encoding.UTF8.GetBytes(family.ToUpperInvariant()))).ToLowerInvariant();
			return hash[..8] + "_" + SanitizeFileName(sourceName) + extension;
		}

		private static string SanitizeFileName(string value)
		{
			// Each character that is invalid in a file name on this platform becomes an
			// underscore.
			foreach (var invalid in Path.GetInvalidFileNameChars())
			{
				value = value.Replace(invalid, '_');
			}

			return value;
		}

		private static bool IsHttpUrl(string value)
		{
			// Only absolute http or https URIs pass; null, relative paths and other schemes such
			// as data: or file: return false.
			return Uri.TryCreate(value, UriKind.Absolute, out var uri)
			       && (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
			           || uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase));
		}

		private static string ToWebRelativePath(string pageDir, string assetPath)
		{
			// Separators are normalised to forward slashes so the path is usable as an HTML or CSS
			// reference on any platform.
			var relativePath = Path.GetRelativePath(pageDir, assetPath);
			return relativePath.Replace(Path.DirectorySeparatorChar, '/')
				.Replace(Path.AltDirectorySeparatorChar, '/');
		}

		private static void Report(IProgress<int> progress, int done, int total,
			bool isFontPhase)
		{
			if (progress == null)
			{
				return;
			}

			// With no steps at all there is no ratio, so a fixed value is sent instead.
			if (total <= 0)
			{
				progress.Report(isFontPhase ? FontProgressWeight : 100);
				return;
			}

			// Rounded to the nearest percent and clamped to 0–100, e.g. 1 of 3 gives 33.
			var value = (int)Math.Round(done / (double)total * 100d);
			progress.Report(Math.Clamp(value, 0, 100));
		}

		private static AiBeautifyLocalizeResult FailAfterCleanup(string tempDir, AiBeautifyLocalizeFailKind kind)
		{
			// Removes the partial page before returning, so a failed result leaves no temp page
			// behind unless the deletion itself fails.
			CleanupTempDirectory(tempDir);
			return Fail(kind);
		}

		private static void CleanupTempDirectory(string tempDir)
		{
			// A null tempDir means PrepareTempPageDir did not return, so there is nothing to
			// remove.
			if (string.IsNullOrWhiteSpace(tempDir) || !Directory.Exists(tempDir))
			{
				return;
			}

			try
			{
				// Deletion errors are only logged, so cleanup never replaces the result or
				// exception being returned.
				Directory.Delete(tempDir, true);
			}
			catch (Exception ex)
			{
				NLogHelper.LogError((LogModuleType)2, "【AiBeautify】清理页面临时目录失败 path=" + tempDir,
					ex, "CleanupTempDirectory",
					"C:\\home\\jenkins\\agent\\workspace\\VPlayer\\StandAlone\\TalleDex_PKG\\code\\CoreAiBeautify\\Asset\\AiBeautifyResourceLocalizer.cs",
					614);
			}
		}

		/// <summary>
		/// Failure results carry only the kind; TempIndexHtmlPath is left unset.
		/// </summary>
		private static AiBeautifyLocalizeResult Fail(AiBeautifyLocalizeFailKind kind)
		{
			return new AiBeautifyLocalizeResult { Success = false, FailKind = kind };
		}
	}
}
