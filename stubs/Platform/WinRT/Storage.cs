// Stand-in for the phone's storage (Windows.Storage, Windows.Storage.Search,
// Windows.ApplicationModel, Windows.Phone.Storage.SharedAccess): the app's folders as directories
// of this machine, and the files other apps hand over. The phone's own storage lies under
// $PHONE_ROOT (default ~/.local/share/Elravex.LanreLin): Local is the app's local folder,
// Pictures/Camera Roll the camera roll; the install folder is the program's folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage.Search;

namespace Platform
{
    internal static class PhoneStorage
    {
        internal static string Root
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("PHONE_ROOT");
                if (string.IsNullOrEmpty(root))
                    root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Elravex.LanreLin");
                return root;
            }
        }

        /// <summary>
        /// A track's file: a relative address lies in the app's local folder, as the phone's
        /// isolated storage.
        /// </summary>
        internal static string TrackPath(Uri source)
        {
            if (source.IsAbsoluteUri)
                return source.IsFile ? source.LocalPath : source.AbsoluteUri;
            return Path.Combine(Folder("Local"), source.OriginalString.Replace('\\', '/'));
        }

        internal static string Folder(params string[] parts)
        {
            string path = Path.Combine(new[] { Root }.Concat(parts).ToArray());
            Directory.CreateDirectory(path);
            return path;
        }
    }
}

namespace Windows.Storage
{
    public enum CreationCollisionOption
    {
        GenerateUniqueName,
        ReplaceExisting,
        FailIfExists,
        OpenIfExists
    }

    public enum NameCollisionOption
    {
        GenerateUniqueName,
        ReplaceExisting,
        FailIfExists
    }

    public interface IStorageItem
    {
        string Name { get; }
        string Path { get; }
    }

    public sealed class ApplicationData
    {
        static readonly ApplicationData _current = new ApplicationData();

        public static ApplicationData Current { get { return _current; } }

        public StorageFolder LocalFolder
        {
            get { return new StorageFolder(Platform.PhoneStorage.Folder("Local")); }
        }
    }

    public static class KnownFolders
    {
        public static StorageFolder CameraRoll
        {
            get { return new StorageFolder(Platform.PhoneStorage.Folder("Pictures", "Camera Roll")); }
        }
    }

    public sealed class StorageFolder : IStorageItem
    {
        internal StorageFolder(string path)
        {
            Path = path.TrimEnd(System.IO.Path.DirectorySeparatorChar);
        }

        public string Path { get; private set; }
        public string Name { get { return System.IO.Path.GetFileName(Path); } }

        public static Task<StorageFolder> GetFolderFromPathAsync(string path)
        {
            if (!Directory.Exists(path))
                return Task.FromException<StorageFolder>(new FileNotFoundException("The folder does not exist.", path));
            return Task.FromResult(new StorageFolder(path));
        }

        public Task<IReadOnlyList<StorageFolder>> GetFoldersAsync()
        {
            IReadOnlyList<StorageFolder> folders = Directory.GetDirectories(Path).OrderBy(p => p).Select(p => new StorageFolder(p)).ToList();
            return Task.FromResult(folders);
        }

        public Task<IReadOnlyList<StorageFile>> GetFilesAsync()
        {
            IReadOnlyList<StorageFile> files = Directory.GetFiles(Path).OrderBy(p => p).Select(p => new StorageFile(p)).ToList();
            return Task.FromResult(files);
        }

        public Task<StorageFolder> CreateFolderAsync(string desiredName, CreationCollisionOption options)
        {
            string path = System.IO.Path.Combine(Path, desiredName);
            // When the folder exists and the option is GenerateUniqueName, the existing folder is
            // handed back as with OpenIfExists, unlike Windows, which creates a new folder under a
            // generated name.
            if (Directory.Exists(path))
            {
                if (options == CreationCollisionOption.FailIfExists)
                    return Task.FromException<StorageFolder>(new IOException("The folder already exists."));
                if (options == CreationCollisionOption.ReplaceExisting)
                    Directory.Delete(path, true);
            }
            Directory.CreateDirectory(path);
            return Task.FromResult(new StorageFolder(path));
        }

        /// <summary>
        /// A file of this folder, by name or by a path below it (either separator).
        /// </summary>
        public Task<StorageFolder> GetFolderAsync(string name)
        {
            string path = System.IO.Path.Combine(Path, name.Replace('\\', '/'));
            if (!Directory.Exists(path))
                return Task.FromException<StorageFolder>(new FileNotFoundException("The folder does not exist.", path));
            return Task.FromResult(new StorageFolder(path));
        }

