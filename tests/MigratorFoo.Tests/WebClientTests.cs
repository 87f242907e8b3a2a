/*
 * Tests WebRequestClient against a local HttpListener on a free loopback port, passing each
 * request to the _handler the current test has set. Callbacks complete a TaskCompletionSource, and
 * Await waits up to ten seconds for it, so results are asserted on the test thread. The last two
 * tests hold a request open. They check that Cancel fires the cancel callback once and suppresses
 * the other callbacks, or aborts the request when no callbacks are given.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DaldeLia.Core;
using Xunit;

namespace MigratorFoo.Tests
{
    public class WebClientTests : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _baseUri;
        private Action<HttpListenerContext> _handler;

        public WebClientTests()
        {
            // Port 0 lets the OS pick a free port; the probe is stopped so HttpListener can bind
            // that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _baseUri = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            _listener.Prefixes.Add(_baseUri);
            _listener.Start();
            // Accept loop on a background task; each request is handled on its own task, so a slow
            // handler does not block later requests.
            Task.Run(() =>
            {
                while (_listener.IsListening)
                {
                    var context = _listener.GetContext();
                    // _handler is read when the request arrives, so a test can replace it between
                    // requests.
                    Task.Run(() => _handler(context));
                }
            });
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private static void Reply(HttpListenerContext context, int status, string body)
        {
            context.Response.StatusCode = status;
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static T Await<T>(TaskCompletionSource<T> source)
        {
            // Fails the test after ten seconds instead of hanging.
            Assert.True(source.Task.Wait(10000));
            return source.Task.Result;
        }

        [Fact]
        public void DownloadSendsHeadersToTheBaseUri()
        {
            _handler = c => Reply(c, 200, c.Request.Url.AbsolutePath + " " + c.Request.Headers["X-Token"] + " " + c.Request.Headers["Accept"]);
            var client = new WebRequestClient(_baseUri);
            client.Headers["X-Token"] = "t1";
            client.Headers[HttpRequestHeader.Accept] = "text/plain";
            var done = new TaskCompletionSource<WebRequestResult>();
            // The relative Uri is joined to the base address given to the constructor, so the
            // server sees /items/1.
            client.DownloadStringAsync(new Uri("items/1", UriKind.Relative), done.SetResult);
            var result = Await(done);
            Assert.Equal("/items/1 t1 text/plain", result.ServerResponse);
            Assert.Equal(HttpStatusCode.OK, result.StatusCode);
        }

        [Fact]
        public void UploadPostsTheData()
        {
            _handler = c => Reply(c, 200, c.Request.HttpMethod + " " + c.Request.ContentType + " " + new StreamReader(c.Request.InputStream).ReadToEnd());
            var client = new WebRequestClient();
            client.Headers[HttpRequestHeader.ContentType] = "application/json";
            var done = new TaskCompletionSource<WebRequestResult>();
            client.UploadStringAsync(new Uri(_baseUri + "save"), "{\"a\":1}", done.SetResult);
            Assert.Equal("POST application/json {\"a\":1}", Await(done).ServerResponse);

            _handler = c => Reply(c, 201, "made");
            var created = new TaskCompletionSource<WebRequestResult>();
            // A 201 still reaches the success callback; reaching the error callback would fail the
            // wait.
            client.UploadStringAsync(new Uri(_baseUri + "save"), "{}", created.SetResult, e => created.SetException(new Exception("error")));
            Assert.Equal(HttpStatusCode.Created, Await(created).StatusCode);
        }

        [Fact]
        public void ErrorStatusReachesTheErrorCallbackWithItsBody()
        {
            _handler = c => Reply(c, 404, "no such item");
            var done = new TaskCompletionSource<WebRequestError>();
            // A 404 goes to the error callback with the response body and a WebException; reaching
            // the success callback would fail the wait.
            new WebRequestClient(_baseUri).DownloadStringAsync(new Uri("missing", UriKind.Relative), r => done.SetException(new Exception("completed")), done.SetResult);
            var error = Await(done);
            Assert.Equal(HttpStatusCode.NotFound, error.StatusCode);
            Assert.Equal("no such item", error.ServerResponse);
            Assert.IsType<WebException>(error.ErrorException);
        }

        [Fact]
        public void CancelCallsBackAndSuppressesTheCompletion()
        {
            var received = new ManualResetEventSlim();
            var release = new ManualResetEventSlim();
            _handler = c =>
            {
                received.Set();
                // Holds the request open until release, so Cancel runs while the request is still
                // in flight.
                release.Wait(10000);
                Reply(c, 200, "late");
            };
            var completed = 0;
            var canceled = 0;
            var op = new WebRequestClient(_baseUri).DownloadStringAsync(new Uri("slow", UriKind.Relative), r => completed++, e => completed++, () => canceled++);
            Assert.True(received.Wait(10000));
            op.Cancel();
            // The second Cancel must not fire the cancel callback again.
            op.Cancel();
            release.Set();
            // Leaves time for the late reply to arrive; no completion or error callback may run
            // after the cancel.
            Thread.Sleep(500);
            Assert.Equal(1, canceled);
            Assert.Equal(0, completed);
        }

        [Fact]
        public void CancelWithoutAnErrorCallbackAbortsTheRequest()
        {
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            var op = new WebRequestClient().UploadStringAsync(new Uri("http://127.0.0.1:" + ((IPEndPoint)server.LocalEndpoint).Port + "/slow"), "data");
            using (var connection = server.AcceptTcpClient())
            {
                var stream = connection.GetStream();
                stream.ReadTimeout = 10000;
                // Reading shows the request was sent; after Cancel, CopyTo ends only when the
                // client closes the connection, and ReadTimeout turns a hang into a failure.
                stream.Read(new byte[4096], 0, 4096);
                op.Cancel();
                stream.CopyTo(Stream.Null);
            }

            server.Stop();
        }
    }
}
