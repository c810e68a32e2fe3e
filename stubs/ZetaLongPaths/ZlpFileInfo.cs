// Stand-in for ZetaLongPaths: ZlpFileInfo, a file path whose state is read from disk through System.IO on every access.
using System;
using System.IO;

namespace ZetaLongPaths
{
    public class ZlpFileInfo
    {
        public ZlpFileInfo(string path)
        {
            FullName = Path.GetFullPath(path);
        }

        public string FullName { get; }

        public string Name => Path.GetFileName(FullName);

        public string DirectoryName => Path.GetDirectoryName(FullName);

        public bool Exists => File.Exists(FullName);

        public DateTime LastWriteTime => File.GetLastWriteTime(FullName);

        public ZlpFileInfo CopyTo(string destinationFilePath, bool overwriteExisting)
        {
            File.Copy(FullName, destinationFilePath, overwriteExisting);
            return new ZlpFileInfo(destinationFilePath);
        }
    }
}
