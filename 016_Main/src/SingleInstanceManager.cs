/*
 * Passes a link from a second process to the running process over a local named pipe.
 * HasRunningInstanceAndSendUrl tries to connect for up to a second; on success it sends the link
 * as one UTF-8 line and returns true, and a timeout means nothing is listening. The running
 * process calls StartServer, which loops on a pool task, accepts one client at a time and reads
 * one line from each. It raises OnShortUrlReceived on that pool thread, so handlers have to
 * marshal to the UI themselves.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using Brireria.Base.Log;

namespace Main
{
    /// <summary>
    /// 单实例：通过命名管道把自定义协议链接（viplex://）交给已运行的实例
    /// </summary>
    public class SingleInstanceManager
    {
        private const string PipeName = "viplex_single_instance";

        /// <summary>
        /// 等待已运行实例接收连接的时长
        /// </summary>
        private const int ConnectTimeoutMs = 1000;

        /// <summary>
        /// 收到其他实例转发的链接（在管道监听线程上触发）
        /// </summary>
        public event Action<string> OnShortUrlReceived;

        /// <summary>
        /// 有已运行实例时把链接发给它并返回 true；没有实例在监听时返回 false
        /// </summary>
        public bool HasRunningInstanceAndSendUrl(string url)
        {
            try
            {
                using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
                client.Connect(ConnectTimeoutMs);
                // UTF8Encoding(false) writes no byte-order mark, so the pipe carries only the link
                // and a line break.
                using var writer = new StreamWriter(client, new UTF8Encoding(false));
                writer.WriteLine(url);
                writer.Flush();
                return true;
            }
            catch (TimeoutException)
            {
                return false;
            }
            catch (IOException ex)
            {
                NLogHelper.LogError(LogModuleType.ShortUrl, "发送短链到已运行实例失败", ex);
                return false;
            }
        }

        /// <summary>
        /// 启动管道服务，逐个接收其他实例发来的链接
        /// </summary>
        public void StartServer()
        {
            _ = Task.Run(ListenAsync);
        }

        private async Task ListenAsync()
        {
            while (true)
            {
                try
                {
                    // A new single-instance server is made for each client, and disposing it at
                    // the end of the iteration frees the name for the next pass.
                    using var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await server.WaitForConnectionAsync();
                    using var reader = new StreamReader(server, Encoding.UTF8);
                    var url = await reader.ReadLineAsync();
                    if (!string.IsNullOrWhiteSpace(url))
                    {
                        // Only the part before '?' is logged, so query parameters stay out of the
                        // log.
                        NLogHelper.LogInfo(LogModuleType.ShortUrl, "收到已运行实例转发的 URL: " + url.Split('?')[0]);
                        OnShortUrlReceived?.Invoke(url);
                    }
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError(LogModuleType.ShortUrl, "短链管道服务异常", ex);
                    // The pause stops a repeating failure from spinning the loop at full speed.
                    await Task.Delay(1000);
                }
            }
        }
    }
}
