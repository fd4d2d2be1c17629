/*
 * Drives NetHttpClient through its IHttpClient interface against LocalHttpServer handlers that
 * record what they received. The tests pin down how queries and headers are sent, how JSON bodies
 * are sent and read, the merging of identical in-flight GETs, and how HTTP and transport failures
 * become result codes. They also cover the download and upload paths with their progress
 * callbacks. Each test builds its own server and client.
 */
using System.Net;
using System.Text;
using Brireria.Base.Network.Http;
using Brireria.Base.Network.Http.Interface;
using Xunit;

namespace Program.Tests.Network
{
    public class NetHttpClientTests
    {
        public class Item
        {
            public string Name { get; set; }
            public int Count { get; set; }
        }

        /// <summary>
        /// Every call gives a new NetHttpClient over a new HttpClient, so no test shares an
        /// in-flight request with another.
        /// </summary>
        private static IHttpClient NewClient() => new NetHttpClient(new HttpClient());

        [Fact]
        public async Task Get_SendsQueryAndHeaders_AndDeserializesBody()
        {
            string seenQuery = null, seenHeader = null;
            using var server = new LocalHttpServer(async ctx =>
            {
                seenQuery = ctx.Request.Url!.Query;
                seenHeader = ctx.Request.Headers["X-Token"];
                await LocalHttpServer.WriteAsync(ctx.Response, 200, "application/json",
                    Encoding.UTF8.GetBytes("{\"Name\":\"led\",\"Count\":3}"));
            });

            // Headers are the second argument and query values the third; the dictionary order a,
            // then b, yields "?a=1&b=2" on the server.
            var result = await NewClient().Get<Item>(server.BaseUrl + "items",
                new Dictionary<string, string> { ["X-Token"] = "abc" },
                new Dictionary<string, string> { ["a"] = "1", ["b"] = "2" }, null);

            Assert.True(result.IsSuccess);
            Assert.Equal("led", result.Data.Name);
            Assert.Equal(3, result.Data.Count);
            Assert.Equal("?a=1&b=2", seenQuery);
            Assert.Equal("abc", seenHeader);
        }

        [Fact]
        public async Task Post_SendsObjectAsJson()
        {
            string body = null, contentType = null, method = null;
            using var server = new LocalHttpServer(async ctx =>
            {
                method = ctx.Request.HttpMethod;
                contentType = ctx.Request.ContentType;
                using var reader = new StreamReader(ctx.Request.InputStream);
                body = await reader.ReadToEndAsync();
                await LocalHttpServer.WriteAsync(ctx.Response, 200, "application/json", Encoding.UTF8.GetBytes("true"));
            });

            // Null headers and query are allowed, and the object argument is sent as a JSON body
            // containing "Name":"a".
            var result = await NewClient().Post<bool>(server.BaseUrl + "save", null, null, new Item { Name = "a", Count = 1 });

            Assert.True(result.Data);
            Assert.Equal("POST", method);
            Assert.StartsWith("application/json", contentType);
            Assert.Contains("\"Name\":\"a\"", body);
        }

        [Fact]
        public async Task IdenticalGets_InFlight_AreMerged_ButNotCached()
        {
            var hits = 0;
            // The gate holds the first request inside the handler, so the second Get is issued
            // while the first is still running.
            var gate = new TaskCompletionSource();
            using var server = new LocalHttpServer(async ctx =>
            {
                Interlocked.Increment(ref hits);
                await gate.Task;
                await LocalHttpServer.WriteAsync(ctx.Response, 200, "application/json", Encoding.UTF8.GetBytes("{\"Count\":7}"));
            });
            var client = NewClient();
            var url = server.BaseUrl + "merge";

            // The cast picks the overload that takes a query dictionary.
            var first = client.Get<Item>(url, null, (Dictionary<string, string>)null, null);
            var second = client.Get<Item>(url, null, (Dictionary<string, string>)null, null);
            gate.SetResult();
            var results = await Task.WhenAll(first, second);

            // Both callers got their result from one server hit.
            Assert.Equal(1, hits);
            Assert.All(results, r => Assert.Equal(7, r.Data.Count));

            // Once the first pair has completed, the same GET reaches the server again, so
            // responses are not cached.
            await client.Get<Item>(url, null, (Dictionary<string, string>)null, null);
            Assert.Equal(2, hits);
        }

