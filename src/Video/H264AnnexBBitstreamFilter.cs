/*
 * Wraps FFmpeg's h264_mp4toannexb bitstream filter. InitFromContext builds it once from a codec
 * context; after that, packets go in through Send, converted packets come out through Receive, and
 * Dispose releases the native context.
 */
using System;
using FFmpeg.AutoGen;

namespace CALVEDEX.Video
{
    /// <summary>
    /// Преобразует H264 packet (AVCC/len-prefixed) в Annex-B (00 00 00 01).
    /// </summary>
    public sealed unsafe class H264AnnexBBitstreamFilter : IDisposable
    {
        private AVBSFContext* _bsf;

        public bool IsReady => _bsf != null;

        public void InitFromContext(AVCodecContext* codecCtx)
        {
            // A second call is ignored, so the filter keeps the parameters of the first context.
            if (_bsf != null) return;

            AVBitStreamFilter* filter = ffmpeg.av_bsf_get_by_name("h264_mp4toannexb");
            if (filter == null)
                throw new InvalidOperationException("BSF h264_mp4toannexb not found.");

            AVBSFContext* ctx = null;
            int rc = ffmpeg.av_bsf_alloc(filter, &ctx);
            if (rc < 0 || ctx == null)
                throw new InvalidOperationException("av_bsf_alloc failed: " + rc);

            rc = ffmpeg.avcodec_parameters_from_context(ctx->par_in, codecCtx);
            if (rc < 0)
            {
                // Frees the half-built context so nothing leaks; _bsf stays null, so a later call
                // can try again.
                ffmpeg.av_bsf_free(&ctx);
                throw new InvalidOperationException("avcodec_parameters_from_context failed: " + rc);
            }

            ctx->time_base_in = codecCtx->time_base;

            rc = ffmpeg.av_bsf_init(ctx);
            if (rc < 0)
            {
                ffmpeg.av_bsf_free(&ctx);
                throw new InvalidOperationException("av_bsf_init failed: " + rc);
            }

            _bsf = ctx;
        }

        public int Send(AVPacket* pkt)
        {
            // Without an initialized filter, both Send and Receive return the negative EINVAL code
            // instead of throwing.
            return _bsf != null ? ffmpeg.av_bsf_send_packet(_bsf, pkt) : ffmpeg.AVERROR(ffmpeg.EINVAL);
        }

        public int Receive(AVPacket* outPkt)
        {
            return _bsf != null ? ffmpeg.av_bsf_receive_packet(_bsf, outPkt) : ffmpeg.AVERROR(ffmpeg.EINVAL);
        }

        public void Dispose()
        {
            if (_bsf != null)
            {
                AVBSFContext* p = _bsf;
                // av_bsf_free takes the address of a pointer, so a local copy is passed and the
                // field is cleared afterwards; repeated Dispose calls do nothing.
                ffmpeg.av_bsf_free(&p);
                _bsf = null;
            }
        }
    }
}
