/*
 * Defines a callback-based contract for asynchronous string requests. Each call returns an
 * operation handle whose Cancel stops the request. A successful request reports its body and
 * status through WebRequestResult. A failed one reports a WebRequestError that can carry an HTTP
 * status, the response text and an exception, depending on which constructor built it.
 */
using System;
using System.Net;

namespace DaldeLia.Core
{
    public interface IWebClient
    {
        WebHeaderCollection Headers { get; }

        /// <summary>
        /// All callbacks are optional, and a null method leaves the HTTP verb to the
        /// implementation's default.
        /// </summary>
        IWebClientOperation UploadStringAsync(Uri uri, string data, Action<WebRequestResult> completedCallback = null, Action<WebRequestError> errorCallback = null, Action cancelCallback = null, string method = null);

        IWebClientOperation DownloadStringAsync(Uri uri, Action<WebRequestResult> completedCallback, Action<WebRequestError> errorCallback = null, Action cancelCallback = null, string method = null);
    }

    public interface IWebClientOperation
    {
        void Cancel();
    }

    public class WebRequestResult
    {
        private readonly string _serverResponse;
        private readonly HttpStatusCode _statusCode;

        public WebRequestResult(string serverResponse, HttpStatusCode statusCode)
        {
            _serverResponse = serverResponse;
            _statusCode = statusCode;
        }

        public string ServerResponse
        {
            get { return _serverResponse; }
        }

        public HttpStatusCode StatusCode
        {
            get { return _statusCode; }
        }
    }

    public class WebRequestError
    {
        /// <summary>
        /// This is nullable because only the first constructor sets a status. Errors built from
        /// text or an exception alone have no status.
        /// </summary>
        private readonly HttpStatusCode? _statusCode;
        private readonly string _serverResponse;
        private readonly Exception _exception;

        public WebRequestError(HttpStatusCode statusCode, string serverResponse, Exception exception = null)
        {
            _statusCode = statusCode;
            _serverResponse = serverResponse;
            _exception = exception;
        }

        public WebRequestError(string serverResponse, Exception exception = null)
        {
            _serverResponse = serverResponse;
            // When no exception is passed, one is created from the response text, so
            // ErrorException is never null for this constructor.
            _exception = exception ?? new Exception(serverResponse);
        }

        /// <summary>
        /// Only the exception is kept, and StatusCode and ServerResponse stay null.
        /// </summary>
        public WebRequestError(Exception exception)
        {
            _exception = exception;
        }

        public HttpStatusCode? StatusCode
        {
            get { return _statusCode; }
        }

        public string ServerResponse
        {
            get { return _serverResponse; }
        }

        public Exception ErrorException
        {
            get { return _exception; }
        }
    }
}