        [Fact]
        public async Task FailingStatuses_KeepHttpCode_OnlyAuthErrorsCarryBody()
        {
            using var server = new LocalHttpServer(async ctx =>
            {
                // The path names the status to answer with; for example /401 answers 401.
                var status = int.Parse(ctx.Request.Url!.AbsolutePath.Trim('/'));
                await LocalHttpServer.WriteAsync(ctx.Response, status, "application/json",
                    Encoding.UTF8.GetBytes("{\"Name\":\"denied\"}"));
            });
            var client = NewClient();

            var unauthorized = await client.Get<Item>(server.BaseUrl + "401", null, (Dictionary<string, string>)null, null);
            var serverError = await client.Get<Item>(server.BaseUrl + "500", null, (Dictionary<string, string>)null, null);

            Assert.Equal(401, unauthorized.Code);
            // A 401 still yields the deserialized body, while a 500 with the same body yields null
            // Data.
            Assert.Equal("denied", unauthorized.Data.Name);
            Assert.Equal(500, serverError.Code);
            Assert.Null(serverError.Data);
        }

        [Fact]
        public async Task TransportFailures_MapToLocalStatusCodes()
        {
            using var server = new LocalHttpServer(async ctx =>
            {
                // The 3-second delay is well past the 200 ms timeout given to the first Post.
                await Task.Delay(3000);
                await LocalHttpServer.WriteAsync(ctx.Response, 200, "application/json", Encoding.UTF8.GetBytes("{}"));
            });
            var client = NewClient();

            // The last argument is a per-call timeout.
            var timedOut = await client.Post<Item>(server.BaseUrl + "slow", null, null, null, TimeSpan.FromMilliseconds(200));
            // FreePort returns a port that has just been released and has no listener, so the
            // connection is refused.
            var unconnected = await client.Post<Item>($"http://127.0.0.1:{LocalHttpServer.FreePort()}/", null, null, null);

            // Both failures produce local status codes instead of exceptions.
            Assert.Equal((int)StatusCodes.RequestTimeout, timedOut.Code);
            Assert.Equal((int)StatusCodes.UnconnectedNetwork, unconnected.Code);
            Assert.False(unconnected.IsSuccess);
        }

        [Fact]
        public async Task Download_WritesFileAndReportsProgress()
        {
            // 200,000 random bytes; the fixed seed makes the data repeatable.
            var payload = new byte[200_000];
            new Random(1).NextBytes(payload);
            string seenPath = null;
            using var server = new LocalHttpServer(async ctx =>
            {
                seenPath = ctx.Request.Url!.AbsolutePath;
                await LocalHttpServer.WriteAsync(ctx.Response, 200, "application/octet-stream", payload);
            });
            var dir = Directory.CreateTempSubdirectory().FullName;
            var local = Path.Combine(dir, "file.bin");
            long lastDone = 0, lastTotal = 0;

            // The base URL without its trailing slash, plus the remote path "/media/file.bin",
            // gives the path the server sees.
            var result = await NewClient().Download<string>(server.BaseUrl.TrimEnd('/'), null, local, "/media/file.bin",
                (done, total) => { lastDone = done; lastTotal = total; });

            Assert.Equal(200, result.Code);
            Assert.Equal("/media/file.bin", seenPath);
            Assert.Equal(payload, File.ReadAllBytes(local));
            // After success, no file named like the target with ".tmp" appended is left beside it.
            Assert.False(File.Exists(local + ".tmp"));
            // The last progress call reports both done and total as the full 200,000 bytes.
            Assert.Equal(payload.Length, lastDone);
            Assert.Equal(payload.Length, lastTotal);
        }

