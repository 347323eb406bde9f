/*
 * Test harness made of two parts. FakePanel is a loopback HTTP server that records each request
 * and answers as the panel would. TestHost resets the static server state, builds the plug-in from
 * a fresh configuration aimed at that panel, and calls Update from its own game thread. Tests read
 * the recorded requests through WaitFor, Count and CountOf, and pass a Count taken earlier as a
 * marker to skip older requests. Because tests share the static Provider, U.Events and the fixed
 * configuration file, parallel runs are turned off for the whole assembly.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Lanrarex.RocketMod;
using Newtonsoft.Json.Linq;
using SDG.Unturned;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lanrarex.RocketMod.Tests
{
    /// <summary>
    /// Path is relative to /api/plugin, for example "/heartbeat", and Body is null when the request
    /// had no body.
    /// </summary>
    internal sealed class PanelRequest
    {
        public string Method { get; set; }
        public string Path { get; set; }
        public string Key { get; set; }
        public JObject Body { get; set; }
    }

    /// <summary>
    /// The test's own panel: a loopback HttpListener that records every request, answers heartbeats with
    /// HeartbeatAnswer, hands queued command jobs out once, and answers unknown paths with 404.
    /// </summary>
    internal sealed class FakePanel : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Written by the Serve thread and read by the test thread, so every access locks on the
        /// list itself.
        /// </summary>
        private readonly List<PanelRequest> _requests = new List<PanelRequest>();
        /// <summary>
        /// QueueJob fills this queue on the test thread while Serve drains it, hence a concurrent
        /// queue.
        /// </summary>
        private readonly ConcurrentQueue<JObject> _jobs = new ConcurrentQueue<JObject>();

        public FakePanel()
        {
            // Binding to port 0 makes the system pick a free port, which is read and then released
            // so that HttpListener can listen on it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // BaseUrl has no trailing slash, but the listener prefix must end in one, so it is
            // added here.
            BaseUrl = "http://localhost:" + port + "/api/plugin";
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            // A background thread keeps the serving loop from holding the test process open.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string BaseUrl { get; }

        /// <summary>
        /// Serve reads this on each heartbeat, so a change only affects answers sent after it.
        /// </summary>
        public string HeartbeatAnswer { get; set; } = "{\"ok\":true}";

        public int Count
        {
            get { lock (_requests) { return _requests.Count; } }
        }

        /// <summary>
        /// Queued jobs go out once, all together, in the answer to the next /commands request.
        /// </summary>
        public void QueueJob(string id, string command, string args)
        {
            _jobs.Enqueue(new JObject { ["id"] = id, ["command"] = command, ["args"] = args });
        }

        /// <summary>Waits for the first request at or after index <paramref name="since"/> on that path that matches.</summary>
        public PanelRequest WaitFor(string path, Func<JObject, bool> match = null, int since = 0, int timeoutMs = 8000)
        {
            // WaitFor polls every 20 ms until the deadline and throws TimeoutException if nothing
            // matches. For example, since = 5 ignores the first five recorded requests whatever
            // their path.
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < deadline)
            {
                lock (_requests)
                {
                    // match receives the Body, which is null for a request without a body.
                    var found = _requests.Skip(since).FirstOrDefault(request => request.Path == path && (match == null || match(request.Body)));
                    if (found != null)
                    {
                        return found;
                    }
                }

                Thread.Sleep(20);
            }

            throw new TimeoutException("No matching request on " + path);
        }

        public int CountOf(string path)
        {
            lock (_requests) { return _requests.Count(request => request.Path == path); }
        }

        /// <summary>
        /// The loop ends when Dispose closes the listener, because the waiting GetContext then
        /// throws and the catch returns.
        /// </summary>
        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                string body;
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    body = reader.ReadToEnd();
                }

                var request = new PanelRequest
                {
                    Method = context.Request.HttpMethod,
                    Path = context.Request.Url.AbsolutePath.Substring("/api/plugin".Length),
                    Key = context.Request.Headers["X-Lanrarex-Plugin-Key"],
                    Body = string.IsNullOrWhiteSpace(body) ? null : JObject.Parse(body)
                };
                // The request is recorded before it is answered, so WaitFor can return before the
                // plug-in has read the answer. This is why the heartbeat-answer test waits for two
                // heartbeats.
                lock (_requests)
                {
                    _requests.Add(request);
                }

                var status = 200;
                string answer;
                if (request.Path == "/heartbeat")
                {
                    answer = HeartbeatAnswer;
                }
                else if (request.Path == "/commands")
                {
                    var jobs = new JArray();
                    while (_jobs.TryDequeue(out var job))
                    {
                        jobs.Add(job);
                    }

                    answer = new JObject { ["ok"] = true, ["commands"] = jobs }.ToString();
                }
                else if (request.Path == "/events" || request.Path.StartsWith("/commands/", StringComparison.Ordinal))
                {
                    answer = "{\"ok\":true}";
                }
                else
                {
                    // PanelClientTests expects this plain-text body as the message of the
                    // exception thrown by the client.
                    status = 404;
                    answer = "Unknown path " + request.Path;
                }

                var bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// Closing the listener also ends the Serve thread through its catch.
        /// </summary>
        public void Dispose()
        {
            _listener.Close();
        }
    }

    /// <summary>
    /// The host's part, as the game server joins the plug-in: sets the server state, creates the plug-in from a
    /// fresh default config file, points it at the panel, loads it and calls Update from its own game thread.
    /// </summary>
    internal sealed class TestHost : IDisposable
    {
        /// <summary>
        /// Filled by Run from the test thread and drained at the start of each pass of the game
        /// thread, before Update.
        /// </summary>
        private readonly ConcurrentQueue<Action> _actions = new ConcurrentQueue<Action>();
        private readonly Thread _gameThread;
        /// <summary>
        /// Declared volatile so the game thread sees the false that Dispose writes from the test
        /// thread.
        /// </summary>
        private volatile bool _running = true;
        /// <summary>
        /// Keeps UnloadPlugin from being called twice when a test calls Unload and Dispose later
        /// calls it again.
        /// </summary>
        private bool _loaded;

        public TestHost(FakePanel panel, int intervalSeconds, params SteamPlayer[] players)
        {
            // Each test gets a new list, so players from an earlier test don't remain in the
            // static Provider.
            Provider.clients = players.ToList();
            Provider.serverName = "Test Server";
            Provider.maxPlayers = 24;
            Level.info = new LevelInfo { name = "PEI" };
            // With no file present, the RocketPlugin constructor writes the defaults. The settings
            // below change only the loaded instance and are never saved, so the file on disk keeps
            // the defaults.
            File.Delete("LanrarexRocketPlugin.configuration.xml");

            Plugin = new LanrarexRocketPlugin();
            // These settings must be in place before LoadPlugin, because Load reads the
            // configuration.
            var configuration = Plugin.Configuration.Instance;
            configuration.ApiBaseUrl = panel.BaseUrl;
            configuration.ServerId = "srv-1";
            configuration.PluginKey = "test-key";
            configuration.HeartbeatIntervalSeconds = intervalSeconds;
            configuration.CommandPollIntervalSeconds = intervalSeconds;
            Plugin.LoadPlugin();
            _loaded = true;

            _gameThread = new Thread(() =>
            {
                while (_running)
                {
                    while (_actions.TryDequeue(out var action))
                    {
                        action();
                    }

                    // SendMessage finds Update by reflection, private or not; if the plug-in had
                    // none, the call would do nothing.
                    Plugin.SendMessage("Update");
                    Thread.Sleep(20);
                }
            }) { IsBackground = true };
            _gameThread.Start();
        }

        public LanrarexRocketPlugin Plugin { get; }

        /// <summary>Runs the action on the game thread, as the game server raises its events there.</summary>
        public void Run(Action action)
        {
            using (var done = new ManualResetEventSlim())
            {
                _actions.Enqueue(() =>
                {
                    action();
                    done.Set();
                });
                Assert.True(done.Wait(5000));
            }
        }

        /// <summary>
        /// Unloads the plug-in but leaves the game thread running, so Update keeps being called
        /// after Load's counterpart has run.
        /// </summary>
        public void Unload()
        {
            if (_loaded)
            {
                _loaded = false;
                Plugin.UnloadPlugin();
            }
        }

        /// <summary>
        /// Unloads first, then stops the loop and joins the thread, so no Update runs once Dispose
        /// returns.
        /// </summary>
        public void Dispose()
        {
            Unload();
            _running = false;
            _gameThread.Join();
        }
    }
}
