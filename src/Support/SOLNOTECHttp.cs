using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// A blocking HTTP client for a device's web console. Each request leaves what came back in
    /// Answered, Status, Location and the cookies, or why nothing came back in NoAnswerReason.
    /// </summary>
    public class SOLNOTECHttp : IDisposable
    {
        private readonly bool followRedirects;
        private readonly bool useCookies;
        private HttpClient client;
        private string sessionCookieName = string.Empty;
        private Dictionary<string, string> cookies = new Dictionary<string, string>();

        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public bool Answered { get; private set; }
        public int Status { get; private set; }
        /// <summary>Where a redirect points. Redirects are followed only when asked for.</summary>
        public Uri Location { get; private set; }
        public string NoAnswerReason { get; private set; } = string.Empty;
        /// <summary>Seconds allowed for each request.</summary>
        public int TimeOut { get; set; } = 10;

        /// <summary>
        /// With useCookies false the client keeps no cookie jar; the caller sends its own Cookie
        /// header, read from GetCookie.
        /// </summary>
        public SOLNOTECHttp(bool followRedirects, bool useCookies)
        {
            this.followRedirects = followRedirects;
            this.useCookies = useCookies;
        }

        /// <summary>
        /// Points the client at a base address. The session cookie is kept from one answer to the
        /// next; any other cookie only until the next request.
        /// </summary>
        public void Link(string url, int timeoutSeconds, string sessionCookieName)
        {
            if (onConsole != null) { onConsole("SOLNOTECHttp : Link : " + url); }
            client?.Dispose();
            client = new HttpClient(new HttpClientHandler() { AllowAutoRedirect = followRedirects, UseCookies = useCookies })
            {
                BaseAddress = new Uri(url),
                Timeout = Timeout.InfiniteTimeSpan
            };
            TimeOut = timeoutSeconds;
            this.sessionCookieName = sessionCookieName;
            cookies = new Dictionary<string, string>();
        }

        /// <summary>Sent with every request. An empty value drops the header.</summary>
        public void AddDefaultHeader(string name, string value)
        {
            client.DefaultRequestHeaders.Remove(name);
            if (!string.IsNullOrEmpty(value)) { client.DefaultRequestHeaders.TryAddWithoutValidation(name, value); }
        }

        public KeyValuePair<string, string> GetCookie(string name)
        {
            string value;
            return new KeyValuePair<string, string>(name, cookies.TryGetValue(name, out value) ? value : string.Empty);
        }

        /// <summary>The body of the answer to a request on the linked address, or null without one.</summary>
        public string getString(string request, TransferProtocol protocol)
        {
            if (onConsole != null) { onConsole(string.Format("SOLNOTECHttp : getString : {0} {1}", protocol, request)); }
            Answered = false;
            Status = 0;
            Location = null;
            NoAnswerReason = string.Empty;
            cookies = cookies.Where(c => c.Key == sessionCookieName).ToDictionary(c => c.Key, c => c.Value);
            try
            {
                using (CancellationTokenSource timer = new CancellationTokenSource(TimeSpan.FromSeconds(TimeOut)))
                using (HttpResponseMessage response = client.Send(new HttpRequestMessage(HttpMethod.Get, request), timer.Token))
                {
                    Answered = true;
                    Status = (int)response.StatusCode;
                    Location = response.Headers.Location;
                    IEnumerable<string> setCookies;
                    if (response.Headers.TryGetValues("Set-Cookie", out setCookies))
                    {
                        foreach (string[] cookie in setCookies.Select(c => c.Split(';')[0].Split('=', 2)))
                        {
                            cookies[cookie[0].Trim()] = (cookie.Length > 1) ? cookie[1].Trim() : string.Empty;
                        }
                    }
                    using (StreamReader reader = new StreamReader(response.Content.ReadAsStream(timer.Token)))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            catch (OperationCanceledException) { NoAnswerReason = "Timeout"; }
            catch (HttpRequestException e)
            {
                // A name that does not resolve is a host not found.
                NoAnswerReason = (e.HttpRequestError == HttpRequestError.NameResolutionError) ? "NotFound"
                    : (e.HttpRequestError == HttpRequestError.Unknown) ? "UnknownError: " + e.Message : e.HttpRequestError.ToString();
            }
            catch (Exception e)
            {
                NoAnswerReason = "UnknownError: " + e.Message;
                if (onException != null) { onException("SOLNOTECHttp:getString", e); }
            }
            if (onConsole != null) { onConsole("SOLNOTECHttp : getString : no answer : " + NoAnswerReason); }
            return null;
        }

        public void Dispose()
        {
            client?.Dispose();
            client = null;
        }
    }
}
