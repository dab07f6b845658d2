using System.IO;
using System.Linq;

namespace FileSystem
{
    public class FileInfo
    {
        public string Name { get; set; }
        public string FullName { get; set; }
        public long Size { get; set; }
    }

    public class DiskInfo
    {
        public ulong FreeBytesAvailable { get; set; }
        public ulong TotalNumberOfBytes { get; set; }
    }

    /// <summary>
    /// File-system calls that the phone's managed API lacks.
    /// </summary>
    public class NativeFileSystem
    {
        /// <summary>
        /// Creates the folder and any missing parents; false when that fails.
        /// </summary>
        public static bool CreateDirectory(string path)
        {
            try
            {
                Directory.CreateDirectory(path);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (System.UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// The free and total bytes of the drive that holds the path.
        /// </summary>
        public static DiskInfo GetDiskInfo(string path)
        {
            var drive = new DriveInfo(Path.GetFullPath(path));
            return new DiskInfo
            {
                FreeBytesAvailable = (ulong)drive.AvailableFreeSpace,
                TotalNumberOfBytes = (ulong)drive.TotalSize
            };
        }

        /// <summary>
        /// The file the path names, or the files of the folder it names.
        /// </summary>
        public FileInfo[] GetFiles(string path)
        {
            var files = File.Exists(path) ? new[] { path } : Directory.GetFiles(path);
            return files.Select(f => new FileInfo
            {
                Name = Path.GetFileName(f),
                FullName = f,
                Size = new System.IO.FileInfo(f).Length
            }).ToArray();
        }

        /// <summary>
        /// Up to count bytes from offset; null once offset is at or past the end.
        /// </summary>
        public byte[] ReadFile(string path, long offset, int count)
        {
            using (var stream = File.OpenRead(path))
            {
                if (offset >= stream.Length)
                    return null;
                stream.Position = offset;
                var buffer = new byte[System.Math.Min(count, stream.Length - offset)];
                int read = 0;
                while (read < buffer.Length)
                    read += stream.Read(buffer, read, buffer.Length - read);
                return buffer;
            }
        }
    }
}
