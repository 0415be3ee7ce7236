// Does the caller's part for the local-disk screenshot store: usage: ScreenshotStore <folder under Screenshots>
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Screenshots.Store.Provider;
using Shared.ScreenshotStorage.LocalDisk;

// The first argument is required; the day folder below is named from today's date as yyyy-MM-dd.
var root = Path.GetFullPath(args[0]);
var day = Path.Combine(root, DateTime.Now.ToString("yyyy-MM-dd"));
IScreenshotStoreProvider store = new LocalDiskScreenshotStoreProvider();
var ct = CancellationToken.None;
// Initialized once, before any other store call.
await store.InitializeAsync(ct);

async Task Write(string name, string text)
{
  // The writer is disposed before the stream, so its buffered text reaches the stream first.
  await using var stream = await store.OpenFileWriteStreamAsync(Path.Combine(day, name), ct);
  await using var writer = new StreamWriter(stream);
  await writer.WriteAsync(text);
  Console.WriteLine($"wrote {name}: {text}");
}

async Task Read(string name)
{
  using var reader = new StreamReader(await store.OpenFileReadStreamAsync(Path.Combine(day, name), ct));
  Console.WriteLine($"read {name}: {await reader.ReadToEndAsync()}");
}

await Write("a.jpg", "first screenshot, long");
await Write("b.jpg", "second screenshot");
Console.WriteLine("folders: " + string.Join(", ", await store.GetDirectoriesAsync(root, ct).ToArrayAsync()));
Console.WriteLine("files: " + string.Join(", ", await store.GetFilesAsync(day, ct).ToArrayAsync()));
await Read("a.jpg");
// Rewrites a.jpg with shorter text; the next read shows whether the end of the longer text
// remains.
await Write("a.jpg", "short");
await Read("a.jpg");
await store.DeleteFileAsync(Path.Combine(day, "b.jpg"), ct);
Console.WriteLine("deleted b.jpg; files: " + string.Join(", ", await store.GetFilesAsync(day, ct).ToArrayAsync()));
try
{
  // Only FileNotFoundException is caught here; any other error ends the program.
  await Read("missing.jpg");
}
catch (FileNotFoundException ex)
{
  Console.WriteLine($"read missing.jpg: {ex.GetType().Name}");
}
// a.jpg is still in the folder, so the printed check shows what OnlyIfEmpty does with a folder
// that is not empty, before the Recursive call.
await store.DeleteDirectoryAsync(day, DeleteDirectoryCondition.OnlyIfEmpty, ct);
Console.WriteLine($"delete OnlyIfEmpty: folder exists = {Directory.Exists(day)}");
await store.DeleteDirectoryAsync(day, DeleteDirectoryCondition.Recursive, ct);
Console.WriteLine($"delete Recursive: folder exists = {Directory.Exists(day)}");
