// Stand-in for ZetaLongPaths: ZlpDirectoryInfo, a directory path whose file listing is read through System.IO.
using System.IO;
using System.Linq;

namespace ZetaLongPaths
{
    public class ZlpDirectoryInfo
    {
        public ZlpDirectoryInfo(string path)
        {
            FullName = Path.GetFullPath(path);
        }

        public string FullName { get; }

        public ZlpFileInfo[] GetFiles(SearchOption searchOption)
        {
            return Directory.GetFiles(FullName, "*", searchOption)
                            .Select(file => new ZlpFileInfo(file))
                            .ToArray();
        }
    }
}
