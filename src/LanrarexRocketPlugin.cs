/*
 * Links an Unturned server to a web panel. On load it starts two background loops: one posts
 * heartbeats carrying a player and server snapshot, followed by buffered join and leave events;
 * the other polls the panel for queued commands. Update runs on the game's main thread, rebuilds
 * the player snapshot at most once a second and executes queued commands, while the loops read
 * that snapshot under _playerLock. Commands cross threads through _pendingCommands: the poll loop
 * enqueues a job with a TaskCompletionSource and awaits it, Update drains and runs it, and the
 * poll loop posts the result back. Game APIs are mostly reached through reflection, with most of
 * those paths catching exceptions and returning a fallback value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Rocket.API;
using Rocket.Core.Logging;
using Rocket.Core.Plugins;
using Rocket.Unturned;
using Rocket.Unturned.Chat;
using Rocket.Unturned.Events;
using Rocket.Unturned.Player;
using SDG.Unturned;
using UnityEngine;
using Logger = Rocket.Core.Logging.Logger;
using Provider = SDG.Unturned.Provider;

namespace Lanrarex.RocketMod
{
    public class LanrarexRocketPlugin : RocketPlugin<LanrarexConfiguration>
    {
        /// <summary>
        /// Join and leave events waiting for the next heartbeat; QueueEvent caps it at 100 and
        /// FlushEventsAsync empties it, both under _eventLock.
        /// </summary>
        private readonly Queue<PanelEvent> _eventBuffer = new Queue<PanelEvent>();
        private readonly object _eventLock = new object();
        /// <summary>
        /// Keyed by SteamId string. SyncLiveStateSnapshot replaces the contents each second, and
        /// the connect and disconnect handlers patch single entries in between.
        /// </summary>
        private readonly Dictionary<string, PanelPlayer> _livePlayers = new Dictionary<string, PanelPlayer>();
        /// <summary>
        /// Hand-off from the poll loop thread to Update on the main thread, guarded by
        /// _commandLock.
        /// </summary>
        private readonly Queue<PendingCommandExecution> _pendingCommands = new Queue<PendingCommandExecution>();
        private readonly object _playerLock = new object();
        private readonly object _commandLock = new object();
        /// <summary>
        /// Guards _remoteAllowedCommands, which the heartbeat loop replaces and the command loop
        /// reads.
        /// </summary>
        private readonly object _settingsLock = new object();
        private CancellationTokenSource _cancellation;
        private PanelClient _client;
        private Task _heartbeatLoop;
        private Task _commandLoop;
        /// <summary>
        /// Compared with Time.realtimeSinceStartup; starting at zero makes the first Update refresh
        /// the snapshot.
        /// </summary>
        private float _nextStateSyncAt;
        private string _serverName = "";
        private string _serverMap = "Unknown";
        private int _maxPlayers;
        /// <summary>
        /// Replaced as a whole by UpdateRemoteConfig rather than mutated; while it is empty,
        /// IsCommandEnabled falls back to the local config list.
        /// </summary>
        private HashSet<string> _remoteAllowedCommands = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Colour names accepted as the first word of a broadcast and mapped to hex codes; keys
        /// match case-insensitively.
        /// </summary>
        private static readonly Dictionary<string, string> BroadcastColorAliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "red", "#ff4d4f" },
            { "orange", "#ff8c42" },
            { "yellow", "#f4c400" },
            { "gold", "#f4c400" },
            { "green", "#3ddc84" },
            { "lime", "#7ed957" },
            { "cyan", "#22d3ee" },
            { "blue", "#4f8cff" },
            { "purple", "#9b6dff" },
            { "pink", "#ff66b3" },
            { "white", "#ffffff" }
        };
        /// <summary>
        /// Last resort in ParseBroadcastColor when a token is neither parseable hex nor a colour
        /// name.
        /// </summary>
        private static readonly Color DefaultBroadcastColor = new Color(0.9568628f, 0.7686275f, 0f, 1f);

        protected override void Load()
        {
            Logger.Log("Lanrarex RocketMod plugin loading.");
            _cancellation = new CancellationTokenSource();
            _client = new PanelClient(Configuration.Instance);
            // Taken before the loops start so the first heartbeat does not depend on Update having
            // run yet.
            SyncLiveStateSnapshot();
            U.Events.OnPlayerConnected += OnPlayerConnected;
            U.Events.OnPlayerDisconnected += OnPlayerDisconnected;
            // Both loops run on the thread pool and share one cancellation source; Unload cancels
            // them but does not wait for them to finish.
            _heartbeatLoop = Task.Run(() => HeartbeatLoopAsync(_cancellation.Token));
            _commandLoop = Task.Run(() => CommandLoopAsync(_cancellation.Token));
        }

        protected override void Unload()
        {
            Logger.Log("Lanrarex RocketMod plugin unloading.");
            U.Events.OnPlayerConnected -= OnPlayerConnected;
            U.Events.OnPlayerDisconnected -= OnPlayerDisconnected;
            // Ends each loop at its next check or delay and cancels any command still waiting for
            // Update to run it.
            _cancellation?.Cancel();
            _client?.Dispose();
        }

        /// <summary>
        /// Called by Unity every frame: queued commands run on every frame, while the full snapshot
        /// rebuild happens at most once per second of real time.
        /// </summary>
        private void Update()
        {
            if (Time.realtimeSinceStartup < _nextStateSyncAt)
            {
                DrainPendingCommands();
                return;
            }

            _nextStateSyncAt = Time.realtimeSinceStartup + 1f;
            SyncLiveStateSnapshot();
            DrainPendingCommands();
        }

        private void OnPlayerConnected(UnturnedPlayer player)
        {
            UpsertPlayer(player);
            // The event is queued even when no SteamId could be read, in which case it carries an
            // empty id.
            QueueEvent("player_join", player?.DisplayName, "joined", GetPlayerSteamId(player));
        }

        private void OnPlayerDisconnected(UnturnedPlayer player)
        {
            RemovePlayer(player);
            QueueEvent("player_leave", player?.DisplayName, "left", GetPlayerSteamId(player));
        }

        /// <summary>
        /// Builds the new map outside the lock so _playerLock is held only for the swap; clients
        /// without a readable SteamId are skipped, and a repeated id keeps the later client.
        /// </summary>
        private void SyncLiveStateSnapshot()
        {
            var players = new Dictionary<string, PanelPlayer>();

            foreach (var client in Provider.clients)
            {
                var player = UnturnedPlayer.FromSteamPlayer(client);
                if (player == null)
                {
                    continue;
                }

                // The Steam client's ping is preferred; SafePing reads the player's own ping only
                // when this is missing or zero.
                var panelPlayer = BuildPanelPlayer(player, SafeClientPing(client));
                if (!string.IsNullOrWhiteSpace(panelPlayer.SteamId))
                {
                    players[panelPlayer.SteamId] = panelPlayer;
                }
            }

            lock (_playerLock)
            {
                _livePlayers.Clear();
                foreach (var player in players)
                {
                    _livePlayers[player.Key] = player.Value;
                }

                _serverName = Provider.serverName ?? "";
                _serverMap = Level.info?.name ?? "Unknown";
                _maxPlayers = Provider.maxPlayers;
            }
        }

        private void UpsertPlayer(UnturnedPlayer player)
        {
            // No fallback ping is passed here, so the ping comes from the player object.
            var panelPlayer = BuildPanelPlayer(player);
            if (string.IsNullOrWhiteSpace(panelPlayer.SteamId))
            {
                return;
            }

            lock (_playerLock)
            {
                _livePlayers[panelPlayer.SteamId] = panelPlayer;
            }
        }

        private void RemovePlayer(UnturnedPlayer player)
        {
            var steamId = GetPlayerSteamId(player);
            if (string.IsNullOrWhiteSpace(steamId))
            {
                return;
            }

            lock (_playerLock)
            {
                _livePlayers.Remove(steamId);
            }
        }

        private static PanelPlayer BuildPanelPlayer(UnturnedPlayer player, int? fallbackPing = null)
        {
            return new PanelPlayer
            {
                SteamId = GetPlayerSteamId(player),
                Name = player?.DisplayName ?? "",
                Ping = SafePing(player, fallbackPing),
                Group = SafeGroup(player)
            };
        }

        /// <summary>
        /// Tries a public CSteamID property, then a public string Id property, and returns an empty
        /// string when neither yields a value; every caller treats an empty id as "no key".
        /// </summary>
        private static string GetPlayerSteamId(UnturnedPlayer player)
        {
            if (player == null)
            {
                return string.Empty;
            }

            try
            {
                // A missing property yields null and falls through to the next attempt instead of
                // throwing.
                var steamIdProperty = player.GetType().GetProperty("CSteamID", BindingFlags.Instance | BindingFlags.Public);
                var steamId = steamIdProperty?.GetValue(player, null);
                if (steamId != null)
                {
                    return steamId.ToString();
                }
            }
            catch
            {
            }

            try
            {
                var idProperty = player.GetType().GetProperty("Id", BindingFlags.Instance | BindingFlags.Public);
                var value = idProperty?.GetValue(player, null) as string;
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Reads a public ping property and rounds half to even, e.g. 40.5 becomes 40 and 41.5
        /// becomes 42; any failure yields null.
        /// </summary>
        private static int? SafeClientPing(object client)
        {
            if (client == null)
            {
                return null;
            }

            try
            {
                var pingProperty = client.GetType().GetProperty("ping", BindingFlags.Instance | BindingFlags.Public);
                var value = pingProperty?.GetValue(client, null);
                if (value != null)
                {
                    return Convert.ToInt32(Math.Round(Convert.ToDouble(value)));
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Only a positive fallback is used. A null player makes the property read throw, and that
        /// is caught and returned as null.
        /// </summary>
        private static int? SafePing(UnturnedPlayer player, int? fallbackPing)
        {
            if (fallbackPing.HasValue && fallbackPing.Value > 0)
            {
                return fallbackPing;
            }

            try
            {
                return Convert.ToInt32(Math.Round(player.Ping));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Walks Player.channel.owner.playerID.group by reflection; a missing property or null link
        /// anywhere on the path yields null.
        /// </summary>
        private static string SafeGroup(UnturnedPlayer player)
        {
            try
            {
                var propertyPath = new[] { "channel", "owner", "playerID", "group" };
                object value = player?.Player;
                foreach (var name in propertyPath)
                {
                    if (value == null)
                    {
                        return null;
                    }

                    var property = value.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
                    value = property?.GetValue(value, null);
                }

                return value?.ToString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns copies so the heartbeat can serialise them outside the lock while Update
        /// replaces entries.
        /// </summary>
        private List<PanelPlayer> SnapshotPlayers()
        {
            lock (_playerLock)
            {
                return _livePlayers.Values
                    .Select(player => new PanelPlayer
                    {
                        SteamId = player.SteamId,
                        Name = player.Name,
                        Ping = player.Ping,
                        Group = player.Group
                    })
                    .ToList();
            }
        }

        /// <summary>
        /// Name, map and max players are the values cached by the last SyncLiveStateSnapshot.
        /// </summary>
        private ServerSnapshot SnapshotServer()
        {
            lock (_playerLock)
            {
                // Zero and missing pings are excluded so they do not drag the average down; e.g.
                // pings 40, 0, 61 average to 50 (50.5 rounded to even).
                var pings = _livePlayers.Values
                    .Where(player => player.Ping.HasValue && player.Ping.Value > 0)
                    .Select(player => player.Ping.Value)
                    .ToArray();

                return new ServerSnapshot
                {
                    Name = _serverName,
                    Map = _serverMap,
                    MaxPlayers = _maxPlayers,
                    AveragePing = pings.Length == 0 ? null : (int?)Convert.ToInt32(Math.Round(pings.Average()))
                };
            }
        }

        /// <summary>
        /// Keeps only the newest 100 events; for example, the 101st enqueue discards the oldest
        /// one.
        /// </summary>
        private void QueueEvent(string type, string actor, string message, string steamId)
        {
            lock (_eventLock)
            {
                _eventBuffer.Enqueue(new PanelEvent
                {
                    Type = type,
                    Actor = actor,
                    Message = message,
                    SteamId = steamId
                });

                while (_eventBuffer.Count > 100)
                {
                    _eventBuffer.Dequeue();
                }
            }
        }

        /// <summary>
        /// A failure in either step is logged and retried after the delay. A cancelled delay throws
        /// outside the try, which ends the loop.
        /// </summary>
        private async Task HeartbeatLoopAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // If the heartbeat throws, the flush is skipped for this round and the
                    // buffered events wait for the next one.
                    await SendHeartbeatAsync(cancellationToken).ConfigureAwait(false);
                    await FlushEventsAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    Logger.LogWarning("Lanrarex heartbeat failed: " + exception.Message);
                }

                // Zero or negative intervals fall back to 10 seconds.
                await DelaySeconds(Configuration.Instance.HeartbeatIntervalSeconds, 10, cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task CommandLoopAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // A null ServerId is sent as an empty value; the id is escaped for use in the
                    // query string.
                    var response = await _client.GetAsync<PanelCommandResponse>(
                        "/commands?serverId=" + Uri.EscapeDataString(Configuration.Instance.ServerId ?? ""),
                        cancellationToken).ConfigureAwait(false);

                    // Jobs run one after another: each waits for Update to execute it and for its
                    // result to be posted before the next one starts.
                    foreach (var command in response?.Commands ?? new List<PanelCommandJob>())
                    {
                        await ExecuteCommandAsync(command, cancellationToken).ConfigureAwait(false);
                    }
                }
                catch (Exception exception)
                {
                    Logger.LogWarning("Lanrarex command poll failed: " + exception.Message);
                }

                await DelaySeconds(Configuration.Instance.CommandPollIntervalSeconds, 2, cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task SendHeartbeatAsync(CancellationToken cancellationToken)
        {
            // playerCount below is taken from this copy, so it always matches the length of the
            // players array that is sent.
            var players = SnapshotPlayers();
            var server = SnapshotServer();
            var payload = new
            {
                serverId = Configuration.Instance.ServerId,
                platform = "rocketmod",
                pluginVersion = typeof(LanrarexRocketPlugin).Assembly.GetName().Version.ToString(),
                status = "online",
                server = new
                {
                    name = server.Name,
                    map = server.Map,
                    playerCount = players.Count,
                    maxPlayers = server.MaxPlayers,
                    pingMs = server.AveragePing
                },
                players,
                metrics = new
                {
                    pingMs = server.AveragePing
                },
                config = new
                {
                    chatBridge = Configuration.Instance.EnableChatBridge,
                    reports = Configuration.Instance.EnableReports,
                    playerStats = Configuration.Instance.EnablePlayerStats
                }
            };

            // The reply may carry a new command allow-list, which is applied before the events are
            // flushed.
            var response = await _client.PostAsync<JObject>("/heartbeat", payload, cancellationToken).ConfigureAwait(false);
            UpdateRemoteConfig(response);
        }

        /// <summary>
        /// Swaps the buffer out under the lock and posts outside it, so QueueEvent is never blocked
        /// by network I/O.
        /// </summary>
        private async Task FlushEventsAsync(CancellationToken cancellationToken)
        {
            List<PanelEvent> events;
            lock (_eventLock)
            {
                events = _eventBuffer.ToList();
                _eventBuffer.Clear();
            }

            // Nothing is posted when no events have been queued.
            if (!events.Any())
            {
                return;
            }

            await _client.PostAsync<JObject>("/events", new
            {
                serverId = Configuration.Instance.ServerId,
                events
            }, cancellationToken).ConfigureAwait(false);
        }

        private async Task ExecuteCommandAsync(PanelCommandJob job, CancellationToken cancellationToken)
        {
            // Trimmed and lowercased, e.g. " Kick " becomes "kick"; a blank command is dropped
            // without posting any result.
            var command = (job?.Command ?? string.Empty).Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(command))
            {
                return;
            }

            try
            {
                if (!IsCommandEnabled(command))
                {
                    // Thrown so that the catch below reports the rejection to the panel as a
                    // failed result.
                    throw new InvalidOperationException("Command is disabled in the website or local plugin config.");
                }

                // Waits until Update has run the command on the main thread.
                var result = await QueueCommandExecutionAsync(job, command, cancellationToken).ConfigureAwait(false);
                await _client.PostAsync<JObject>("/commands/" + Uri.EscapeDataString(job.Id) + "/result", new
                {
                    serverId = Configuration.Instance.ServerId,
                    success = result.Success,
                    message = result.Message
                }, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                await _client.PostAsync<JObject>("/commands/" + Uri.EscapeDataString(job.Id) + "/result", new
                {
                    serverId = Configuration.Instance.ServerId,
                    success = false,
                    message = exception.Message
                }, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Non-positive values use the fallback, e.g. a configured 0 with fallback 2 waits 2
        /// seconds, while a configured 5 waits 5.
        /// </summary>
        private static Task DelaySeconds(int configuredSeconds, int fallbackSeconds, CancellationToken cancellationToken)
        {
            var seconds = configuredSeconds > 0 ? configuredSeconds : fallbackSeconds;
            return Task.Delay(TimeSpan.FromSeconds(seconds), cancellationToken);
        }

        private Task<CommandExecutionResult> QueueCommandExecutionAsync(PanelCommandJob job, string command, CancellationToken cancellationToken)
        {
            // Completed by ExecutePendingCommand, which only ever calls TrySetResult, so a
            // completion already cancelled on unload is left as it is.
            var completion = new TaskCompletionSource<CommandExecutionResult>();

            lock (_commandLock)
            {
                _pendingCommands.Enqueue(new PendingCommandExecution
                {
                    Job = job,
                    Command = command,
                    Completion = completion
                });
            }

            // Lets the waiting poll loop finish on unload even if Update never runs the queued
            // command; the registration is disposed once the completion is set.
            if (cancellationToken.CanBeCanceled)
            {
                var registration = cancellationToken.Register(() => completion.TrySetCanceled());
                completion.Task.ContinueWith(_ => registration.Dispose(), TaskContinuationOptions.ExecuteSynchronously);
            }

            return completion.Task;
        }

        /// <summary>
        /// Dequeues one item at a time and releases the lock before running it, so the poll thread
        /// can keep enqueueing; items added while draining also run in this same call.
        /// </summary>
        private void DrainPendingCommands()
        {
            while (true)
            {
                PendingCommandExecution pending;
                lock (_commandLock)
                {
                    if (_pendingCommands.Count == 0)
                    {
                        return;
                    }

                    pending = _pendingCommands.Dequeue();
                }

                ExecutePendingCommand(pending);
            }
        }

        /// <summary>
        /// A reply without config.allowedCommands leaves the current list unchanged. An empty array
        /// clears it, which returns control to the local list. Entries are trimmed and lowercased,
        /// and blank ones are dropped.
        /// </summary>
        private void UpdateRemoteConfig(JObject response)
        {
            var commandTokens = response?["config"]?["allowedCommands"];
            var allowedCommands = commandTokens?
                .Values<string>()
                .Where(command => !string.IsNullOrWhiteSpace(command))
                .Select(command => command.Trim().ToLowerInvariant())
                .ToList();

            if (allowedCommands == null)
            {
                return;
            }

            lock (_settingsLock)
            {
                _remoteAllowedCommands = new HashSet<string>(allowedCommands, StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// A non-empty remote list overrides the local one completely; for example, a remote list
        /// of only "say" rejects "kick" even if the local config enables it.
        /// </summary>
        private bool IsCommandEnabled(string command)
        {
            lock (_settingsLock)
            {
                if (_remoteAllowedCommands.Count > 0)
                {
                    return _remoteAllowedCommands.Contains(command);
                }
            }

            return (Configuration.Instance.EnabledCommands ?? new List<string>())
                .Any(enabled => string.Equals(enabled, command, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Broadcasts go through the chat API and all other commands go through the console.
        /// Exceptions are turned into a failed result rather than a faulted task, so the waiting
        /// poll loop still posts an outcome.
        /// </summary>
        private void ExecutePendingCommand(PendingCommandExecution pending)
        {
            try
            {
                if (string.Equals(pending.Command, "broadcast", StringComparison.OrdinalIgnoreCase))
                {
                    // Null args become empty, and ParseBroadcastPayload rejects that with an
                    // exception.
                    var broadcast = ParseBroadcastPayload(pending.Job.Args ?? "");
                    Logger.Log("Lanrarex executing remote command: broadcast " + broadcast.ColorToken + " " + broadcast.Message);
                    if (!TryBroadcastMessage(broadcast.Message, broadcast.Color))
                    {
                        throw new InvalidOperationException("Broadcast command could not be sent through the available chat API.");
                    }

                    pending.Completion.TrySetResult(new CommandExecutionResult
                    {
                        Success = true,
                        Message = "Executed broadcast " + broadcast.Message
                    });
                    return;
                }

                var args = NormalizeCommandArgs(pending.Command, pending.Job.Args ?? "");
                // For example, command "kick" with args "  Bob  " gives "kick Bob", and empty args
                // give just "kick".
                var line = pending.Command + (string.IsNullOrWhiteSpace(args) ? string.Empty : " " + args);
                Logger.Log("Lanrarex executing remote command: " + line);
                ExecuteConsoleCommand(line);
                pending.Completion.TrySetResult(new CommandExecutionResult
                {
                    Success = true,
                    Message = "Executed " + line
                });
            }
            catch (Exception exception)
            {
                Logger.LogWarning("Lanrarex command execution failed: " + exception.Message);
                pending.Completion.TrySetResult(new CommandExecutionResult
                {
                    Success = false,
                    Message = exception.Message
                });
            }
        }

        /// <summary>
        /// Tries Commander first and the command window input second; it throws only when neither
        /// of them reports success.
        /// </summary>
        private static void ExecuteConsoleCommand(string line)
        {
            if (TryExecuteViaCommander(line))
            {
                return;
            }

            if (TryExecuteViaCommandWindow(line))
            {
                return;
            }

            throw new InvalidOperationException("No supported command executor was available.");
        }

        /// <summary>
        /// Looks for a public static "execute" taking two parameters. The first argument is that
        /// parameter type's static Nil member when one exists, otherwise the type's default value
        /// for value types, otherwise null.
        /// </summary>
        private static bool TryExecuteViaCommander(string line)
        {
            try
            {
                var method = typeof(Commander)
                    .GetMethods(BindingFlags.Public | BindingFlags.Static)
                    .FirstOrDefault(candidate =>
                        string.Equals(candidate.Name, "execute", StringComparison.Ordinal) &&
                        candidate.GetParameters().Length == 2);

                if (method == null)
                {
                    return false;
                }

                var parameters = method.GetParameters();
                var firstArg = ResolveSteamNil(parameters[0].ParameterType);

                if (firstArg == null && parameters[0].ParameterType.IsValueType)
                {
                    firstArg = Activator.CreateInstance(parameters[0].ParameterType);
                }

                // Any exception, including one thrown by the command itself and wrapped by Invoke,
                // returns false, so the command window path is tried next.
                method.Invoke(null, new[] { firstArg, line });
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks for a public static field named Nil first and then a property with that name;
        /// returns null when neither exists or reading one fails.
        /// </summary>
        private static object ResolveSteamNil(Type targetType)
        {
            if (targetType == null)
            {
                return null;
            }

            try
            {
                var field = targetType.GetField("Nil", BindingFlags.Public | BindingFlags.Static);
                if (field != null)
                {
                    return field.GetValue(null);
                }

                var property = targetType.GetProperty("Nil", BindingFlags.Public | BindingFlags.Static);
                if (property != null)
                {
                    return property.GetValue(null, null);
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Passes the line to the console input handler as though it had been typed; non-public
        /// handlers are searched as well.
        /// </summary>
        private static bool TryExecuteViaCommandWindow(string line)
        {
            try
            {
                var inputField = typeof(CommandWindow).GetField("input", BindingFlags.Public | BindingFlags.Static);
                var input = inputField?.GetValue(null);
                var onInputText = input?.GetType().GetMethod("onInputText", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (input == null || onInputText == null)
                {
                    return false;
                }

                onInputText.Invoke(input, new object[] { line });
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only trims surrounding whitespace; null becomes empty.
        /// </summary>
        private static string NormalizeCommandArgs(string command, string args)
        {
            return (args ?? string.Empty).Trim();
        }

        /// <summary>
        /// Splits at the first space only. "red Server restart" gives #ff4d4f and "Server restart".
        /// "hello world" keeps the whole text with #f4c400, because its first word is not a colour.
        /// "#00ff00" with nothing after it throws.
        /// </summary>
        private static BroadcastPayload ParseBroadcastPayload(string args)
        {
            if (string.IsNullOrWhiteSpace(args))
            {
                throw new InvalidOperationException("Broadcast requires a message.");
            }

            var separatorIndex = args.IndexOf(' ');
            var colorToken = separatorIndex >= 0 ? args.Substring(0, separatorIndex).Trim() : args.Trim();
            var remainder = separatorIndex >= 0 ? args.Substring(separatorIndex + 1).Trim() : string.Empty;
            var outboundColor = "#f4c400";
            var outboundMessage = args;

            // Any first word starting with "#" counts as a colour, so "#1 winner" sends "winner"
            // and leaves the colour to ParseBroadcastColor's fallbacks.
            if (IsBroadcastColorToken(colorToken))
            {
                if (string.IsNullOrWhiteSpace(remainder))
                {
                    throw new InvalidOperationException("Broadcast requires a message after the color.");
                }

                outboundColor = NormalizeBroadcastColor(colorToken);
                outboundMessage = remainder;
            }

            return new BroadcastPayload
            {
                ColorToken = outboundColor,
                Color = ParseBroadcastColor(outboundColor),
                Message = outboundMessage
            };
        }

        /// <summary>
        /// The hex after "#" is not validated here.
        /// </summary>
        private static bool IsBroadcastColorToken(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return false;
            }

            return token.StartsWith("#", StringComparison.Ordinal) || BroadcastColorAliases.ContainsKey(token);
        }

        /// <summary>
        /// Returns the alias's hex code, or the token unchanged when it is not an alias.
        /// </summary>
        private static string NormalizeBroadcastColor(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return "#f4c400";
            }

            string mapped;
            if (BroadcastColorAliases.TryGetValue(token, out mapped))
            {
                return mapped;
            }

            return token;
        }

        /// <summary>
        /// Uses the first public static Say overload whose parameters begin with (string, Color),
        /// in reflection order, which is not guaranteed. Extra parameters get their declared
        /// defaults or, failing that, the type's default value. Returns false if no overload fits
        /// or the call throws.
        /// </summary>
        private static bool TryBroadcastMessage(string message, Color color)
        {
            try
            {
                var candidates = typeof(UnturnedChat)
                    .GetMethods(BindingFlags.Public | BindingFlags.Static)
                    .Where(method => string.Equals(method.Name, "Say", StringComparison.Ordinal))
                    .ToList();

                foreach (var method in candidates)
                {
                    var parameters = method.GetParameters();
                    if (parameters.Length < 2)
                    {
                        continue;
                    }

                    if (parameters[0].ParameterType != typeof(string) || parameters[1].ParameterType != typeof(Color))
                    {
                        continue;
                    }

                    var args = new object[parameters.Length];
                    args[0] = message;
                    args[1] = color;

                    for (var i = 2; i < parameters.Length; i++)
                    {
                        args[i] = parameters[i].HasDefaultValue ? parameters[i].DefaultValue : (parameters[i].ParameterType.IsValueType
                            ? Activator.CreateInstance(parameters[i].ParameterType)
                            : null);
                    }

                    method.Invoke(null, args);
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Tries hex parsing first, then a colour name, and finally DefaultBroadcastColor.
        /// </summary>
        private static Color ParseBroadcastColor(string token)
        {
            var normalized = NormalizeBroadcastColor(token);
            var parsed = UnturnedChat.GetColorFromHex(normalized);
            if (parsed.HasValue)
            {
                return parsed.Value;
            }

            return UnturnedChat.GetColorFromName(normalized, DefaultBroadcastColor);
        }

        /// <summary>
        /// One queued job together with the completion that the poll loop is awaiting.
        /// </summary>
        private sealed class PendingCommandExecution
        {
            public PanelCommandJob Job { get; set; }
            public string Command { get; set; }
            public TaskCompletionSource<CommandExecutionResult> Completion { get; set; }
        }

        private sealed class BroadcastPayload
        {
            public string ColorToken { get; set; }
            public Color Color { get; set; }
            public string Message { get; set; }
        }

        private sealed class CommandExecutionResult
        {
            public bool Success { get; set; }
            public string Message { get; set; }
        }

        /// <summary>
        /// Values copied under _playerLock so the heartbeat can use them after the lock has been
        /// released.
        /// </summary>
        private sealed class ServerSnapshot
        {
            public string Name { get; set; }
            public string Map { get; set; }
            public int MaxPlayers { get; set; }
            public int? AveragePing { get; set; }
        }
    }
}
