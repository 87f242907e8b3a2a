/*
 * Copies a header collection onto an HttpWebRequest. HttpWebRequest rejects Content-Type and
 * Accept in its Headers collection and takes them only through properties. So those two are
 * deferred as property setters, and all other headers are copied into a fresh collection.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace DaldeLia.Core
{
    public static class WebRequestUtil
    {
        public static void SetHeaders(this HttpWebRequest request, WebHeaderCollection headers)
        {
            var otherHeaders = new WebHeaderCollection();
            var actions = new List<Action<HttpWebRequest>>();
            foreach (string header in headers.AllKeys)
            {
                switch (header)
                {
                    case "Content-Type":
                        actions.Add(r => r.ContentType = headers[HttpRequestHeader.ContentType]);
                        break;
                    case "Accept":
                        actions.Add(r => r.Accept = headers[HttpRequestHeader.Accept]);
                        break;
                    default:
                        otherHeaders[header] = headers[header];
                        break;
                }
            }

            // This replaces the request's entire header collection, so headers set on it earlier
            // are dropped. The deferred setters run only afterwards, so the replacement cannot
            // undo them.
            request.Headers = otherHeaders;

            foreach (var action in actions)
            {
                action(request);
            }
        }
    }
}
