/*
 * Tests the socket plug-in, which receives document messages from browser extensions over
 * WebSockets and serves them to the host as documents and private or public status. A class
 * fixture registers the plug-in once, so one server and its static caches are shared by every test
 * here. One test connects as an extension on each open port and polls the retriever until the sent
 * page shows up. The others write to the static caches directly and check the lookup rules.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Plugins.Socket;
using Xunit;

namespace Tests;

/// <summary>
/// The plug-in as the host joins it; its server is started once and listens on the first free port.
/// </summary>
public class SocketPluginFixture
{
    /// <summary>
    /// One provider is shared by every test in the class, so the server starts once.
    /// </summary>
    public ServiceProvider Services { get; }

    public SocketPluginFixture()
    {
        var services = new ServiceCollection();
        new SocketPluginServiceConfigurator().ConfigureServices(services);
        Services = services.BuildServiceProvider();
    }
}

public class SocketPluginTests(SocketPluginFixture plugin) : IClassFixture<SocketPluginFixture>
{
    /// <summary>
    /// Single fails unless the plug-in registers exactly one document retriever.
    /// </summary>
    private readonly IDocumentRetreiver _retriever = plugin.Services.GetServices<IDocumentRetreiver>().Single();

    [Fact]
    public async Task AnswersThePageABrowserSent()
    {
        // As a browser extension does, the page goes to each port of the range that answers.
        var message = "{\"ProcessName\":\"Chrome\",\"Title\":\"Page\",\"DocumentType\":\"ManicTime/WebSites\",\"Document\":\"https://www.example.com/a?b=1\"}";
        var sockets = new List<ClientWebSocket>();
        // These are ports 42870 to 42879. A port that refuses the connection is skipped, and the
        // message is sent on each one that accepts.
        for (var port = 42870; port < 42880; port++)
        {
            var uri = new Uri($"ws://127.0.0.1:{port}/manictime-document");
            var socket = new ClientWebSocket();
            if (await Record.ExceptionAsync(() => socket.ConnectAsync(uri, CancellationToken.None)) != null)
                continue;
            sockets.Add(socket);
            // A web page's connection is refused, so it can't replace what the extension sends.
            using var page = new ClientWebSocket();
            page.Options.SetRequestHeader("Origin", "https://www.example.com");
            // The Origin header of an ordinary site is what makes this connection fail.
            await Assert.ThrowsAsync<WebSocketException>(() => page.ConnectAsync(uri, CancellationToken.None));
            await socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
        }

        // The message names "Chrome", but the lookup uses the google-chrome process and a title
        // with a browser suffix. The assertions show the two are matched.
        var application = new ApplicationInfo { ProcessName = "google-chrome", WindowTitle = "Page - Google Chrome" };
        var document = _retriever.GetDocument(application);
        // The server handles messages asynchronously, so the retriever is asked again every 50 ms
        // for up to 10 seconds.
        for (var sw = Stopwatch.StartNew(); document == null && sw.Elapsed < TimeSpan.FromSeconds(10); document = _retriever.GetDocument(application))
            await Task.Delay(50);

        Assert.Equal("https://www.example.com/a?b=1", document.DocumentName);
        // The group name is the URL's host, without scheme, path or query.
        Assert.Equal("www.example.com", document.DocumentGroupName);
        Assert.Equal("ManicTime/WebSites", document.DocumentType);
        Assert.Equal("Page", document.Title);
        sockets.ForEach(socket => socket.Dispose());
    }

    [Fact]
    public void TellsWhetherTheBrowserWindowIsPrivate()
    {
        var statusProvider = plugin.Services.GetServices<IApplicationStatusProvider>().Single();
        // These caches are static and outlive each test. The "firefox" entry is overwritten again
        // by the last test.
        DocumentSocketServer.DocumentCacheByProcessName["firefox"] = new BrowserMessage { IsPrivate = true };
        DocumentSocketServer.DocumentCacheByProcessName["opera"] = new BrowserMessage { IsPrivate = false };
        DocumentSocketServer.DocumentCacheByProcessName["epiphany"] = new BrowserMessage();

        // The key is lowercase but the process name is "Firefox", so matching ignores case.
        Assert.Equal(ApplicationStatus.Private, statusProvider.GetApplicationStatus(new ActiveProcess { ProcessName = "Firefox" }, 0));
        Assert.Equal(ApplicationStatus.Public, statusProvider.GetApplicationStatus(new ActiveProcess { ProcessName = "opera" }, 0));
        // A message that doesn't set IsPrivate gives no status, just like a process with no
        // message.
        Assert.Null(statusProvider.GetApplicationStatus(new ActiveProcess { ProcessName = "epiphany" }, 0));
        Assert.Null(statusProvider.GetApplicationStatus(new ActiveProcess { ProcessName = "bash" }, 0));
    }

    [Fact]
    public void FindsMessagesByIdBeforeNameAndReadsEachKind()
    {
        DocumentSocketServer.DocumentCacheByProcessName["firefox"] = new BrowserMessage { Url = "https://legacy.example.org/x" };
        // The same request also has a name entry, and the entry stored under ID 4242 is the one
        // returned.
        DocumentSocketServer.DocumentCacheById[4242] = new BrowserMessage { DocumentType = "ManicTime/Files", Document = "/home/u/report.pdf" };

        var byId = DocumentSocketServer.GetDocument("firefox", 4242);
        // For a file document, the group name is the file name.
        Assert.Equal(("/home/u/report.pdf", "report.pdf"), (byId.DocumentName, byId.DocumentGroupName));

        // The flatpak-style name finds the firefox entry, and a message with only a Url is read as
        // a website whose group is the host.
        var legacy = DocumentSocketServer.GetDocument("org.mozilla.firefox", 1);
        Assert.Equal(("https://legacy.example.org/x", "legacy.example.org", "ManicTime/WebSites"),
            (legacy.DocumentName, legacy.DocumentGroupName, legacy.DocumentType));

        Assert.Null(DocumentSocketServer.GetDocument("bash", null));
    }
}
