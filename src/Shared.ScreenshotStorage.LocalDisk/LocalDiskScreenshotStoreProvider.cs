/*
 * Stores screenshot files and folders on the local file system. Each path-taking method first runs
 * AssertPathValid, then awaits TaskHelper.ForceYielding, and only then makes a synchronous
 * System.IO call; all but the read method also check the token before that call. The class keeps
 * no state between calls and InitializeAsync does nothing, so the methods can be called in any
 * order. Missing targets make deletes do nothing and listings come back empty, while a missing
 * folder on read is reported as FileNotFoundException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Screenshots.Store.Provider;

namespace Shared.ScreenshotStorage.LocalDisk
{
  public class LocalDiskScreenshotStoreProvider : IScreenshotStoreProvider
  {
    /// <summary>
    /// HResults compared against IOException.HResult to tell a non-empty folder apart from other IO
    /// failures when deleting with OnlyIfEmpty: the Windows code and Linux's ENOTEMPTY.
    /// </summary>
    private const int ERR_DIR_NOT_EMPTY = unchecked((int)0x80070091);
    private const int ENOTEMPTY = 39;

    /// <summary>
    /// Nothing needs setting up for a local disk, so the returned task is already complete.
    /// </summary>
    public Task InitializeAsync(CancellationToken cancellationToken)
    {     
      return Task.CompletedTask;
    }

    public async Task<Stream> OpenFileReadStreamAsync(string path, CancellationToken cancellationToken)
    {
      AssertPathValid(path);
      
      await TaskHelper.ForceYielding();

      try
      {
        return File.OpenRead(path);
      }
      catch (DirectoryNotFoundException ex)
      {
        throw new FileNotFoundException("File not found", path, ex);
      }      
    }

    public async Task<Stream> OpenFileWriteStreamAsync(string path, CancellationToken cancellationToken)
    {
      AssertPathValid(path);

      await TaskHelper.ForceYielding();

      cancellationToken.ThrowIfCancellationRequested();

      // CreateDirectory builds every missing parent and does nothing if the folder exists;
      // GetDirectoryName returns null for a root such as "C:\", which is rejected here.
      Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path) ?? throw new InvalidOperationException("Invalid path"));

      // Create truncates an existing file, so shorter content leaves no old trailing bytes.
      return File.Create(path);
    }

    public async Task DeleteDirectoryAsync(string path, DeleteDirectoryCondition condition, CancellationToken cancellationToken)
    {
      AssertPathValid(path);

      await TaskHelper.ForceYielding();

      cancellationToken.ThrowIfCancellationRequested();

      if (Directory.Exists(path))
      {
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
          // Without recursion a non-empty folder makes Delete throw IOException; only OnlyIfEmpty
          // swallows it, and with any other non-recursive condition the exception reaches the
          // caller.
          Directory.Delete(path, recursive: condition == DeleteDirectoryCondition.Recursive);
        }
        catch (IOException ex) when (condition == DeleteDirectoryCondition.OnlyIfEmpty && (ex.HResult == ERR_DIR_NOT_EMPTY || ex.HResult == ENOTEMPTY))
        {
          // normal if dir wasn't empty
        }
      }
    }

    public async Task DeleteFileAsync(string path, CancellationToken cancellationToken)
    {
      AssertPathValid(path);

      await TaskHelper.ForceYielding();

      cancellationToken.ThrowIfCancellationRequested();

      // A missing file is not an error; the call simply completes.
      if (File.Exists(path))
      {
        cancellationToken.ThrowIfCancellationRequested();
        File.Delete(path);
      }
    }

    public async IAsyncEnumerable<string> GetDirectoriesAsync(string path,
                                                    [EnumeratorCancellation] CancellationToken cancellationToken)
    {
      AssertPathValid(path);

      await TaskHelper.ForceYielding();

      cancellationToken.ThrowIfCancellationRequested();

      // A missing folder yields an empty sequence instead of throwing.
      if (Directory.Exists(path))
      {
        cancellationToken.ThrowIfCancellationRequested();

        foreach (var fullDirPath in Directory.EnumerateDirectories(path))
        {
          cancellationToken.ThrowIfCancellationRequested();

          // Only the last segment is returned, for example "/data/Screenshots/day1" yields "day1",
          // so callers must combine it with path themselves.
          yield return System.IO.Path.GetFileName(fullDirPath);
        }
      } 
    }

    public async IAsyncEnumerable<string> GetFilesAsync(string path,
                                              [EnumeratorCancellation] CancellationToken cancellationToken)
    {
      AssertPathValid(path);

      await TaskHelper.ForceYielding();

      cancellationToken.ThrowIfCancellationRequested();

      if (Directory.Exists(path))
      {
        cancellationToken.ThrowIfCancellationRequested();

        // Enumeration is lazy, and the token is checked before each name is yielded.
        foreach (var fullFilePath in Directory.EnumerateFiles(path))
        {
          cancellationToken.ThrowIfCancellationRequested();

          yield return System.IO.Path.GetFileName(fullFilePath);
        }
      }
    }

    static void AssertPathValid(string path)
    {
      // Throws only for a path containing "Thumbnails" but not "Screenshots":
      // "/x/Thumbnails/a.jpg" throws, "/Screenshots/Thumbnails/a.jpg" and "/x/a.jpg" pass.
      if (!path.Contains("Screenshots") && path.Contains("Thumbnails"))
        throw new InvalidOperationException("Invalid path: " + path);
    }
  }
}
