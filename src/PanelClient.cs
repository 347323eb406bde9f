/*
 * Sends JSON requests to a panel HTTP API and turns the JSON replies into typed objects. PostAsync
 * and GetAsync both go through SendAsync, which joins the configured base URL and the path, adds
 * the plugin key header, writes a serialized payload if one is given, then reads and deserializes
 * the response body. HTTP failures are rethrown as InvalidOperationException, whose message is the
 * server's error body when there is one. PanelCommandJob and PanelCommandResponse are plain data
 * classes that replies can be deserialized into.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Lanrarex.RocketMod
{
    public class PanelCommandJob
    {
        public string Id { get; set; }
        public string Command { get; set; }
        public string Args { get; set; }
        public string Source { get; set; }
        public string RequestedBy { get; set; }
        public string CreatedAt { get; set; }
    }

    public class PanelCommandResponse
    {
        public bool Ok { get; set; }
        public List<PanelCommandJob> Commands { get; set; }
    }

    public class PanelClient : IDisposable
    {
        /// <summary>
        /// Only outgoing payloads use these settings, so they are sent with camel-case names and
        /// without null properties. Replies are read with default settings, which match property
        /// names case-insensitively.
        /// </summary>
        private static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore
        };

        private readonly string _apiBaseUrl;
        private readonly string _pluginKey;

        public PanelClient(LanrarexConfiguration configuration)
        {
            // Trailing slashes are trimmed so the join in SendAsync gives one slash, for example
            // "a/b/" and "jobs" become "a/b/jobs". A null configuration leaves both the base and
            // the key empty.
            _apiBaseUrl = (configuration?.ApiBaseUrl ?? string.Empty).TrimEnd('/');
            _pluginKey = configuration?.PluginKey ?? string.Empty;
        }

        public Task<T> PostAsync<T>(string path, object payload, CancellationToken cancellationToken)
        {
            return SendAsync<T>("POST", path, payload, cancellationToken);
        }

        public Task<T> GetAsync<T>(string path, CancellationToken cancellationToken)
        {
            return SendAsync<T>("GET", path, null, cancellationToken);
        }

        private async Task<T> SendAsync<T>(string method, string path, object payload, CancellationToken cancellationToken)
        {
            var requestPath = path.StartsWith("/", StringComparison.Ordinal) ? path : "/" + path;
            var request = (HttpWebRequest)WebRequest.Create(_apiBaseUrl + requestPath);
            request.Method = method;
            request.ContentType = "application/json";
            request.Accept = "application/json";
            request.Headers["X-Lanrarex-Plugin-Key"] = _pluginKey;

            if (payload != null)
            {
                var json = JsonConvert.SerializeObject(payload, SerializerSettings);
                var bytes = Encoding.UTF8.GetBytes(json);
                using (var stream = await request.GetRequestStreamAsync().ConfigureAwait(false))
                {
                    // This check runs only once the request stream is open. The write itself also
                    // receives the token.
                    cancellationToken.ThrowIfCancellationRequested();
                    await stream.WriteAsync(bytes, 0, bytes.Length, cancellationToken).ConfigureAwait(false);
                }
            }

            // While the request waits for a response, cancellation aborts it. The abort surfaces
            // as a WebException and is rethrown below. Disposing the registration afterwards stops
            // a late cancel from aborting the request.
            using (var registration = cancellationToken.Register(() => request.Abort(), false))
            {
                try
                {
                    using (var response = await request.GetResponseAsync().ConfigureAwait(false))
                    using (var stream = response.GetResponseStream())
                    using (var reader = new StreamReader(stream ?? Stream.Null))
                    {
                        var body = await reader.ReadToEndAsync().ConfigureAwait(false);
                        // When T is object, or the body is blank, nothing is parsed and default(T)
                        // is returned, which is null for reference types.
                        if (typeof(T) == typeof(object) || string.IsNullOrWhiteSpace(body))
                        {
                            return default(T);
                        }

                        return JsonConvert.DeserializeObject<T>(body);
                    }
                }
                catch (WebException ex)
                {
                    var body = ReadErrorBody(ex.Response);
                    // The original WebException is kept as the inner exception.
                    throw new InvalidOperationException(string.IsNullOrWhiteSpace(body) ? ex.Message : body, ex);
                }
            }
        }

        /// <summary>
        /// Returns an empty string when no response arrived, for example on a connection failure.
        /// Otherwise it reads the body and disposes the response.
        /// </summary>
        private static string ReadErrorBody(WebResponse response)
        {
            if (response == null)
            {
                return string.Empty;
            }

            using (response)
            using (var stream = response.GetResponseStream())
            using (var reader = new StreamReader(stream ?? Stream.Null))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Nothing to release, because the client holds only two strings.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
