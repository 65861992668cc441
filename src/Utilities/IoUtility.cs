using System.IO;

namespace Tallavel.Utilities
{
    public static class IoUtility
    {
        public static bool DirectoryExists(string path)
        {
            return Directory.Exists(path);
        }

        public static void DirectoryCreate(string path, bool hidden)
        {
            DirectoryInfo directory = Directory.CreateDirectory(path);
            if (hidden)
            {
                // Hidden is added to the existing attributes. CreateDirectory also returns a
                // directory that already exists.
                directory.Attributes |= FileAttributes.Hidden;
            }
        }
    }
}
