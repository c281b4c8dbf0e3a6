using System.IO;

namespace Base.IO
{
    public static class LongPathDirectory
    {
        public static void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }
    }
}