        public Task<StorageFile> GetFileAsync(string name)
        {
            string path = System.IO.Path.Combine(Path, name.Replace('\\', '/'));
            if (!File.Exists(path))
                return Task.FromException<StorageFile>(new FileNotFoundException("The file does not exist.", path));
            return Task.FromResult(new StorageFile(path));
        }

        public StorageFileQueryResult CreateFileQueryWithOptions(QueryOptions queryOptions)
        {
            return new StorageFileQueryResult(this, queryOptions);
        }
    }

    public interface IStorageFile : IStorageItem
    {
    }

    public sealed class StorageFile : IStorageFile
    {
        internal StorageFile(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }
        public string Name { get { return System.IO.Path.GetFileName(Path); } }

        public Task<StorageFile> CopyAsync(StorageFolder destinationFolder)
        {
            return CopyAsync(destinationFolder, Name, NameCollisionOption.FailIfExists);
        }

        public Task<StorageFile> CopyAsync(StorageFolder destinationFolder, string desiredNewName, NameCollisionOption option)
        {
            string target = System.IO.Path.Combine(destinationFolder.Path, desiredNewName);
            // GenerateUniqueName acts as FailIfExists here: File.Copy throws an IOException when
            // the target exists, where Windows copies under a generated name, and the error is
            // thrown by the call itself rather than carried by the returned task.
            File.Copy(Path, target, option == NameCollisionOption.ReplaceExisting);
            return Task.FromResult(new StorageFile(target));
        }
    }
}

namespace Windows.Storage.Search
{
    public enum FolderDepth
    {
        Shallow,
        Deep
    }

    public class QueryOptions
    {
        public FolderDepth FolderDepth { get; set; }

        /// <summary>
        /// Only the form System.FileName:"name" is understood.
        /// </summary>
        public string UserSearchFilter { get; set; }
    }

    public sealed class StorageFileQueryResult
    {
        readonly StorageFolder _folder;
        readonly QueryOptions _options;

        internal StorageFileQueryResult(StorageFolder folder, QueryOptions options)
        {
            _folder = folder;
            _options = options;
        }

        public Task<IReadOnlyList<StorageFile>> GetFilesAsync()
        {
            const string prefix = "System.FileName:";
            string name = null;
            string filter = _options.UserSearchFilter;
            // Any other filter is ignored and every file at the chosen depth is returned, unlike
            // Windows, which applies the full Advanced Query Syntax filter.
            if (!string.IsNullOrEmpty(filter) && filter.StartsWith(prefix, StringComparison.Ordinal))
                name = filter.Substring(prefix.Length).Trim('"');
            var option = _options.FolderDepth == FolderDepth.Deep ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            IReadOnlyList<StorageFile> files = Directory.GetFiles(_folder.Path, "*", option)
                .Where(p => name == null || string.Equals(Path.GetFileName(p), name, StringComparison.OrdinalIgnoreCase))
                .Select(p => new StorageFile(p)).ToList();
            return Task.FromResult(files);
        }
    }
}

namespace Windows.ApplicationModel
{
    using Windows.Storage;

    public sealed class Package
    {
        static readonly Package _current = new Package();

        public static Package Current { get { return _current; } }

        public StorageFolder InstalledLocation
        {
            get { return new StorageFolder(AppContext.BaseDirectory); }
        }
    }
}

namespace Windows.Phone.Storage.SharedAccess
{
    using Windows.Storage;

    /// <summary>
    /// The files handed over to the app (a file opened with it), each under a token; the
    /// launcher's "open" hands one over.
    /// </summary>
    public static class SharedStorageAccessManager
    {
        static readonly Dictionary<string, string> _files = new Dictionary<string, string>();

        internal static string AddFile(string path)
        {
            string token = Guid.NewGuid().ToString();
            lock (_files)
                _files[token] = Path.GetFullPath(path);
            return token;
        }

        static string FileOf(string fileId)
        {
            lock (_files)
            {
                string path;
                if (!_files.TryGetValue(fileId, out path))
                    throw new FileNotFoundException("No file was handed over under " + fileId);
                return path;
            }
        }

        public static string GetSharedFileName(string fileId)
        {
            return Path.GetFileName(FileOf(fileId));
        }

        public static Task<StorageFile> CopySharedFileAsync(StorageFolder destinationFolder, string desiredNewName, NameCollisionOption option, string fileId)
        {
            return new StorageFile(FileOf(fileId)).CopyAsync(destinationFolder, desiredNewName, option);
        }
    }
}
