/*
 * One HTTP client bound to a host. Each request records how it ended: Ok for 2xx, Refused for 401
 * and 403, Later for a busy or failing server (408, 429, 5xx), Failed for any other status, and
 * NoAnswer, with its reason, when no answer came. The answer body is returned whatever the status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Outcome of the last request; send resets it to NoAnswer before each request and sets it from
    /// the status only once an answer arrives.
    /// </summary>
    public enum HttpOutcome { Ok, NoAnswer, Later, Refused, Failed }

    public class SOLNOTECHttp : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        /// <summary>
        /// Fixed at construction and applied to the new handler each time Link builds a client.
        /// </summary>
        private readonly bool _redirect, _decompress;
        private HttpClient _client;
        /// <summary>
        /// Kept apart from the client, so it outlives a later Link; send adds it to each request.
        /// </summary>
        private string _bearer;

        public SOLNOTECHttp(bool redirect, bool decompress)
        {
            _redirect = redirect;
            _decompress = decompress;
        }

        public HttpOutcome Outcome { get; private set; } = HttpOutcome.NoAnswer;

        /// <summary>The HTTP status of the last answer, 0 when none came.</summary>
        public int Status { get; private set; }

        /// <summary>
        /// Derived from Status, which send resets to 0 before each request, so a request with no
        /// answer clears what an earlier request left.
        /// </summary>
        public bool Answered { get { return Status > 0; } }

        /// <summary>
        /// Empty unless the last request ended in an exception: "timeout" when it was cancelled,
        /// the exception message otherwise.
        /// </summary>
        public string NoAnswerReason { get; private set; } = string.Empty;

        /// <summary>A host without a scheme gets the one given.</summary>
        public void Link(string host, int timeout, string scheme)
        {
            string address = host.Contains("://") ? host : scheme + "://" + host;
            if (!address.EndsWith("/")) address += "/";

            onConsole?.Invoke("SOLNOTECHttp.Link " + address);

            // Disposing the old client also disposes the handler it was built with, so each Link
            // starts with a fresh connection pool.
            _client?.Dispose();
            var handler = new HttpClientHandler { AllowAutoRedirect = _redirect };
            if (_decompress) handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            // The timeout is in seconds. When it runs out, Send throws an
            // OperationCanceledException, which send records as "timeout".
            _client = new HttpClient(handler) { BaseAddress = new Uri(address), Timeout = TimeSpan.FromSeconds(timeout) };
        }

        /// <summary>
        /// Only stored here; send reads it for every request, so it can be set before or after
        /// Link. A null or empty token stops the header from being sent.
        /// </summary>
        public void AddBearerAuthentication(string token)
        {
            _bearer = token;
        }

        public string getString(string path, IDictionary<string, string> headers)
        {
            // The path is relative to the base address set by Link; Link must have run first.
            return send(new HttpRequestMessage(HttpMethod.Get, path), headers);
        }

        public string postString(string path, string body, IDictionary<string, string> headers, string contentType)
        {
            // A null body is sent as empty. StringContent adds "; charset=utf-8" to the given
            // media type.
            var request = new HttpRequestMessage(HttpMethod.Post, path)
            {
                Content = new StringContent(body ?? string.Empty, Encoding.UTF8, contentType)
            };

            return send(request, headers);
        }

        private string send(HttpRequestMessage request, IDictionary<string, string> headers)
        {
            onConsole?.Invoke("SOLNOTECHttp " + request.Method + " " + request.RequestUri);

            // Reset before the try, so an exception never leaves the values of the previous
            // request in place.
            Status = 0;
            NoAnswerReason = string.Empty;
            Outcome = HttpOutcome.NoAnswer;

            try
            {
                // Set on each request, not on the client's default headers, so a new token applies
                // from the next request without a relink.
                if (!string.IsNullOrEmpty(_bearer)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _bearer);
                // A header that belongs on the content, such as Content-Type, makes
                // TryAddWithoutValidation return false, so it is silently left out.
                if (headers != null) foreach (var header in headers) request.Headers.TryAddWithoutValidation(header.Key, header.Value);

                // A synchronous send: it blocks the calling thread until the response headers
                // arrive or the timeout runs out.
                using (var answer = _client.Send(request))
                {
                    Status = (int)answer.StatusCode;
                    Outcome = outcomeOf(Status);

                    // The body is read for any status, so error bodies reach the caller too;
                    // callers tell success from failure by Outcome.
                    return answer.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                }
            }
            catch (Exception e) when (e is HttpRequestException || e is OperationCanceledException || e is System.IO.IOException)
            {
                // Network, timeout and I/O failures only go to the console; Outcome stays NoAnswer
                // and Status stays 0.
                NoAnswerReason = e is OperationCanceledException ? "timeout" : e.Message;
                onConsole?.Invoke("SOLNOTECHttp no answer: " + NoAnswerReason);

                return string.Empty;
            }
            catch (Exception e)
            {
                // Anything else goes to onException, such as a send before Link, when _client is
                // null.
                NoAnswerReason = e.Message;
                onException?.Invoke("SOLNOTECHttp.send", e);

                return string.Empty;
            }
            finally
            {
                // Runs on every path and also disposes the request content.
                request.Dispose();
            }
        }

        private static HttpOutcome outcomeOf(int status)
        {
            if (status >= 200 && status < 300) return HttpOutcome.Ok;
            if (status == 401 || status == 403) return HttpOutcome.Refused;
            // For example, 404 gives Failed and 503 gives Later. A 301 that is not followed
            // because redirects are off gives Failed, since 3xx falls in none of the ranges.
            if (status == 408 || status == 429 || status >= 500) return HttpOutcome.Later;

            return HttpOutcome.Failed;
        }

        /// <summary>Name/value pairs as an url-encoded form: form("a", "x y") gives "a=x%20y".</summary>
        public static string form(params string[] pairs)
        {
            // Pairs are read two at a time, and an odd last name is dropped because Range covers
            // pairs.Length / 2: form("a", "1", "b") gives "a=1". A null value gives "a=", but a
            // null name throws in EscapeDataString.
            return string.Join("&", Enumerable.Range(0, pairs.Length / 2)
                .Select(i => Uri.EscapeDataString(pairs[2 * i]) + "=" + Uri.EscapeDataString(pairs[2 * i + 1] ?? string.Empty)));
        }

        public void Dispose()
        {
            _client?.Dispose();
            _client = null;
        }
    }
}
