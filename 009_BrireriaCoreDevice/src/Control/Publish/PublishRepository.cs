/*
 * Publishes a program to one device over LAN: files are deduplicated by local path and uploaded
 * one at a time through RetryTransferFile, each upload starting from the previous one's callback,
 * and after the last the publish command is posted. Upload progress from all files is summed into
 * one percentage, and each path ends with one call to requestCallback.
 */
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using brireria.Core.Device.Model.Publish;
using brireria.Core.Device.Model.Publish.Enum;
using Brireria.Core.Device.Control.Publish;
using Brireria.Core.Device.Control.Publish.Lan;
using Brireria.Core.TaskCenter;

namespace brireria.Core.Device.Control.Publish
{
	/// <summary>
	/// 局域网节目发布：按顺序把节目文件（计划 JSON、配置、缩略图、媒体、字体）上传到设备节目目录，
	/// 全部上传后发送发布命令（节目信息、方案类型、文件清单）。
	/// 结果码：0 成功，2 取消，4 发布命令失败，6 上传失败，-1 请求不是 PublishRequest。
	/// </summary>
	public class PublishRepository : BasePublishRepository, IPublishRepository
	{
		private const string ProgramPath = "/sdcard/nova/viplex_terminal/program/";
		private const string PublishPath = "/terminal/core/v1/program/publish";

		public PublishRepository(DeviceModel deviceModel) : base(deviceModel)
		{
		}

		public void Publish(ProgressCallback progressCallback, RequestCallback requestCallback,
			List<FileDetailInfo> fileDetailInfos, BasePublishRequest basePublishRequest, CancellationTokenSource cancellationTokenSource = null)
		{
			// Any other request type fails at once with code -1 and uploads nothing.
			if (basePublishRequest is not PublishRequest request)
			{
				Fail(requestCallback, -1, "Publish_Error");
				return;
			}

			// 同一路径只上传一次
			var files = fileDetailInfos.GroupBy(x => x.FileInfo.Path).Select(x => x.First()).ToList();
			var token = cancellationTokenSource?.Token ?? CancellationToken.None;
			var allFileSize = files.Sum(x => x.FileInfo.FileSize);
			long transferred = 0;
			var progress = 0;

			void OnProgress(long added)
			{
				transferred += added;
				// Integer percent of all bytes; 250 of 1000 gives 25, and a zero total stays 0 so
				// nothing is reported.
				var current = allFileSize > 0 ? (int)(transferred * 100 / allFileSize) : 0;
				// 每增加 1% 报告一次；以文件传输阶段报告，任务把它放在传输所占的进度区间内
				if (current - progress >= 1)
				{
					// After a retry's negative delta the percent falls below this value, and no
					// report follows until it passes it again.
					progress = current;
					progressCallback?.Invoke(CustomTaskStatus.TransferingFile, progress);
				}
			}

			void TransferNext(int index)
			{
				// Checked before each upload and before the command, so cancelling between files
				// ends with code 2.
				if (token.IsCancellationRequested)
				{
					Fail(requestCallback, 2, "TaskCenter_Failed_PublishCancel");
					return;
				}

				// An empty list reaches here at once and posts the command with no uploads.
				if (index == files.Count)
				{
					SendPublish(request, files, requestCallback);
					return;
				}

				var fileInfo = files[index].FileInfo;
				// Both the upload and the command's file list use RemoteName, so the names agree.
				RetryTransferFile(fileInfo.Path, ProgramPath + RemoteName(files[index]), result =>
				{
					NLogHelper.LogDebug(LogModuleType.Publish, $"{DeviceModel.Sn} 节目发布，上传 {fileInfo.Path} code={result.Code}");
					if (!result.IsSuccess)
					{
						// A failure after cancellation reports code 2 rather than 6.
						if (token.IsCancellationRequested)
						{
							Fail(requestCallback, 2, "TaskCenter_Failed_PublishCancel");
						}
						else
						{
							Fail(requestCallback, 6, "Publish_Error", result.OriginalData);
						}
						return;
					}
					// Only a success starts the next file, keeping uploads strictly one after
					// another.
					TransferNext(index + 1);
				}, OnProgress, token);
			}

			TransferNext(0);
		}

		private void SendPublish(PublishRequest request, List<FileDetailInfo> files, RequestCallback requestCallback)
		{
			var content = new
			{
				programInfo = request.ProgramInfo,
				solutionType = request.SolutionType.ToString(),
				files = files.Select(x => new
				{
					type = x.FileType.ToString(),
					name = RemoteName(x),
					md5 = x.FileInfo.MD5,
					size = x.FileInfo.FileSize
				})
			};
			SendPost<object>(PublishPath, content, result =>
			{
				NLogHelper.LogDebug(LogModuleType.Publish, $"{DeviceModel.Sn} 节目发布，发布命令 code={result.Code} message={result.Message}");
				if (result.IsSuccess)
				{
					requestCallback?.Invoke(ResultData<string>.Success());
				}
				else
				{
					Fail(requestCallback, 4, "Publish_Error", result.OriginalData);
				}
			});
		}

		/// <summary>
		/// 设备上的文件名：字体或未给名称时取本地文件名，否则取给定名称（媒体为 MD5 加扩展名）
		/// </summary>
		private static string RemoteName(FileDetailInfo file)
		{
			// Fonts always use the local file name, e.g. C:\fonts\a.ttf becomes a.ttf, whatever
			// Name holds.
			return file.FileType == FileType.FONT || string.IsNullOrEmpty(file.FileInfo.Name)
				? Path.GetFileName(file.FileInfo.Path)
				: file.FileInfo.Name;
		}

		/// <summary>
		/// 失败结果：设备回了内容（deviceReply）时原样交出，发布任务以它为失败原因；否则为 resourceKey 的提示
		/// </summary>
		private static void Fail(RequestCallback requestCallback, int code, string resourceKey, string deviceReply = null)
		{
			// A non-empty device reply is passed on as is and not registered with
			// PublishLanHelper.
			if (!string.IsNullOrEmpty(deviceReply))
			{
				requestCallback?.Invoke(ResultData<string>.Create(code, deviceReply));
				return;
			}

			requestCallback?.Invoke(ResultData<string>.Create(code, ResourceDictionaryManager.GetResource(resourceKey)));
			// Registering the key lets ConvertToCurrentLanguage re-translate this text after a
			// language switch.
			PublishLanHelper.Instance.AddData(resourceKey);
		}
	}
}
