/*
 * Points FFmpeg.AutoGen at an ffmpeg folder beside the application binaries, lowers library
 * logging to errors only, and logs the loaded library versions. Init does the setup at most once
 * per successful run: the flag is set only after every step succeeds, so a failed attempt is
 * logged, rethrown and tried again on the next call.
 */
using System;
using System.Globalization;
using System.IO;
using FFmpeg.AutoGen;

namespace CALVEDEX.Video
{
    public static class FfmpegBootstrap
    {
        private static bool _inited;

        public static void Init()
        {
            if (_inited) return;
            try
            {
                string ffmpegDir = Path.Combine(AppContext.BaseDirectory, "ffmpeg");
                if (!Directory.Exists(ffmpegDir))
                    throw new DirectoryNotFoundException("Папка ffmpeg не найдена: " + ffmpegDir);

                // Must be set before the first native call below, because those calls load the
                // libraries from this folder.
                ffmpeg.RootPath = ffmpegDir;
                ffmpeg.av_log_set_level(ffmpeg.AV_LOG_ERROR);

                var vinfo = ffmpeg.av_version_info();
                uint avcodec = ffmpeg.avcodec_version();
                uint avformat = ffmpeg.avformat_version();
                uint avutil = ffmpeg.avutil_version();
                uint swscale = ffmpeg.swscale_version();
                uint swresample = ffmpeg.swresample_version();

                VideoLog.Info("FFmpeg init: OK");
                VideoLog.Info("FFmpeg root: " + ffmpegDir);
                VideoLog.Info("av_version_info: " + vinfo);
                VideoLog.Info("avcodec_version: " + FormatVer(avcodec));
                VideoLog.Info("avformat_version: " + FormatVer(avformat));
                VideoLog.Info("avutil_version: " + FormatVer(avutil));
                VideoLog.Info("swscale_version: " + FormatVer(swscale));
                VideoLog.Info("swresample_version: " + FormatVer(swresample));

                // Set last, so an exception from any step above leaves the flag false.
                _inited = true;
            }
            catch (Exception ex)
            {
                VideoLog.Exception("FFmpeg init: FAILED", ex);
                throw;
            }
        }

        private static string FormatVer(uint v)
        {
            // (major << 16) | (minor << 8) | micro
            uint major = (v >> 16) & 0xFF;
            // Example: 0x3D0364 gives major 0x3D = 61, minor 0x03 = 3 and micro 0x64 = 100,
            // formatted as "61.3.100".
            uint minor = (v >> 8) & 0xFF;
            uint micro = v & 0xFF;
            return major.ToString(CultureInfo.InvariantCulture) + "." +
                   minor.ToString(CultureInfo.InvariantCulture) + "." +
                   micro.ToString(CultureInfo.InvariantCulture);
        }
    }
}
