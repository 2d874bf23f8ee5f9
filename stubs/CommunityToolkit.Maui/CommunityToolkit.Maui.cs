// Stand-in for the CommunityToolkit.Maui package, which the package registry here does not serve.
// Only what the app calls: the builder hook and the folder picker. With no screen, the picker asks
// for the folder on the console; a blank answer is a cancel.
namespace CommunityToolkit.Maui
{
    public static class AppBuilderExtensions
    {
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
    }
}

namespace CommunityToolkit.Maui.Storage
{
    public sealed class FolderPicker
    {
        public static FolderPicker Default { get; } = new();

        public async Task<FolderPickerResult> PickAsync(CancellationToken cancellationToken)
        {
            Console.WriteLine("选择文件夹 (输入路径, 留空取消):");
            var path = (await Console.In.ReadLineAsync(cancellationToken))?.Trim();
            if (string.IsNullOrEmpty(path))
                return new FolderPickerResult(null);
            if (!Directory.Exists(path))
                throw new DirectoryNotFoundException(path);
            return new FolderPickerResult(new Folder(Path.GetFullPath(path)));
        }
    }

    public sealed record FolderPickerResult(Folder? Folder);

    public sealed record Folder(string Path);
}
