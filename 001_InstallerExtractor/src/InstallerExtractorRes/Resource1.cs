/*
 * Reads the embedded manifest resource named boot.exe whole into memory and returns its bytes;
 * both streams are disposed before the getter returns.
 */
using System.IO;

namespace InstallerExtractorRes
{
    internal static class Resource1
    {
        /// <summary>The bytes of the embedded bundle boot.exe (the build's BootBundle).</summary>
        public static byte[] boot
        {
            get
            {
                using (var stream = typeof(Resource1).Assembly.GetManifestResourceStream("boot.exe"))
                using (var bytes = new MemoryStream())
                {
                    stream.CopyTo(bytes);
                    // Each read of boot copies the resource again into a new array, so callers may
                    // change it freely.
                    return bytes.ToArray();
                }
            }
        }
    }
}
