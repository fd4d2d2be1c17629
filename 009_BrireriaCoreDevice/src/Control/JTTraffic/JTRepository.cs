/*
 * Sends configuration and content commands to one device over its JT traffic channel and hands
 * each reply back through a callback. Each public method builds a TrafficData frame: a leading
 * command byte, sometimes an InstructionCode, and then its parameters. It sends the frame with the
 * base class's GetJTData, or with GetJTudpData for protocol switching, the public SDK and the log
 * socket. In the reply callback it checks that a reply exists, passes SuccessData and starts with
 * the expected answer byte before decoding the rest. Failures come back either through
 * SetResultInvoke or as a ResultData with code -1002 that keeps the reply's Sn and
 * OriginalMessage. SetProgramContent chains three requests, each sent only after the previous
 * reply succeeds, and a successful SetEncryption also stores the cipher settings under the device
 * serial number.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using Brireria.Base.Log;
using brireria.Core.Device.Model.Device;
using Brireria.Core.Device.Model.JTTraffic;
using brireria.Core.Device.Model.Protocol;
using brireria.Core.Device.Protocol;
using Brireria.Core.Device.Control.JTTraffic.Crypto;
using Brireria.Core.Device.Control.JTTraffic.Extension;

namespace Brireria.Core.Device.Control.JTTraffic
{
    /// <summary>
    /// Command repository for the device held by the base class, which also supplies the transport
    /// calls, SuccessData, SetResultInvoke, PartialUpdate and DOWNLOAD_URL used here; all results
    /// are delivered through callbacks, never as return values.
    /// </summary>
    public class JTRepository : JtBaseRepository, IJTRepository
    {
        /// <summary>
        /// The device model goes to the base class; its IpAddress is used for the direct UDP log
        /// commands and its Sn for the stored encryption settings.
        /// </summary>
        public JTRepository(DeviceModel deviceModel) : base(deviceModel)
        {
        }

        //获取文件名列表
        public void GetFileNameList(JtFileType jtFileNameType, Action<ResultData<JtFileInfo>> onResult)
        {
            // The request carries only the file type as a single byte after the GetFileNameList
            // instruction code.
            JTData sendData = new JTData(InstructionCode.GetFileNameList, null, new byte[] { (byte)jtFileNameType });
            GetJTData(sendData, result =>
            {
                JTData receiveData = result.Data;
                // A file list reply must start with 0xB9, and the remaining bytes are read as
                // UTF-8 JSON text holding an array of strings.
                if (receiveData != null && SuccessData(result, receiveData, 0) && receiveData.TrafficData[0] == 0xb9)
                {
                    try
                    {
                        // The payload drops the answer byte; for example a reply B9 5B 22 61 22 5D
                        // leaves the text ["a"], which gives FileNames = { "a" }.
                        var payload = new byte[receiveData.TrafficData.Length - 1];
                        Array.Copy(receiveData.TrafficData, 1, payload, 0, payload.Length);
                        // A JSON literal null deserializes to null and is replaced by an empty
                        // array, so a successful result never carries a null FileNames.
                        var jtFileInfo = new JtFileInfo
                        {
                            FileNames = JsonConvert.DeserializeObject<string[]>(Encoding.UTF8.GetString(payload)) ?? Array.Empty<string>(),
                            IsSuccess = true
                        };
                        SetResultInvoke(result, onResult, jtFileInfo);
                    }
                    catch
                    {
                        // Invalid UTF-8 JSON or a non-array value throws during deserialization
                        // and ends up here, reported through SetResultInvoke with no file info.
                        SetResultInvoke(result, onResult);
                    }
                }
                else
                {
                    SetResultInvoke(result, onResult);
                }
            });
        }
        //获取部分更新
        public void GetPartialUpdateContent(int index, Action<byte[]> action)
        {
            // Partial update content is fetched through the GatewayProtocol singleton rather than
            // the JT channel, from DOWNLOAD_URL with the index appended as text; index 3 requests
            // DOWNLOAD_URL followed by "3", and the bytes go straight to the action.
            GatewayProtocol.Instance.DownloadBytesAsync(DeviceModel, $"{DOWNLOAD_URL}{index}", action);
        }



        //移除部分更新
        public void RemovePartialUpdate(int index, Action<ResultData<bool>> onResult)
        {
            // Removal delegates to the base PartialUpdate with the Remove operation and no payload
            // bytes.
            PartialUpdate(index, PartialUpdateOperationType.Remove, onResult);
        }

        /// <summary>
        /// Sending uses the same base PartialUpdate path with the Send operation and passes the
        /// caller's bytes through unchanged.
        /// </summary>
        public void SendPartialUpdate(int index, byte[] palyData, Action<ResultData<bool>> onResult)
        {
            PartialUpdate(index, PartialUpdateOperationType.Send, onResult, palyData);
        }


        #region 文本框
        //获取字幕框参数
        public void GetTextBoxInfo(Action<ResultData<TextBoxInfo>> onResult)
        {
            // The text box query is the single byte 0xE6, and the device answers with the same
            // byte followed by the settings.
            var sendData = new JTData
            {
                TrafficData = new byte[] { 0xE6 }
            };
            GetJTData(sendData, result =>
            {
                JTData receiveData = result.Data;
                if (receiveData != null && SuccessData(result, receiveData) && receiveData.TrafficData[0] == 0xE6)
                {
                    // The whole reply is logged as a dash-separated hex dump, such as E6-01-00-01.
                    NLogHelper.LogDebug("Get TextBoxInfo Success：" + BitConverter.ToString(result.Data.TrafficData));
                    var resultData = new ResultData<TextBoxInfo>(result.Code, null)
                    {
                        Sn = result.Sn,
                        OriginalMessage = result.OriginalMessage
                    };
                    // Everything after the answer byte is passed to TextBoxInfo.ByteArrayToObject,
                    // so the layout of the settings is defined there.
                    var payload = new byte[receiveData.TrafficData.Length - 1];
                    Array.Copy(receiveData.TrafficData, 1, payload, 0, payload.Length);
                    resultData.Data = TextBoxInfo.ByteArrayToObject(payload);
                    onResult?.Invoke(resultData);
                    // Returning here keeps the success path from falling through to the -1002
                    // result built below.
                    return;
                }
                else
                {
                    NLogHelper.LogDebug("Get TextBoxInfo Error：" + result.Message);
                }
                // Reached when the reply is null, fails SuccessData, or does not start with 0xE6;
                // the caller gets code -1002 with no data.
                var failedResult = new ResultData<TextBoxInfo>(-1002, null)
                {
                    Sn = result.Sn,
                    OriginalMessage = result.OriginalMessage,
                    Data = null
                };
                onResult?.Invoke(failedResult);
            });
        }
        //设置字幕框参数
        public void SetTextBoxInfo(TextBoxInfo textBoxInfo, Action<ResultData<TextBoxInfo>> onResult)
        {
            // The set frame is four bytes, 0xE5 followed by anti-aliasing, adaptation and
            // streaming playback flags as 1 or 0, so all three true gives E5 01 01 01.
            var sendData = new JTData
            {
                TrafficData = new byte[4]
            };
            sendData.TrafficData[0] = 0xE5;
            sendData.TrafficData[1] = (byte)(textBoxInfo.IsTextAntiAliasing ? 1 : 0);
            sendData.TrafficData[2] = (byte)(textBoxInfo.IsTextAdaptation ? 1 : 0);
            sendData.TrafficData[3] = (byte)(textBoxInfo.IsStreamingPlayback ? 1 : 0);
            NLogHelper.LogDebug("Set TextBoxInfo" + BitConverter.ToString(sendData.TrafficData));
            GetJTData(sendData, result =>
            {
                JTData receiveData = result.Data;
                // Success requires a reply of exactly two bytes, E5 01; any other second byte or
                // length is treated as a failure.
                if (receiveData != null && SuccessData(result, receiveData) && receiveData.TrafficData[0] == 0xE5 && receiveData.TrafficData.Length == 2 && receiveData.TrafficData[1] == 0x01)
                {
                    NLogHelper.LogDebug("Set TextBoxInfo Success：" + BitConverter.ToString(result.Data.TrafficData));
                    var resultData = new ResultData<TextBoxInfo>(result.Code, null)
                    {
                        Sn = result.Sn,
                        OriginalMessage = result.OriginalMessage,
                    };
                    var payload = new byte[receiveData.TrafficData.Length - 1];
                    Array.Copy(receiveData.TrafficData, 1, payload, 0, payload.Length);
                    // On success Data stays null, so the caller learns the outcome from the code
                    // alone.
                    onResult?.Invoke(resultData);
                }
                else
                {
                    NLogHelper.LogDebug("Set TextBoxInfo Error：" + result.Message);
                    var resultData = new ResultData<TextBoxInfo>(-1002, null)
                    {
                        Sn = result.Sn,
                        OriginalMessage = result.OriginalMessage,
                        Data = null
                    };
                    onResult?.Invoke(resultData);
                }
            });
        }
        #endregion

        #region 虚拟连接

        public void GetVirtualConnection(Action<ResultData<VirtualConnection>> onResult)
        {
            // The virtual connection query is the single byte 0xD3, set on the next step, and the
            // reply is expected to echo 0xD3.
            var sendData = new JTData
            {
                TrafficData = new byte[1]
            };
            sendData.TrafficData[0] = 0xD3;
            GetJTData(sendData, result =>
            {
                JTData receiveData = result.Data;
                if (receiveData != null && SuccessData(result, receiveData) && receiveData.TrafficData[0] == 0xD3)
                {
                    NLogHelper.LogDebug("GetVirtualConnection Success：" + BitConverter.ToString(result.Data.TrafficData));
                    var resultData = new ResultData<VirtualConnection>(result.Code, null)
                    {
                        Sn = result.Sn,
                        OriginalMessage = result.OriginalMessage
                    };
                    var payload = new byte[receiveData.TrafficData.Length - 1];
                    Array.Copy(receiveData.TrafficData, 1, payload, 0, payload.Length);
                    // The bytes after the answer byte are decoded by
                    // VirtualConnection.ByteArrayToObject.
                    resultData.Data = VirtualConnection.ByteArrayToObject(payload);
                    onResult?.Invoke(resultData);
                }
                else
                {
                    NLogHelper.LogDebug("GetVirtualConnection Error：" + result.Message);
                    var resultData = new ResultData<VirtualConnection>(-1002, null)
                    {
                        Sn = result.Sn,
                        OriginalMessage = result.OriginalMessage,
                        Data = null
                    };
                    onResult?.Invoke(resultData);
                }
            });
        }

        public void SetVirtualConnection(VirtualConnection virtualConnection, Action<ResultData<VirtualConnection>> onResult)
        {
            // The set frame is five bytes: 0xF3, the enable flag, the time threshold in
            // little-endian order and the program number.
            var sendData = new JTData
            {
                TrafficData = new byte[5]
            };
            sendData.TrafficData[0] = 0xF3;
            sendData.TrafficData[1] = (byte)(virtualConnection.IsVirtualConnection ? 1 : 0);
            // A threshold of 300 (0x012C) is written as 2C then 01; only the low 16 bits are sent,
            // so values above 65535 wrap.
            sendData.TrafficData[2] = (byte)(virtualConnection.TimeThreshold & 0xFF); // 低位字节
            sendData.TrafficData[3] = (byte)((virtualConnection.TimeThreshold >> 8) & 0xFF); // 高位字节
            // The cast keeps only the low 8 bits of the program number, so 257 would be sent as 1.
            sendData.TrafficData[4] = (byte)virtualConnection.PlayProgramNumber;
            NLogHelper.LogDebug("Set VirtualConnection" + BitConverter.ToString(sendData.TrafficData));
            GetJTData(sendData, result =>
            {
                JTData receiveData = result.Data;
                // This command is answered with a different byte: the reply must be exactly F4 01
                // rather than an echo of 0xF3.
                if (receiveData != null && SuccessData(result, receiveData) && receiveData.TrafficData[0] == 0xF4 && receiveData.TrafficData.Length == 2 && receiveData.TrafficData[1] == 0x01)
                {
                    NLogHelper.LogDebug("Success：" + BitConverter.ToString(result.Data.TrafficData));
                    var resultData = new ResultData<VirtualConnection>(result.Code, null)
                    {
                        Sn = result.Sn,
                        OriginalMessage = result.OriginalMessage
                    };
                    onResult?.Invoke(resultData);
                }
                else
                {
                    NLogHelper.LogDebug("Error：" + result.Message);
                    var failedResult = new ResultData<VirtualConnection>(-1002, null)
                    {
                        Sn = result.Sn,
                        OriginalMessage = result.OriginalMessage,
                        Data = null
                    };
                    onResult?.Invoke(failedResult);
                }
            });
        }

        #endregion
        #region 切换协议
        /// <summary>
        /// Protocol switching goes through GetJTudpData instead of GetJTData, like the public SDK
        /// and log socket commands below.
        /// </summary>
        public void GetSwitchingProtocol(Action<ResultData<SwitchingProtocol>> onResult)
        {
            var sendData = new JTData
            {
                TrafficData = new byte[1]
            };
            sendData.TrafficData[0] = 0x06;
            GetJTudpData(sendData, result =>
            {
                JTData receiveData = result.Data;
                // The query 0x06 is answered by 0x07, with the protocol number in the second byte;
                // here SuccessData receives 1 as its third argument.
                if (receiveData != null && SuccessData(result, receiveData, 1) && receiveData.TrafficData[0] == 0x07)
                {
                    NLogHelper.LogDebug("Success：" + BitConverter.ToString(result.Data.TrafficData));
                    var resultData = new ResultData<SwitchingProtocol>(result.Code, null)
                    {
                        Sn = result.Sn,
                        OriginalMessage = result.OriginalMessage,
                        Data = new SwitchingProtocol { Protocol = receiveData.TrafficData[1] }
                    };
                    onResult?.Invoke(resultData);
                }
                else
                {
                    NLogHelper.LogDebug("Error：" + result.Message);
                    var failedResult = new ResultData<SwitchingProtocol>(-1002, null)
                    {
                        Sn = result.Sn,
                        OriginalMessage = result.OriginalMessage,
                        Data = null
                    };
                    onResult?.Invoke(failedResult);
                }
            });
        }

        public void SetSwitchingProtocol(SwitchingProtocol switchingProtocol, Action<ResultData<SwitchingProtocol>> onResult)
        {
            var sendData = new JTData
            {
                TrafficData = new byte[2]
            };
            // The set frame is 0x04 plus the protocol as one byte, and success needs exactly the
            // reply 05 01.
            sendData.TrafficData[0] = 0x04;
            sendData.TrafficData[1] = (byte)switchingProtocol.Protocol;
            NLogHelper.LogDebug("Set SwitchingProtocol" + BitConverter.ToString(sendData.TrafficData));
            GetJTudpData(sendData, result =>
            {
                JTData receiveData = result.Data;
                if (receiveData != null && SuccessData(result, receiveData) && receiveData.TrafficData[0] == 0x05 && receiveData.TrafficData.Length == 2 && receiveData.TrafficData[1] == 0x01)
                {
                    NLogHelper.LogDebug("Success：" + BitConverter.ToString(result.Data.TrafficData));
                    var resultData = new ResultData<SwitchingProtocol>(result.Code, null)
                    {
                        Sn = result.Sn,
                        OriginalMessage = result.OriginalMessage
                    };
                    onResult?.Invoke(resultData);
                }
                else
                {
                    NLogHelper.LogDebug("Error：" + result.Message);
                    var failedResult = new ResultData<SwitchingProtocol>(-1002, null)
                    {
                        Sn = result.Sn,
                        OriginalMessage = result.OriginalMessage,
                        Data = null
                    };
                    onResult?.Invoke(failedResult);
                }
            });
        }
        #endregion

        #region 加密
        /// <summary>
        /// The encryption query is the fixed four bytes EF 0C 01 01.
        /// </summary>
        public void GetEncryption(Action<ResultData<Encryption>> onResult)
        {
            var sendData = new JTData
            {
                TrafficData = new byte[4]
            };
            sendData.TrafficData[0] = 0xEF;
            sendData.TrafficData[1] = 0x0C;
            sendData.TrafficData[2] = 0x01;
            sendData.TrafficData[3] = 0x01;
            GetJTData(sendData, result =>
            {
                JTData receiveData = result.Data;
                // The reply must be exactly four bytes with EF 0C 01 in front, and the fourth byte
                // carries the encryption value.
                if (receiveData != null && SuccessData(result, receiveData) && receiveData.TrafficData.Length == 4 && receiveData.TrafficData[0] == 0xEF && receiveData.TrafficData[1] == 0x0C && receiveData.TrafficData[2] == 0x01)
                {
                    NLogHelper.LogDebug("Success：" + BitConverter.ToString(result.Data.TrafficData));
                    var resultData = new ResultData<Encryption>(result.Code, null)
                    {
                        Sn = result.Sn,
                        OriginalMessage = result.OriginalMessage
                    };
                    // Values above 1 are lowered by one before being returned: 3 becomes 2 and 2
                    // becomes 1, while 0 and 1 pass through unchanged.
                    byte encryptionValue = receiveData.TrafficData[3];
                    // 协议加密值1.3=保持现状、这里需要转为1.0：不变
                    if (encryptionValue > 1)
                    {
                        encryptionValue--;
                    }
                    resultData.Data = new Encryption { Encry = encryptionValue };

                    onResult?.Invoke(resultData);
                }
                else
                {
                    NLogHelper.LogDebug("Error：" + result.Message);
                    var failedResult = new ResultData<Encryption>(-1002, null)
                    {
                        Sn = result.Sn,
                        OriginalMessage = result.OriginalMessage,
                        Data = null
                    };
                    onResult?.Invoke(failedResult);
                }
            });
        }

        /// <summary>
        /// The frame is 0x70, the encryption type, 0x00, the password in UTF-8, the pair 91 21, an
        /// 8-byte new key, 91 21 again and an 8-byte old key; with password "pw" and both keys set,
        /// the frame is 3 + 2 + 2 + 8 + 2 + 8 = 25 bytes.
        /// </summary>
        public void SetEncryption(Encryption encryption, Action<ResultData<Encryption>> onResult)
        {
            // 构建协议数据
            var data = new List<byte>();
            data.Add(0x70); // 命令标识
            data.Add(encryption.Encry); // 加密类型
            data.Add(0x00); // 保持不变参数
            
            // 添加待设置密码
            if (!string.IsNullOrEmpty(encryption.Password))
            {
                // An empty or null password adds no bytes, so the 91 21 pair then follows the 0x00
                // byte directly.
                data.AddRange(Encoding.UTF8.GetBytes(encryption.Password));
            }
            data.Add(0x91); // 分隔符
            data.Add(0x21); // 分隔符
            
            // 添加新密码密钥(8字节)
            var newKeyBytes = string.IsNullOrEmpty(encryption.PasswordKey) 
                ? new byte[] { } 
                : Encoding.UTF8.GetBytes(encryption.PasswordKey);
            // The key field is always 8 bytes: shorter keys are zero-padded on the right, so "abc"
            // becomes 61 62 63 00 00 00 00 00, and longer ones keep their first 8 UTF-8 bytes,
            // which can split a multi-byte character.
            var newKeyPadded = new byte[8];
            if (newKeyBytes.Length < 8)
            {
                newKeyBytes.CopyTo(newKeyPadded, 0);
            }
            else
            {
                Array.Copy(newKeyBytes, newKeyPadded, 8);
            }
            data.AddRange(newKeyPadded);
            
            data.Add(0x91); // 分隔符
            data.Add(0x21); // 分隔符
            
            // 添加旧密码密钥(8字节)
            var oldKeyBytes = string.IsNullOrEmpty(encryption.OldPasswordKey) 
                ? new byte[] { } 
                : Encoding.UTF8.GetBytes(encryption.OldPasswordKey);
            // The old key follows the same rule as the new key: a null or empty key becomes eight
            // zero bytes, and longer keys are cut to 8 bytes.
            var oldKeyPadded = new byte[8];
            if (oldKeyBytes.Length < 8)
            {
                oldKeyBytes.CopyTo(oldKeyPadded, 0);
            }
            else
            {
                Array.Copy(oldKeyBytes, oldKeyPadded, 8);
            }
            data.AddRange(oldKeyPadded);
            
            var sendData = new JTData { TrafficData = data.ToArray() };
            
            GetJTData(sendData, result =>
            {
                JTData receiveData = result.Data;
                // The device acknowledges the change only with the exact two-byte reply 71 01.
                if (receiveData != null && SuccessData(result, receiveData) && receiveData.TrafficData.Length == 2 && receiveData.TrafficData[0] == 0x71 && receiveData.TrafficData[1] == 0x01)
                {
                    NLogHelper.LogDebug("Success：" + BitConverter.ToString(result.Data.TrafficData));
                    // The settings are stored before the callback runs, so code that reacts to the
                    // callback already sees the new cipher configuration.
                    PersistTrafficEncryption(encryption);
                    var resultData = new ResultData<Encryption>(result.Code, null)
                    {
                        Sn = result.Sn,
                        OriginalMessage = result.OriginalMessage
                    };
                    onResult?.Invoke(resultData);
                }
                else
                {
                    NLogHelper.LogDebug("Error：" + result.Message);
                    var failedResult = new ResultData<Encryption>(-1002, null)
                    {
                        Sn = result.Sn,
                        OriginalMessage = result.OriginalMessage,
                        Data = null
                    };
                    // On failure, the second reply byte (or 0 when the reply has no second byte) is
                    // handed back in Data.Encry alongside code -1002.
                    failedResult.Data = new Encryption { Encry = result.Data?.TrafficData?.Length > 1 ? result.Data.TrafficData[1] : (byte)0 };
                    onResult?.Invoke(failedResult);
                }
            });
        }
        #endregion

        #region 公共SDK接收端
        /// <summary>
        /// The public SDK query is the single byte 0x02, sent over UDP, and is answered by 0x03
        /// followed by the settings.
        /// </summary>
        public void GetPublicSDK(Action<ResultData<PublicSdk>> onResult)
        {
            var sendData = new JTData
            {
                TrafficData = new byte[1]
            };
            sendData.TrafficData[0] = 0x02;
            GetJTudpData(sendData, result =>
            {
                JTData receiveData = result.Data;
                if (receiveData != null && SuccessData(result, receiveData) && receiveData.TrafficData[0] == 0x03)
                {
                    NLogHelper.LogDebug("Success：" + BitConverter.ToString(result.Data.TrafficData));
                    var resultData = new ResultData<PublicSdk>(result.Code, null)
                    {
                        Sn = result.Sn,
                        OriginalMessage = result.OriginalMessage
                    };
                    var payload = new byte[receiveData.TrafficData.Length - 1];
                    Array.Copy(receiveData.TrafficData, 1, payload, 0, payload.Length);
                    // The bytes after 0x03 are decoded by PublicSdk.ByteArrayToObject.
                    resultData.Data = PublicSdk.ByteArrayToObject(payload);
                    onResult?.Invoke(resultData);
                }
                else
                {
                    NLogHelper.LogDebug("Error：" + result.Message);
                    var failedResult = new ResultData<PublicSdk>(-1002, null)
                    {
                        Sn = result.Sn,
                        OriginalMessage = result.OriginalMessage,
                        Data = null
                    };
                    onResult?.Invoke(failedResult);
                }
            });
        }

        public void SetPublicSDK(PublicSdk encryption, Action<ResultData<PublicSdk>> onResult)
        {
            var sendData = new JTData
            {
                TrafficData = new byte[8]
            };
            sendData.TrafficData[0] = 0x00;
            sendData.TrafficData[1] = (byte)encryption.IsClient;
            // IPAddress.Parse throws on a null or malformed string, and an IPv6 address yields 16
            // bytes and leads to the ArgumentException below; in every case the exception reaches
            // the caller and onResult is never invoked.
            var ip = System.Net.IPAddress.Parse(encryption.IP).GetAddressBytes();
            if (ip.Length == 4)
            {
                sendData.TrafficData[2] = ip[0];
                sendData.TrafficData[3] = ip[1];
                sendData.TrafficData[4] = ip[2];
                sendData.TrafficData[5] = ip[3];
            }
            else
            {
                throw new ArgumentException("Invalid IP address format");
            }
            // Only the low 16 bits of the port are sent, so a port above 65535 wraps.
            sendData.TrafficData[6] = (byte)(encryption.Port & 0xFF); // 低位字节
            sendData.TrafficData[7] = (byte)((encryption.Port >> 8) & 0xFF); // 高位字节
            GetJTudpData(sendData, result =>
            {
                JTData receiveData = result.Data;
                // Success needs exactly the reply 01 01.
                if (receiveData != null && SuccessData(result, receiveData) && receiveData.TrafficData.Length == 2 && receiveData.TrafficData[0] == 0x01 && receiveData.TrafficData[1] == 0x01)
                {
                    NLogHelper.LogDebug("Success：" + BitConverter.ToString(result.Data.TrafficData));
                    var resultData = new ResultData<PublicSdk>(result.Code, null)
                    {
                        Sn = result.Sn,
                        OriginalMessage = result.OriginalMessage
                    };
                    onResult?.Invoke(resultData);
                }
                else
                {
                    NLogHelper.LogDebug("Error：" + result.Message);
                    var failedResult = new ResultData<PublicSdk>(-1002, null)
                    {
                        Sn = result.Sn,
                        OriginalMessage = result.OriginalMessage,
                        Data = null
                    };
                    onResult?.Invoke(failedResult);
                }
            });
        }
        #endregion
        #region 节目


        /// <summary>
        /// The all-program request sends the AllPlayIngContent instruction code with an empty data
        /// array.
        /// </summary>
        public void GetAllProgramContent(Action<ResultData<DeviceNowPlayItem>> onResult)
        {
            JTData sendData = new JTData(InstructionCode.AllPlayIngContent, null, new byte[] { });
            GetJTData(sendData, result =>
            {
                var data = result.Data;
                // The reply must start with 0x3B; its second byte is the play id and everything
                // from index 2 onward is UTF-8 content text.
                if (data != null && SuccessData(result, data, 2) && data.TrafficData[0] == 0x3b)
                {
                    var playItem = new DeviceNowPlayItem()
                    {
                        PlayId = data.TrafficData[1],
                        Content = Encoding.UTF8.GetString(data.TrafficData, 2, data.TrafficData.Length - 2),
                    };
                    SetResultInvoke(result, onResult, playItem);
                }
                else
                {
                    SetResultInvoke(result, onResult);
                }
            });
        }

        //获取当前SD卡节目单节目信息
        public void GetCurProgramContent(Action<ResultData<DeviceNowPlayItem>> onResult)
        {
            JTData sendData = new JTData
            {
                TrafficData = new byte[1]
            };
            // The current program query is 0x2D, and the answer 0x2E is read as: byte 1 open flag
            // (0x01 means open), byte 3 play id, and UTF-8 content from byte 4; byte 2 is not
            // read.
            sendData.TrafficData[0] = 0x2d;
            GetJTData(sendData, result =>
            {
                JTData receiveData = result.Data;
                if (receiveData != null && SuccessData(result, receiveData) && receiveData.TrafficData[0] == 0x2e)
                {
                    try
                    {
                        // A reply shorter than four bytes makes the index or GetString call throw,
                        // which is caught below and reported without data.
                        var playItem = new DeviceNowPlayItem
                        {
                            IsOpen = receiveData.TrafficData[1] == 0x01,
                            PlayId = receiveData.TrafficData[3],
                            Content = Encoding.UTF8.GetString(receiveData.TrafficData, 4, receiveData.TrafficData.Length - 4),
                        };
                        SetResultInvoke(result, onResult, playItem);
                    }
                    catch
                    {
                        SetResultInvoke(result, onResult);
                    }
                }
                else
                {
                    SetResultInvoke(result, onResult);
                }
            });
        }

        public void SetProgramContent(int id, string content, Action<ResultData<bool>> onResult)
        {
            // The id is formatted with at least three digits: 7 gives "play007.lst" and 1234 gives
            // "play1234.lst".
            var fileName = $"play{id:000}.lst";
            //选择节目文件
            JTData sendData = new JTData(InstructionCode.SetPlayProgramName, Encoding.UTF8.GetBytes(fileName), new byte[] { 0xff, 0xff });
            GetJTData(sendData, result =>
            {
                var resInfo = result.Data;
                if (resInfo != null && SuccessData(result, resInfo, 1) && resInfo.TrafficData[0] == 0x12 && resInfo.TrafficData[1] == 0x01)
                {
                    //插播 发送节目
                    sendData = new JTData(InstructionCode.SetPlayProgramSend, Encoding.UTF8.GetBytes(content), new byte[] { 0x01, 0x00 });
                    //发送
                    GetJTData(sendData, resInfo =>
                    {
                        var playProgram = resInfo.Data;
                        // The content is accepted only on the reply F9 01; the program list step
                        // follows only after that.
                        if (playProgram != null && SuccessData(resInfo, playProgram, 1) && playProgram.TrafficData[0] == 0xf9 && playProgram.TrafficData[1] == 0x01)
                        {
                            SetPlayListSend(id, onResult);
                        }
                        else
                        {
                            // A failure in step two is reported from the second reply, so Sn and
                            // the message come from that exchange rather than from step one.
                            SetResultInvoke(resInfo, onResult, false);
                        }
                    });
                }
                else
                {
                    SetResultInvoke(result, onResult, false);
                }
            });
        }

        /// <summary>
        /// Step three sends the program id as a single byte, so ids above 255 wrap (256 becomes 0),
        /// and success needs the reply 1C 01.
        /// </summary>
        private void SetPlayListSend(int id, Action<ResultData<bool>> onResult)
        {
            // 节目单
            JTData sendData = new JTData(InstructionCode.SetPlayListSend, null, new byte[] { (byte)id });
            GetJTData(sendData, resInfo =>
            {
                var playListInfo = resInfo.Data;
                if (playListInfo != null && SuccessData(resInfo, playListInfo, 1) && playListInfo.TrafficData[0] == 0x1c && playListInfo.TrafficData[1] == 0x01)
                {
                    // True here is the only success outcome of the whole SetProgramContent chain;
                    // every earlier failure reports false.
                    SetResultInvoke(resInfo, onResult, true);
                }
                else
                {
                    SetResultInvoke(resInfo, onResult, false);
                }
            });

        }


        public void RemovePlaylist(int id, Action<ResultData<bool>> onResult)
        {
            // The program list id is sent as one byte, with the same wrap above 255, and removal
            // succeeds only on the reply AE 01.
            JTData sendData = new JTData(InstructionCode.RemovePlaylist, null, new byte[] { (byte)id });
            GetJTData(sendData, result =>
            {
                JTData resInfo = result.Data;
                if (resInfo != null && SuccessData(result, resInfo, 1) && resInfo.TrafficData[0] == 0xae && resInfo.TrafficData[1] == 0x01)
                {
                    SetResultInvoke(result, onResult, true);
                }
                else
                {
                    SetResultInvoke(result, onResult, false);
                }
            });
        }
        #endregion

        #region StartLog服务器管理

        /// <summary>
        /// 发送StartLog Socket命令到设备
        /// </summary>
        /// <param name="serverIp">服务器IP地址</param>
        /// <param name="serverPort">服务器端口</param>
        /// <param name="onResult">结果回调</param>
        public void SendStartLogSocketCommand(string serverIp, int serverPort, Action<ResultData<bool>> onResult = null)
        {
            // The try block turns exceptions raised while building and sending the frame, such as
            // a malformed IP string, into an Error(-1, message) callback instead of throwing.
            try
            {
                // 优先直连 UDP 发送，命中则直接返回
                if (JtUdpProtocolUtils.SendStartLogSocketCommandDirectUdp(DeviceModel.IpAddress, serverIp, serverPort))
                {
                    onResult?.Invoke(ResultData<bool>.Success(true));
                    return;
                }
                // The fallback frame is seven bytes: 0x22, four IPv4 bytes and the port in
                // little-endian order; port 9000 (0x2328) is written as 28 then 23.
                var sendData = new JTData
                {
                    TrafficData = new byte[7]
                };
                sendData.TrafficData[0] = 0x22; // StartLog Socket命令码
                
                // 解析IP地址
                var ipBytes = System.Net.IPAddress.Parse(serverIp).GetAddressBytes();
                if (ipBytes.Length == 4)
                {
                    sendData.TrafficData[1] = ipBytes[0];
                    sendData.TrafficData[2] = ipBytes[1];
                    sendData.TrafficData[3] = ipBytes[2];
                    sendData.TrafficData[4] = ipBytes[3];
                }
                else
                {
                    // Unlike SetPublicSDK, an IPv6 address is reported through the callback with
                    // code -1 instead of being thrown.
                    onResult?.Invoke(ResultData<bool>.Error(-1, "IP地址格式错误"));
                    return;
                }
                
                // 设置端口 (小端序)
                sendData.TrafficData[5] = (byte)(serverPort & 0xFF);
                sendData.TrafficData[6] = (byte)((serverPort >> 8) & 0xFF);
                
                // 发送UDP命令
                GetJTudpData(sendData, result =>
                {
                    // Only result.IsSuccess decides the outcome; the reply bytes are not checked
                    // against any expected answer.
                    if (result.IsSuccess)
                    {
                        onResult?.Invoke(ResultData<bool>.Success(true));
                    }
                    else
                    {
                        NLogHelper.LogWarn($"StartLogSocket命令发送失败: {result.Message}");
                        onResult?.Invoke(ResultData<bool>.Error(result.Code, result.Message));
                    }
                });
            }
            catch (Exception ex)
            {
                NLogHelper.LogError($"发送StartLogSocket命令失败: {ex.Message}", ex);
                onResult?.Invoke(ResultData<bool>.Error(-1, ex.Message));
            }
        }

        /// <summary>
        /// 发送StopLog Socket命令到设备
        /// </summary>
        /// <param name="onResult">结果回调</param>
        public void SendStopLogSocketCommand(Action<ResultData<bool>> onResult = null)
        {
            try
            {
                // 优先直连 UDP 发送，命中则直接返回
                if (JtUdpProtocolUtils.SendStopLogSocketCommandDirectUdp(DeviceModel.IpAddress))
                {
                    onResult?.Invoke(ResultData<bool>.Success(true));
                    return;
                }
                var sendData = new JTData
                {
                    TrafficData = new byte[1] { 0x23 } // StopLog Socket命令码
                };
                
                // 发送UDP命令
                GetJTudpData(sendData, result =>
                {
                    // As with the start command, the reply content is not inspected; the
                    // transport's success flag alone decides the outcome.
                    if (result.IsSuccess)
                    {
                        onResult?.Invoke(ResultData<bool>.Success(true));
                    }
                    else
                    {
                        NLogHelper.LogWarn($"StopLogSocket命令发送失败: {result.Message}");
                        onResult?.Invoke(ResultData<bool>.Error(result.Code, result.Message));
                    }
                });
            }
            catch (Exception ex)
            {
                NLogHelper.LogError($"发送StopLogSocket命令失败: {ex.Message}", ex);
                onResult?.Invoke(ResultData<bool>.Error(-1, ex.Message));
            }
        }

        #endregion

        /// <summary>
        /// Stores or clears the cipher settings for this device's serial number; an Encry of 0
        /// removes the entry, and any other value is cast to JtTrafficCipherType and stored with
        /// the new key, or an empty string when the key is null.
        /// </summary>
        private void PersistTrafficEncryption(Encryption encryption)
        {
            if (encryption.Encry == 0)
            {
                JtTrafficEncryptionManager.Instance.ClearConfig(DeviceModel.Sn);
                return;
            }

            JtTrafficEncryptionManager.Instance.SetConfig(
                DeviceModel.Sn,
                (JtTrafficCipherType)encryption.Encry,
                encryption.PasswordKey ?? string.Empty);
        }
    }
}
