/*
 * Runs a loopback WebSocket server that browser extensions report their current page to, and
 * answers the tracker's questions about which document and privacy state a browser process shows.
 * Incoming messages land in two static caches, one keyed by process id and one by lowercased
 * process name. GetDocument and IsPrivate read them, trying the id first and then the name after
 * mapping browser variants onto a common key. The constructor must run before any lookup, because
 * it creates the caches; it then binds the first free port in a ten-port range and retries every
 * five minutes while unbound.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Timers;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Newtonsoft.Json;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Plugins.Socket
{
    /// <summary>
    /// WebSocketServer port registration algorithm.
    /// 1. Initial state - WebSocketServer is null.
    /// 2. If port is occupied - WebSocketServer is still null.
    /// 3. On timer tick - try to create / start the WebSocketServer again starting with startPort.
    /// 4. After the first successful server bind - an extension side will be able to connect and send the document if it's not already sent.
    /// 5. Subsequent server rebind attempts could be made if the extension is not connected.</summary>
    public class DocumentSocketServer
    {
        /// <summary>
        /// Filled by DocumentExtension for messages that carry a process id, and consulted before
        /// the name cache.
        /// </summary>
        public static LruCache<int?, BrowserMessage> DocumentCacheById { get; private set; }

        public static LruCache<string, BrowserMessage> DocumentCacheByProcessName { get; private set; }

        public DocumentSocketServer()
        {
            // Both caches get a ten-minute time to live and are static, so constructing another
            // server replaces them and drops what was cached.
            DocumentCacheByProcessName =
                new LruCache<string, BrowserMessage>(timeToLive: TimeSpan.FromMinutes(10));
            DocumentCacheById =
                new LruCache<int?, BrowserMessage>(timeToLive: TimeSpan.FromMinutes(10));

            // Keeps firing every five minutes; each tick calls SubscribeServer, which returns at
            // once after a successful bind.
            var timer = new Timer
            {
                AutoReset = true,
                Interval = 5 * 60 * 1000, // 5 minutes
            };
            timer.Elapsed += Timer_Elapsed;
            timer.Start();

            // Binds straight away rather than waiting for the first tick.
            SubscribeServer();
        }

        public static DocumentInfo GetDocument(string processName, int? processId)
        {
            var message = GetDocumentMessage(processName, processId);
            if (message == null)
                return null;

            return GetDocument(message);
        }

        private static DocumentInfo GetDocument(BrowserMessage message)
        {
            // A message without DocumentType is in the older Url-only form and is rewritten before
            // recursing; the rewrite sets the type, so the recursion ends after one step.
            if (message.DocumentType == null)
                return GetLegacyDocument(message);

            var documentType = message.DocumentType;
            // Names sent by the extension win. Otherwise one is derived, and for websites a URL
            // that does not parse gives null, so no document is reported.
            var documentName = message.DocumentName ?? GetDocumentName(message.Document, documentType);
            if (documentName == null)
                return null;

            var documentGroup = message.DocumentGroup ?? GetDocumentGroup(documentName, documentType);

            return new DocumentInfo
            {
                DocumentGroupName = documentGroup,
                DocumentName = documentName,
                DocumentType = documentType,
                Title = message.Title
            };
        }

        // Browser extesions prior to v4.0 will send only Url', not Document/Type.
        private static DocumentInfo GetLegacyDocument(BrowserMessage message)
        {
            // Writes into the cached message itself, so the next lookup of the same message
            // already has a type and skips this step.
            message.Document = message.Url;
            message.DocumentType = "ManicTime/WebSites";

            return GetDocument(message);
        }

        private static string GetDocumentName(string document, string documentType)
            => documentType switch
            {
                "ManicTime/WebSites" => UriParserHelper.TryParse(document)?.ToString(),
                _ => document,
            };

        /// <summary>
        /// Example: type ManicTime/Files with /home/u/notes.md gives group notes.md; for websites
        /// the group is the Host of the parsed URI; an unknown type uses the name itself as the
        /// group.
        /// </summary>
        private static string GetDocumentGroup(string document, string documentType)
            => documentType switch
            {
                "ManicTime/WebSites" => UriParserHelper.TryParse(document)?.Host,
                "ManicTime/Files" => Path.GetFileName(document),
                _ => document,
            };

        public static bool? IsPrivate(string processName, int? processId)
            => GetDocumentMessage(processName, processId)?.IsPrivate;

        private static BrowserMessage GetDocumentMessage(string processName, int? processId)
        {
            // The `is { }` pattern rejects a missing or null entry, so the name lookup runs next.
            if (processId != null &&
                DocumentCacheById.GetValueOrDefault(processId.Value) is { } message)
                return message;

            if (processName == null)
                return null;

            var processNameLower = processName.ToLower();
            // Example: MSEdge lowers to msedge and maps to chrome, so the chrome key is looked up;
            // an unlisted name such as opera is looked up as itself.
            var mappedProcessName = _mapProcessNames.GetValueOrDefault(processNameLower) ?? processNameLower;
            return DocumentCacheByProcessName.GetValueOrDefault(mappedProcessName.ToLower());
        }

        /// <summary>
        /// Keys must be lowercase, because lookups lower the process name first. Values are
        /// name-cache keys, which come from the lowercased ProcessName the extensions send.
        /// </summary>
        public static Dictionary<string, string> _mapProcessNames = new()
        {
            // Chromium-based browsers share the same socket capturing logic.
            { "google chrome", "chrome" },
            { "google-chrome", "chrome" },
            { "vivaldi", "chrome" },
            { "chromium-browser", "chrome" },
            { "chromium", "chrome" },
            { "brave", "chrome" },
            { "brave-browser", "chrome" },
            { "msedge", "chrome" },
            { "microsoft-edge", "chrome" },
            { "org.chromium.chromium", "chrome" },
            { "com.google.chrome", "chrome" },
            { "com.brave.browser", "chrome" },
            { "com.microsoft.edge", "chrome" },
            { "arc", "chrome" },
            { "slimjet", "chrome" },
            { "epic", "chrome" },
            { "dragon", "chrome" },
            { "dia", "chrome" },

            // Firefox-based browsers share the same socket capturing logic.
            { "firefox_firefox", "firefox" },
            { "org.mozilla.firefox", "firefox" },
            { "zen", "firefox" },
            { "zen-bin", "firefox" },
            { "waterfox", "firefox" },
            { "librewolf", "firefox" },
            { "floorp", "firefox" }
        };

        /// <summary>
        /// Null until a port binds; once set, SubscribeServer makes no further attempts.
        /// </summary>
        private WebSocketServer _server;

        // Let's try multiple ports for registration.
        private int _startPort = 42870; //Ports available, Browser extensions must try to connect on this range [42870..42879].

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            SubscribeServer();
        }

        private void SubscribeServer()
        {
            if (_server != null)
                return;

            // Tries ports 42870 through 42879 in order and keeps the first one that starts.
            for (var i = 0; i < 10; i++)
            {
                try
                {
                    _server = new WebSocketServer($"ws://127.0.0.1:{_startPort + i}");
                    _server.Log.Level = LogLevel.Error;
                    _server.Log.Output = (data, s) =>
                    {
                        ApplicationLog.WriteDebug(new Exception(data.ToString()));
                    };
                    _server.AddWebSocketService<DocumentExtension>("/manictime-document");
                    _server.Start();

                    ApplicationLog.WriteInfo("Socket plugin: listening:" + (_startPort + i));
                }
                catch (Exception ex) when (ex.InnerException is SocketException
                {
                    SocketErrorCode: SocketError.AddressAlreadyInUse
                })
                {
                    ApplicationLog.WriteDebug($"Socket plugin: port {_startPort + i} already registered");
                    _server = null;
                    continue;
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                    _server = null;
                    continue;
                }

                // Port registration succeeded
                break;
            }
        }
    }
}
