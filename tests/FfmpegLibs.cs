/*
 * Makes Debian's FFmpeg libraries loadable under the 7.1 file names and reads the H.264 sample the
 * video tests decode. Link runs the Lazy factory once per process, creating symbolic links in the
 * ffmpeg folder beside the test binaries; Sample reads data/sample.h264 from that same base
 * folder.
 */
using System;
using System.IO;
using System.Linq;

namespace CALVEDEX.Tests
{
    /// <summary>
    /// FfmpegBootstrap loads FFmpeg 7.1 from &lt;app base&gt;/ffmpeg. Debian ships 5.1, whose calls
    /// that the decoder makes are the same, so its libraries are linked there under the 7.1 names.
    /// </summary>
    internal static class FfmpegLibs
    {
        private static readonly (string Name, string Debian)[] Map =
        {
            ("libavcodec.so.61", "libavcodec.so.59"),
            ("libavformat.so.61", "libavformat.so.59"),
            ("libavutil.so.59", "libavutil.so.57"),
            ("libswscale.so.8", "libswscale.so.6"),
            ("libswresample.so.5", "libswresample.so.4"),
        };

        private static readonly Lazy<bool> Linked = new Lazy<bool>(() =>
        {
            // Only direct subfolders of /usr/lib are searched, and the first one holding
            // libavcodec.so.59 supplies all five link targets.
            string libDir = Directory.GetDirectories("/usr/lib")
                .FirstOrDefault(d => File.Exists(Path.Combine(d, "libavcodec.so.59")))
                ?? throw new InvalidOperationException("Debian's FFmpeg libraries are not installed (see README).");
            string dir = Path.Combine(AppContext.BaseDirectory, "ffmpeg");
            Directory.CreateDirectory(dir);
            foreach (var (name, debian) in Map)
            {
                string link = Path.Combine(dir, name);
                // A name that already exists is left alone, so later runs reuse the links made by
                // an earlier one.
                if (!File.Exists(link)) File.CreateSymbolicLink(link, Path.Combine(libDir, debian));
            }
            return true;
        });

        public static void Link() => _ = Linked.Value;

        public static byte[] Sample() => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", "sample.h264"));
    }
}