        [Fact]
        public async Task Download_ChunkedWithoutContentLength_StillWritesFile()
        {
            var payload = new byte[50_000];
            new Random(2).NextBytes(payload);
            using var server = new LocalHttpServer(async ctx =>
            {
                ctx.Response.ContentType = "application/octet-stream";
                // SendChunked means no Content-Length header is sent, so the client has to read
                // until the stream ends.
                ctx.Response.SendChunked = true;
                await ctx.Response.OutputStream.WriteAsync(payload);
            });
            var dir = Directory.CreateTempSubdirectory().FullName;
            var viaInterface = Path.Combine(dir, "a.bin");
            var direct = Path.Combine(dir, "b.bin");

            var first = await NewClient().Download<string>(server.BaseUrl.TrimEnd('/'), null, viaInterface, "/a.bin", (_, _) => { });
            // The second call goes through the concrete class with an extra trailing argument set
            // to null, so that overload is covered too.
            var second = await new NetHttpClient(new HttpClient()).Download<string>(server.BaseUrl.TrimEnd('/'), null, direct, "/b.bin", (_, _) => { }, null);

            Assert.Equal(200, first.Code);
            Assert.Equal(payload, File.ReadAllBytes(viaInterface));
            Assert.Equal(200, second.Code);
            Assert.Equal(payload, File.ReadAllBytes(direct));
        }

        [Fact]
        public async Task Download_JsonBody_GatewayErrorWritesNothing_OtherJsonIsTheFile()
        {
            using var server = new LocalHttpServer(async ctx =>
            {
                // The /error body has a code and a message, which the client is expected to report
                // as a gateway error. The other body has only a code field and is saved as the
                // file.
                var body = ctx.Request.Url!.AbsolutePath == "/error"
                    ? "{\"code\":404,\"message\":\"not found\"}"
                    : "{\n  \"code\": 1\n}";
                await LocalHttpServer.WriteAsync(ctx.Response, 200, "application/json", Encoding.UTF8.GetBytes(body));
            });
            var dir = Directory.CreateTempSubdirectory().FullName;
            var client = NewClient();

            var error = await client.Download<string>(server.BaseUrl.TrimEnd('/'), null, Path.Combine(dir, "e.json"), "/error", (_, _) => { });
            var file = await client.Download<string>(server.BaseUrl.TrimEnd('/'), null, Path.Combine(dir, "f.json"), "/file", (_, _) => { });

            Assert.Equal((int)StatusCodes.GatewayDownloadError, error.Code);
            // A gateway error leaves no file at the target path.
            Assert.False(File.Exists(Path.Combine(dir, "e.json")));
            Assert.Equal(200, file.Code);
            // The file is written byte for byte, with its newline and indentation kept.
            Assert.Equal("{\n  \"code\": 1\n}", File.ReadAllText(Path.Combine(dir, "f.json")));
        }

        [Fact]
        public async Task Upload_PutsFileWithTargetQuery_AndReportsProgress()
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            var local = Path.Combine(dir, "b.txt");
            var payload = Encoding.UTF8.GetBytes(new string('x', 50_000));
            File.WriteAllBytes(local, payload);
            string method = null, targetDir = null, fileName = null;
            byte[] received = null;
            using var server = new LocalHttpServer(async ctx =>
            {
                method = ctx.Request.HttpMethod;
                targetDir = ctx.Request.QueryString["targetDir"];
                fileName = ctx.Request.QueryString["fileName"];
                using var ms = new MemoryStream();
                await ctx.Request.InputStream.CopyToAsync(ms);
                received = ms.ToArray();
                await LocalHttpServer.WriteAsync(ctx.Response, 200, "application/json", Encoding.UTF8.GetBytes("{\"Name\":\"ok\"}"));
            });
            long lastDone = 0, lastTotal = 0;

            // The remote path "docs/a/b.txt" is split at its last slash into targetDir "docs/a"
            // and fileName "b.txt".
            var result = await NewClient().Upload<Item>(server.BaseUrl + "upload", null, local, "docs/a/b.txt",
                (done, total) => { lastDone = done; lastTotal = total; });

            Assert.Equal("ok", result.Data.Name);
            // The file goes up with PUT, and the server checks that its body matches the bytes on
            // disk.
            Assert.Equal("PUT", method);
            Assert.Equal("docs/a", targetDir);
            Assert.Equal("b.txt", fileName);
            Assert.Equal(payload, received);
            Assert.Equal(payload.Length, lastDone);
            Assert.Equal(payload.Length, lastTotal);
        }

        [Fact]
        public async Task Upload_MissingLocalFile_IsFileError()
        {
            // FileError rather than UnconnectedNetwork shows that the missing local file is
            // detected before any connection to port 1 is attempted.
            var result = await NewClient().Upload<Item>("http://127.0.0.1:1/upload", null,
                Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), "a.txt", (_, _) => { });

            Assert.Equal((int)StatusCodes.FileError, result.Code);
        }
    }
}
