/*
 * Implements IWebClient on top of HttpWebRequest. Each call builds a request on the caller's
 * thread: it resolves the address against an optional base URI, copies the stored headers and
 * picks GET or POST by default. It then wraps the request in a WebRequestClientOperation, queues
 * the work on the thread pool and returns the operation at once. The work runs through the
 * Begin/End async pattern, and each stage runs inside SafeWebExecute, which turns exceptions into
 * error callbacks. The operation is the shared state. Whichever of MarkAsComplete or Cancel first
 * finds its Request set clears it under a lock, so at most one completion, error or cancel
 * callback runs. All callbacks run on pool or I/O threads.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace DaldeLia.Core
{
    public class WebRequestClient : IWebClient
    {
        private readonly string _baseUri;
        /// <summary>
        /// These headers are shared by every request this client creates, but they are copied at
        /// creation time. A change made after a call does not reach a request that already exists.
        /// </summary>
        private readonly WebHeaderCollection _headers = new WebHeaderCollection();

        public WebRequestClient(string baseUri = null)
        {
            _baseUri = baseUri;
        }

        public WebHeaderCollection Headers
        {
            get { return _headers; }
        }

        public IWebClientOperation DownloadStringAsync(Uri uri, Action<WebRequestResult> completedCallback, Action<WebRequestError> errorCallback = null, Action cancelCallback = null, string method = null)
        {
            HttpWebRequest request = CreateHttpWebRequest(uri, method ?? "GET");
            var op = BuildOp(request, cancelCallback);

            // A failure while creating the request, such as a null method or an unusable URI,
            // throws to the caller directly instead of reaching errorCallback.
            ThreadPool.QueueUserWorkItem(state => ExecuteDownloadInternal(op, completedCallback, errorCallback));

            return op;
        }

        public IWebClientOperation UploadStringAsync(Uri uri, string data, Action<WebRequestResult> completedCallback = null, Action<WebRequestError> errorCallback = null, Action cancelCallback = null, string method = null)
        {
            HttpWebRequest request = CreateHttpWebRequest(uri, method ?? "POST");
            var op = BuildOp(request, cancelCallback);

            ThreadPool.QueueUserWorkItem(state => ExecuteUploadInternal(op, data, completedCallback, errorCallback));

            return op;
        }

        private static WebRequestClientOperation BuildOp(HttpWebRequest request, Action cancelCallback = null)
        {
            return new WebRequestClientOperation(request, cancelCallback);
        }

        private static void ExecuteDownloadInternal(
            WebRequestClientOperation op, 
            Action<WebRequestResult> completedCallback,
            Action<WebRequestError> errorCallback)
        {
            // The request is captured before any work starts. If Cancel clears op.Request, this
            // local still points at the aborted request. Its End call then throws, the exception
            // is routed through SafeWebExecute, and MarkAsComplete finds Request null and calls
            // nothing.
            var request = op.Request;

            SafeWebExecute(op, errorCallback, () =>
            {
                request.BeginGetResponse(result =>
                {
                    // This callback runs on another thread, outside the outer try, so it needs its
                    // own SafeWebExecute wrapper.
                    SafeWebExecute(op, errorCallback, () => ProcessWebResponse(result, op, completedCallback, errorCallback, request));
                }, null);
            });
        }

        private static void ExecuteUploadInternal(
            WebRequestClientOperation op, 
            string data,
            Action<WebRequestResult> completedCallback, 
            Action<WebRequestError> errorCallback)
        {
            var request = op.Request;
            SafeWebExecute(op, errorCallback, () =>
            {
                request.BeginGetRequestStream(ar =>
                {
                    SafeWebExecute(op, errorCallback, () =>
                    {
                        using (Stream stream = request.EndGetRequestStream(ar))
                        {
                            // The body is sent as UTF-8. A null data string makes GetBytes throw,
                            // which reaches errorCallback.
                            var bytes = Encoding.UTF8.GetBytes(data);
                            stream.Write(bytes, 0, bytes.Length);
                        }

                        // The response is requested only after the request stream has been
                        // disposed, so the whole body has been written first.
                        SafeWebExecute(op, errorCallback, () =>
                        {
                            request.BeginGetResponse(result =>
                            {
                                SafeWebExecute(op, errorCallback, () => ProcessWebResponse(result, op, completedCallback, errorCallback, request));
                            }, null);
                        });
                    });
                }, null);
            });
        }

        private static void ProcessWebResponse(IAsyncResult asyncResult, WebRequestClientOperation op, Action<WebRequestResult> completedCallback, Action<WebRequestError> errorCallback, HttpWebRequest request)
        {
            var response = (HttpWebResponse)request.EndGetResponse(asyncResult);
            string responseData;
            using (var stream = response.GetResponseStream())
            using (var reader = new StreamReader(stream))
            {
                responseData = reader.ReadToEnd();
            }

            // Only statuses 200 to 299 count as success. For example, 204 goes to
            // completedCallback, while 304 goes to errorCallback with its body.
            if ((int)response.StatusCode < 200 || (int)response.StatusCode > 299)
            {
                if (errorCallback != null)
                {
                    op.MarkAsComplete(() => errorCallback(new WebRequestError(response.StatusCode, responseData)));
                }
            }
            else if (completedCallback != null)
            {
                op.MarkAsComplete(() => completedCallback(new WebRequestResult(responseData, response.StatusCode)));
            }
        }

        /// <summary>
        /// Runs one stage of the request and turns any exception into a single error report. A
        /// WebException that carries an HTTP response reports the status, the body and the
        /// exception. Any other exception reports only the exception. Without an errorCallback, it
        /// just marks the operation complete.
        /// </summary>
        private static void SafeWebExecute(WebRequestClientOperation op, Action<WebRequestError> errorCallback, Action webAction)
        {
            try
            {
                webAction();
            }
            catch (WebException e)
            {
                if (errorCallback == null)
                {
                    op.MarkAsComplete();
                    return;
                }

                var response = e.Response as HttpWebResponse;

                if (response == null)
                {
                    op.MarkAsComplete(() => errorCallback(new WebRequestError(e)));
                    return;
                }

                // The status is read before the using block, so it is still available in the
                // fallback catch after the response has been disposed.
                HttpStatusCode status = response.StatusCode;
                try
                {
                    using (response)
                    using (Stream stream = response.GetResponseStream())
                    using (var reader = new StreamReader(stream))
                    {
                        string responseData = reader.ReadToEnd();
                        op.MarkAsComplete(() => errorCallback(new WebRequestError(response.StatusCode, responseData, e)));
                    }
                }
                catch (Exception)
                {
                    // If reading the error body itself fails, the error is still reported with the
                    // status and an empty body.
                    op.MarkAsComplete(() => errorCallback(new WebRequestError(status, string.Empty, e)));
                }
            }
            catch (Exception e)
            {
                if (errorCallback == null)
                {
                    op.MarkAsComplete();
                    return;
                }

                op.MarkAsComplete(() => errorCallback(new WebRequestError(e)));
            }
        }

        private Uri BuildRequestUri(Uri uri)
        {
            if (_baseUri != null)
            {
                return new Uri(new Uri(_baseUri, UriKind.Absolute), uri);
            }

            return uri;
        }

        private HttpWebRequest CreateHttpWebRequest(Uri uri, string method)
        {
            if (method == null)
            {
                throw new ArgumentNullException(nameof(method));
            }

            HttpWebRequest httpWebRequest = WebRequest.CreateHttp(BuildRequestUri(uri));
            httpWebRequest.SetHeaders(_headers);
            httpWebRequest.Method = method;

            return httpWebRequest;
        }
    }

    /// <summary>
    /// Tracks one request. A non-null Request means it is still pending, and MarkAsComplete and
    /// Cancel both clear it under the same lock, so only the first of them takes effect.
    /// </summary>
    public class WebRequestClientOperation : IWebClientOperation
    {
        private readonly Action _cancelCallback;
        private readonly object _syncLock = new object();

        public WebRequestClientOperation(HttpWebRequest webRequest, Action cancelCallback = null)
        {
            Request = webRequest;
            IsCanceled = false;
            _cancelCallback = cancelCallback;
        }

        public HttpWebRequest Request { get; private set; }
        public bool IsCanceled { get; private set; }

        public void MarkAsComplete(Action callback = null)
        {
            lock (_syncLock)
            {
                if (Request == null)
                {
                    return;
                }

                if (callback != null)
                {
                    // The callback runs while the lock is held, so a Cancel from another thread
                    // waits until the callback returns.
                    callback();
                }

                // Clearing the request turns every later MarkAsComplete or Cancel into a no-op.
                Request = null;
            }
        }

        public void Cancel()
        {
            lock (_syncLock)
            {
                if (Request == null)
                {
                    return;
                }

                if (_cancelCallback != null)
                {
                    _cancelCallback();
                }

                var request = Request;
                Request = null;
                // The cancel callback has already run and Request is already null. Abort makes the
                // pending Begin/End call throw, and SafeWebExecute then reports nothing more.
                request.Abort();
            }
        }
    }
}
