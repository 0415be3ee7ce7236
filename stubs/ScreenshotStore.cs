// Stand-in for the host's shared library: the screenshot store contract.
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Shared.Screenshots.Store.Provider
{
    public enum DeleteDirectoryCondition
    {
        OnlyIfEmpty,
        Recursive
    }

    public interface IScreenshotStoreProvider
    {
        Task InitializeAsync(CancellationToken cancellationToken);
        Task<Stream> OpenFileReadStreamAsync(string path, CancellationToken cancellationToken);
        Task<Stream> OpenFileWriteStreamAsync(string path, CancellationToken cancellationToken);
        Task DeleteDirectoryAsync(string path, DeleteDirectoryCondition condition, CancellationToken cancellationToken);
        Task DeleteFileAsync(string path, CancellationToken cancellationToken);
        IAsyncEnumerable<string> GetDirectoriesAsync(string path, CancellationToken cancellationToken);
        IAsyncEnumerable<string> GetFilesAsync(string path, CancellationToken cancellationToken);
    }
}
