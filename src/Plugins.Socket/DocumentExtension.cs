/*
 * Handles one browser-extension WebSocket connection. Each JSON text message is parsed into a
 * BrowserMessage and stored in the server's shared static caches, keyed by process id when present
 * and otherwise by lowercased process name.
 */
using Newtonsoft.Json;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Plugins.Socket
{
    public class DocumentExtension : WebSocketBehavior
    {
        public DocumentExtension()
        {
            // Declines negotiation of WebSocket protocol extensions such as compression.
            IgnoreExtensions = true;
            // Only browser extensions (or local programs, which send no origin) may connect; a web page's origin is refused.
            OriginValidator = origin => origin == null || origin.StartsWith("chrome-extension://") || origin.StartsWith("moz-extension://");
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            var message = JsonConvert.DeserializeObject<BrowserMessage>(e.Data);

            // A newer message for the same key replaces the earlier one.
            if (message.ProcessId == null)
                DocumentSocketServer.DocumentCacheByProcessName[message.ProcessName.ToLower()] = message;
            else
                DocumentSocketServer.DocumentCacheById[message.ProcessId.Value] = message;
        }

        protected override void OnOpen()
        {
        }

        protected override void OnClose(CloseEventArgs e)
        {
        }

        protected override void OnError(ErrorEventArgs e)
        {
        }
    }
}
