/*
 * Publishes a program to a JT device in three stages: it uploads the requested font files, then
 * the media files, and then sends the program context over the JT instruction channel. Publish
 * resets the shared per-publish state and builds the two work lists. Completion callbacks then
 * drive TransferNextFile, which advances one index at a time, so every upload is chained and none
 * run in parallel. Each path ends by invoking the stored request callback once: with success, with
 * an error code, or with a cancel code. Progress is reported as whole percentages of the combined
 * size of the font and media files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using Brireria.Core.Device.Control.Publish;
using Brireria.Core.Device.Control.Publish.Lan;
using brireria.Core.Device.Model.Device;
using Brireria.Core.Device.Model.JTTraffic;
using brireria.Core.Device.Model.Protocol;
using brireria.Core.Device.Model.Publish;
using brireria.Core.Device.Model.Publish.Enum;
using brireria.Core.Device.Protocol;
using Brireria.Core.Device.Model.Publish;
using System.IO;
using Base.MessageCenter;
using Brireria.Base.Network.Http.Interface;
using Brireria.Base.Log;
using Brireria.Base.Uitls;
using Brireria.Base.Utils.Helper;
using Brireria.Core.TaskCenter;

namespace brireria.Core.Device.Control.Publish
{
    /// <summary>
    /// The fields hold the state of one publish at a time, and _isPublishing blocks a second call
    /// to Publish until a final callback clears it.
    /// </summary>
    public class JtPublishRepository : BasePublishRepository, IPublishRepository
    {
        /// <summary>
        /// Media files land here under their bare file name, so local folder structure is not kept
        /// on the device.
        /// </summary>
        private const string JT_MEDIA_DEFAULT_PATH = "sdcard/nova/viplex_terminal/media/";
        /// <summary>
        /// Sum of FileSize over the queued media and font files. It is the denominator for the
        /// percentage in CalculateProgress.
        /// </summary>
        private long _allFileSize;
        /// <summary>
        /// Positions in _filePaths and _fontFilePaths. They only move forward, and they are
        /// advanced by the completion callbacks, not by a loop.
        /// </summary>
        private int _curFileIndex, _curFontFileIndex;
        private CancellationToken _publishCt;
        private RequestCallback _requestCallback;
        private ProgressCallback _progressCallback;
        private bool _isPublishing;
        private readonly List<string> _filePaths = new();
        private readonly List<FileDetailInfo> _fontFilePaths = new();
        private JtPublishRequest _jtPublishRequest;
        private long _transferred;
        /// <summary>
        /// Last whole percentage sent to the progress callback, used to suppress repeats.
        /// </summary>
        private double _progress;
        private const byte JT_SUCCESS = 0x01;

        public JtPublishRepository(DeviceModel deviceModel) : base(deviceModel)
        {
        }

        public void Publish(ProgressCallback progressCallback, RequestCallback requestCallback,
            List<FileDetailInfo> fileDetailInfos, BasePublishRequest basePublishRequest, CancellationTokenSource cancellationTokenSource = null)
        {
            // A second call while a publish is running is refused without touching the running
            // publish's state.
            if (_isPublishing)
            {
                requestCallback?.Invoke(ResultData<string>.Error(JT_SUCCESS,
                    ResourceDictionaryManager.GetResource("Publish_Error")));
                return;
            }

            if (basePublishRequest is not JtPublishRequest request || string.IsNullOrWhiteSpace(request.Context))
            {
                requestCallback?.Invoke(ResultData<string>.Error(-1,
                    ResourceDictionaryManager.GetResource("Publish_Error")));
                return;
            }

            // Without a source, the default token, which never cancels, is used.
            _publishCt = cancellationTokenSource?.Token ?? CancellationToken.None;

            // Entries with the same local path collapse into the first one, so a file is neither
            // uploaded twice nor counted twice in _allFileSize.
            fileDetailInfos = fileDetailInfos
                .GroupBy(x => x.FileInfo.Path)
                .Select(y => y.First()).ToList();
            _requestCallback = requestCallback;
            _progressCallback = progressCallback;
            _jtPublishRequest = request;
            _isPublishing = true;
            _filePaths.Clear();
            _fontFilePaths.Clear();
            _curFileIndex = _curFontFileIndex = 0;
            _allFileSize = _transferred = 0;
            _progress = 0;
            // Only Media and Font entries are queued and sized. Any other FileType is dropped and
            // contributes nothing to progress.
            foreach (var fileDetail in fileDetailInfos)
            {
                if (fileDetail.FileType == FileType.Media)
                {
                    _filePaths.Add(fileDetail.FileInfo.Path);
                    _allFileSize += fileDetail.FileInfo.FileSize;
                }
                else if (fileDetail.FileType == FileType.Font)
                {
                    _fontFilePaths.Add(fileDetail);
                    _allFileSize += fileDetail.FileInfo.FileSize;
                }
            }

            NLogHelper.LogDebug(LogModuleType.ViplexManager,
                $"{DeviceModel.Sn} JT节目发布 _fontFilePaths.Count:{_fontFilePaths.Count}", "Publish");

            // CheckFontFile receives TransferNextFile as its continuation, so uploads start only
            // after it finishes. Without fonts, the chain starts at once.
            if (_fontFilePaths.Count > 0)
            {
                CheckFontFile(TransferNextFile);
            }
            else
            {
                TransferNextFile();
            }
        }

        /// <summary>
        /// Runs the state machine: the next font while any remain, then the next media file, and
        /// EndTransfer once both lists are exhausted. Every success or skip path calls back into
        /// this method after bumping an index.
        /// </summary>
        private void TransferNextFile()
        {
            if (CheckIsCancel()) return;
            if (_curFontFileIndex < _fontFilePaths.Count)
            {
                TransferFont(_fontFilePaths[_curFontFileIndex]);
                return;
            }

            if (_curFileIndex < _filePaths.Count)
            {
                var path = _filePaths[_curFileIndex];
                TransferFile(path, Path.Combine(JT_MEDIA_DEFAULT_PATH, Path.GetFileName(path)));
                return;
            }

            EndTransfer();
        }

        /// <summary>
        /// Fonts are skipped, not failed, when there is no upload folder, the local path is blank
        /// or missing, or a font with that name is already in _supportFonts.
        /// </summary>
        private void TransferFont(FileDetailInfo FileDetailInfo)
        {
            if (CheckIsCancel()) return;
            if (string.IsNullOrWhiteSpace(_uploadFontPath) || string.IsNullOrWhiteSpace(FileDetailInfo.FileInfo.Path) ||
                !FileHelper.IsExistFile(FileDetailInfo.FileInfo.Path) || _supportFonts.Any(x => x.FontName == FileDetailInfo.FileInfo.Name))
            {
                _curFontFileIndex++;
                TransferNextFile();
                return;
            }

            // The upload callback reports a running total, so each call forwards only the growth
            // since the previous one. For example, totals of 100 and then 250 add 100 and then 150
            // to _transferred.
            var transferredTemp = 0L;
            var remotePath = $"{_uploadFontPath}/{Path.GetFileName(FileDetailInfo.FileInfo.Path)}";

            GatewayProtocol.Instance.UploadAsync((data) =>
            {
                if (data.IsSuccess)
                {
                    UpdateFontInfo(FileDetailInfo, remotePath);
                }
                else
                {
                    // A failed font upload is tolerated: publishing continues with the next font
                    // instead of stopping.
                    _curFontFileIndex++;
                    TransferNextFile();
                }
            }, DeviceModel, "/terminal/tools/v1/file/uploadUseBinary", FileDetailInfo.FileInfo.Path, remotePath,
                (transerfered, total) =>
                {
                    CalculateProgress(transerfered - transferredTemp);
                    transferredTemp = transerfered;
                }, null, _publishCt);
        }

        /// <summary>
        /// Registers an uploaded font with the device. The display name is the file's Name, or the
        /// remote file name without its extension when that is null. On failure the whole publish
        /// fails with code 6, unlike a failed upload.
        /// </summary>
        private void UpdateFontInfo(FileDetailInfo curFile, string remotePath)
        {
            var fontUpdateModel = new FontUpdateModel(
                new List<FontUpdateItem>
                {
                    new(curFile?.FileInfo?.Name ?? Path.GetFileNameWithoutExtension(remotePath), Path.GetFileName(remotePath))
                }, true);
            GatewayProtocol.Instance.PutAsync<string>((result) =>
            {
                if (!result.IsSuccess)
                {
                    NLogHelper.LogError(LogModuleType.ViplexManager,
                        $"{DeviceModel.Sn} JT UpdateFontInfo failed, fail publish. font={curFile?.FileInfo?.Name} " +
                        $"code={result.Code} message={result.Message} original={result.OriginalMessage}",
                        exceptionMessage: null, memberName: nameof(UpdateFontInfo));
                    // A cancel is reported with the cancel code instead of the generic error.
                    if (CheckIsCancel()) return;
                    OnRequestCallback(6, ResourceDictionaryManager.GetResource("Publish_Error"));
                    PublishLanHelper.Instance.AddData("Publish_Error");
                }
                else
                {
                    _curFontFileIndex++;
                    TransferNextFile();
                }
            }, DeviceModel, "/terminal/core/v1/update/font", content: fontUpdateModel);
        }

        /// <summary>
        /// Once all uploads are done, the program context is sent either as a partial update or as
        /// a full playlist sequence, depending on isPartiallyPublish.
        /// </summary>
        private void EndTransfer()
        {
            if (_jtPublishRequest == null)
            {
                OnRequestCallback(-1, ResourceDictionaryManager.GetResource("Publish_Error"));
                PublishLanHelper.Instance.AddData("Publish_Error");
                return;
            }

            NLogHelper.LogDebug(LogModuleType.ViplexManager,
                $"{DeviceModel.Sn} JT节目发布 EndTransfer start jtProgramId={_jtPublishRequest.JtProgramId} " +
                $"isPartiallyPublish={_jtPublishRequest.isPartiallyPublish} contextLen={_jtPublishRequest.Context?.Length ?? 0}",
                memberName: nameof(EndTransfer));

            if (_jtPublishRequest.isPartiallyPublish)
            {
                SendProgarmPartialUpdate(_jtPublishRequest.JtProgramId, _jtPublishRequest.Context);
            }
            else
            {
                SendPlayList(_jtPublishRequest.JtProgramId, _jtPublishRequest.Context);
            }
        }

        /// <summary>
        /// Upload and retry handling are delegated to RetryTransferFile, which reports back to
        /// TransferFileResult. Any media failure ends the publish with code 6.
        /// </summary>
        private void TransferFile(string localPath, string romatePath)
        {
            if (CheckIsCancel()) return;
            RetryTransferFile(localPath, romatePath, TransferFileResult, CalculateProgress, _publishCt);
        }

        private void TransferFileResult(ResultData<GatewayFilePath> resultData)
        {
            NLogHelper.LogDebug(LogModuleType.ViplexManager, DeviceModel.Sn + " 节目发布，UploadAsync:" + resultData.Message, memberName: nameof(TransferFileResult));
            if (resultData.IsSuccess)
            {
                _curFileIndex++;
                TransferNextFile();
            }
            else
            {
                OnRequestCallback(6, ResourceDictionaryManager.GetResource("Publish_Error"));
                PublishLanHelper.Instance.AddData("Publish_Error");
            }
        }

        /// <summary>
        /// Adds a byte delta to the running total and reports only when the whole percentage rises
        /// by at least one point. For example, with _allFileSize 2000, a total of 30 gives 1 and is
        /// reported, while 45 still gives 2 − 1 and is reported only at 40 and above.
        /// </summary>
        private void CalculateProgress(long transerfered)
        {
            _transferred += transerfered;
            var progress = (int)((_transferred * 100) / _allFileSize);
            if (progress - _progress >= 1)
            {
                _progress = progress;
                _progressCallback?.Invoke(CustomTaskStatus.Running, _progress);
            }
        }

        private void OnRequestCallback(int code, string message = "")
        {
            // The flag is cleared before the callback runs, so the callback itself may start a new
            // publish.
            _isPublishing = false;
            _requestCallback?.Invoke(ResultData<string>.Create(code, message));
        }

        /// <summary>
        /// When a cancel is seen, it reports code 2 and returns true so the caller stops the chain.
        /// The cancel is checked before every transfer step.
        /// </summary>
        private bool CheckIsCancel()
        {
            if (_publishCt.IsCancellationRequested)
            {
                OnRequestCallback(2, ResourceDictionaryManager.GetResource("TaskCenter_Failed_PublishCancel"));
                PublishLanHelper.Instance.AddData("TaskCenter_Failed_PublishCancel");
                return true;
            }

            return false;
        }

        /// <summary>
        /// A reply is accepted only when it has more than lenth bytes, its first byte is the
        /// expected code, and the byte at successIndex equals JT_SUCCESS. All callers pass 1 and 1,
        /// so the reply needs at least two bytes and the flag is read from byte 1.
        /// </summary>
        private bool ValidateData(JTData recvData, byte code, int lenth = 0, int successIndex = 1)
        {
            return recvData != null && recvData.TrafficData != null && recvData.TrafficData.Length > lenth && recvData.TrafficData[0] == code && recvData.TrafficData[successIndex] == JT_SUCCESS;
        }
        
        /// <summary>
        /// This is the first of three chained instructions: playlist name, then context, then id.
        /// Each step starts only after the previous reply validates, and any failure ends with code
        /// 4.
        /// </summary>
        private void SendPlayList(int id, string context)
        {
            // The id is zero-padded to three digits, so 7 becomes "play007.lst".
            var playList = $"play{id:000}.lst";
            var jtData = new JTData(InstructionCode.SetPlayProgramName, Encoding.UTF8.GetBytes(playList), new byte[] { 0xFF, 0xFF });
            GetJTData(jtData, (res) =>
            {
                NLogHelper.LogDebug(LogModuleType.ViplexManager, DeviceModel.Sn + " JT节目发布 SendPlayList:" + res.Message, memberName: nameof(SendPlayList));
                var recvData = res.Data;
                if (recvData != null && ValidateData(recvData, 0x12, 1, 1))
                {
                    SendContent(id, context);
                }
                else
                {
                    _isPublishing = false;
                    _requestCallback?.Invoke(ResultData<string>.Error(4, ResourceDictionaryManager.GetResource("Publish_Error")));
                }
            });
        }

        private void SendContent(int id, string context)
        {
            // The whole program context is sent as UTF-8 bytes, and the reply must start with
            // 0xF9.
            var jtData = new JTData(InstructionCode.SetPlayProgramSend, Encoding.UTF8.GetBytes(context), new byte[] { 0x01, 0x00 });
            GetJTData(jtData, (res) =>
            {
                NLogHelper.LogDebug(LogModuleType.ViplexManager, DeviceModel.Sn + " JT节目发布 SendContent:" + res.Message, memberName: nameof(SendContent));
                var recvData = res.Data;
                if (recvData != null && ValidateData(recvData, 0xF9, 1, 1))
                {
                    SendId(id);
                }
                else
                {
                    _isPublishing = false;
                    _requestCallback?.Invoke(ResultData<string>.Error(4, ResourceDictionaryManager.GetResource("Publish_Error")));
                }
            });
        }

        private void SendId(int id)
        {
            // Only the low byte of the id is sent, because of the cast; for example, 300 becomes
            // 44.
            var jtData = new JTData(InstructionCode.SetPlayListSend, null, new[] { (byte)id });
            GetJTData(jtData, (res) =>
            {
                NLogHelper.LogDebug(LogModuleType.ViplexManager, DeviceModel.Sn + " JT节目发布 SendId:" + res.Message, memberName: nameof(SendId)); 
                var recvData = res.Data;
                // This is the last step of the full sequence, so the flag is cleared whatever the
                // reply says.
                _isPublishing = false;
                if (recvData != null && ValidateData(recvData, 0x1C, 1, 1))
                {
                    _requestCallback?.Invoke(ResultData<string>.Success());
                }
                else
                {
                    _requestCallback?.Invoke(ResultData<string>.Error(4, ResourceDictionaryManager.GetResource("Publish_Error")));
                }
            });
        }
        
        /// <summary>
        /// A partial update is a single instruction carrying the context, with the low byte of the
        /// id in its header. It skips the playlist sequence entirely.
        /// </summary>
        private void SendProgarmPartialUpdate(int id, string context)
        {
            var jtData = new JTData(InstructionCode.RealTimeUpdate, Encoding.UTF8.GetBytes(context),
                new []{ (byte)0x01, (byte)id });
            GetJTData(jtData, (result) =>
            {
                NLogHelper.LogDebug(LogModuleType.ViplexManager, DeviceModel.Sn +
                    " JT节目发布 SendProgarmPartialUpdate:" + result.Message, memberName: nameof(SendProgarmPartialUpdate));
                var recvData = result.Data;
                _isPublishing = false;
                if (recvData != null && ValidateData(recvData, 0x89, 1, 1))
                {
                    _requestCallback?.Invoke(ResultData<string>.Success());
                    // Besides the request callback, subscribers are told which program id was
                    // updated, at DataBind priority.
                    MessageCenter.Instance.Publish(this, new MessageEventArgs("PartialUpdatePushSuccess", id), DispatcherPriority.DataBind);
                }
                else
                {
                    _requestCallback?.Invoke(ResultData<string>.Error(4,
                        ResourceDictionaryManager.GetResource("Publish_Error")));
                }
            });
        }
    }
}
