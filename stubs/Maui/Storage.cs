// Stand-in for MAUI Essentials' storage: the device folder is QUADETEC_DEVICE_DIR (default a folder under the temp dir).
namespace Microsoft.Maui.Storage
{
    public static partial class FileSystem
    {
        public static string DeviceDirectory
        {
            get
            {
                string sDir = Environment.GetEnvironmentVariable("QUADETEC_DEVICE_DIR");
                if (string.IsNullOrEmpty(sDir)) sDir = Path.Combine(Path.GetTempPath(), "QuadeTecDevice");
                Directory.CreateDirectory(sDir);
                return sDir;
            }
        }

        public static string AppDataDirectory => CreatedDir(Path.Combine(DeviceDirectory, "files"));

        static string CreatedDir(string APath)
        {
            Directory.CreateDirectory(APath);
            return APath;
        }
    }
}
