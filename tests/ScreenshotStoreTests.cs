/*
 * Tests the local-disk screenshot store through its async stream, listing and delete methods,
 * inside a "Screenshots" folder under a unique temporary folder. Helpers wrap the store's read and
 * write streams in text readers and writers. The tests cover overwriting, listing, conditional and
 * recursive deletes, missing paths, and rejecting a thumbnails path outside the screenshots
 * folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Screenshots.Store.Provider;
using Shared.ScreenshotStorage.LocalDisk;
using Xunit;

namespace Tests;

public class ScreenshotStoreTests : IDisposable
{
  /// <summary>
  /// The root ends in "Screenshots" because the store checks path placement; the last test shows a
  /// thumbnails path outside it is refused.
  /// </summary>
  private readonly string _root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "Screenshots");
  private readonly LocalDiskScreenshotStoreProvider _store = new();
  private readonly CancellationToken _ct = CancellationToken.None;

  public void Dispose()
  {
    // The temporary parent folder is deleted only when the store created the root, so a test that
    // writes nothing leaves nothing to remove.
    if (Directory.Exists(_root))
      Directory.Delete(Path.GetDirectoryName(_root)!, true);
  }

  private async Task Write(string path, string text)
  {
    // Disposing the writer flushes the text and closes the store's stream before the next call
    // reads the same file.
    await using var writer = new StreamWriter(await _store.OpenFileWriteStreamAsync(path, _ct));
    await writer.WriteAsync(text);
  }

  private async Task<string> Read(string path)
  {
    using var reader = new StreamReader(await _store.OpenFileReadStreamAsync(path, _ct));
    return await reader.ReadToEndAsync();
  }

  [Fact]
  public async Task StoresListsRewritesAndDeletes()
  {
    var day = Path.Combine(_root, "2026-12-14");
    await Write(Path.Combine(day, "a.jpg"), "longer content");
    await Write(Path.Combine(day, "b.jpg"), "b");
    // The second write is shorter than the first, and the read below expects only "short", so
    // opening for write leaves no old bytes behind.
    await Write(Path.Combine(day, "a.jpg"), "short");

    Assert.Equal(["2026-12-14"], await _store.GetDirectoriesAsync(_root, _ct).ToArrayAsync());
    Assert.Equal(["a.jpg", "b.jpg"], (await _store.GetFilesAsync(day, _ct).ToArrayAsync()).Order());
    Assert.Equal("short", await Read(Path.Combine(day, "a.jpg")));

    await _store.DeleteFileAsync(Path.Combine(day, "b.jpg"), _ct);
    // The folder still holds a.jpg, so this delete must leave it in place, as the listing below
    // confirms.
    await _store.DeleteDirectoryAsync(day, DeleteDirectoryCondition.OnlyIfEmpty, _ct);
    Assert.Equal(["a.jpg"], await _store.GetFilesAsync(day, _ct).ToArrayAsync());

    await _store.DeleteDirectoryAsync(day, DeleteDirectoryCondition.Recursive, _ct);
    Assert.False(Directory.Exists(day));
  }

  [Fact]
  public async Task MissingFilesAndFoldersAreNotErrorsButReadsAre()
  {
    var missing = Path.Combine(_root, "none");
    // Reading a missing file throws FileNotFoundException, while listing or deleting missing paths
    // just returns.
    await Assert.ThrowsAsync<FileNotFoundException>(() => _store.OpenFileReadStreamAsync(Path.Combine(missing, "a.jpg"), _ct));
    Assert.Empty(await _store.GetFilesAsync(missing, _ct).ToArrayAsync());
    Assert.Empty(await _store.GetDirectoriesAsync(missing, _ct).ToArrayAsync());
    await _store.DeleteDirectoryAsync(missing, DeleteDirectoryCondition.OnlyIfEmpty, _ct);
    await _store.DeleteFileAsync(Path.Combine(missing, "a.jpg"), _ct);
  }

  [Fact]
  public async Task ThumbnailsPathOutsideScreenshotsIsRejected()
  {
    await Assert.ThrowsAsync<InvalidOperationException>(() => _store.DeleteFileAsync("/tmp/Thumbnails/a.jpg", _ct));
  }
}
