using System;

namespace Plugins.Socket
{
    public class BrowserMessage
    {
        // Window info        
        public string ProcessName { get; set; }

        /// <summary>
        /// Nullable so a message that omits the process id is distinguishable from an id of zero.
        /// </summary>
        public Int32?  ProcessId { get; set; }

        public string Title { get; set; }

        // Document info
        public Boolean? IsPrivate { get; set; }

        // Browser extensions prior to v4.0 will send only Url', not Document/Type.
        public string Url { get; set; }

        public string DocumentType { get; set; }

        public string Document { get; set; }

        public string DocumentName { get; set; }

        public string DocumentGroup { get; set; }
    }
}
