/*
 * Stand-in for CommunityToolkit.Maui.Storage.FileSaver (package not served here): SaveAsync writes
 * the stream to a file of that name in Folder, the place a user would pick in the save dialog.
 */
namespace CommunityToolkit.Maui.Storage
{
    public record FileSaverResult(string? FilePath, Exception? Exception)
    {
        public bool IsSuccessful => Exception is null;
    }

    public interface IFileSaver
    {
        Task<FileSaverResult> SaveAsync(string fileName, Stream stream, CancellationToken cancellationToken = default);
    }

    public static class FileSaver
    {
        public static IFileSaver Default { get; private set; } = new FolderFileSaver();

        public static string Folder { get; set; } = Environment.CurrentDirectory;

        public static void SetDefault(IFileSaver implementation) => Default = implementation;

        sealed class FolderFileSaver : IFileSaver
        {
            public async Task<FileSaverResult> SaveAsync(string fileName, Stream stream, CancellationToken cancellationToken = default)
            {
                try
                {
                    var path = Path.Combine(Folder, fileName);
                    await using var file = File.Create(path);
                    await stream.CopyToAsync(file, cancellationToken);
                    return new FileSaverResult(path, null);
                }
                catch (Exception ex)
                {
                    return new FileSaverResult(null, ex);
                }
            }
        }
    }
}
