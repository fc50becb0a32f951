/*
 * Decodes a raw H.264 byte stream into BGRA frames. Feed hands arbitrary byte chunks to the FFmpeg
 * parser, which cuts them into whole packets. Each packet goes through DecodePacket, which drains
 * every frame the decoder yields. EmitBgra converts each frame to packed BGRA and raises
 * FrameBgraReady synchronously on the thread that called Feed. The conversion context is cached
 * across frames and rebuilt when the frame size changes.
 */
using System;
using FFmpeg.AutoGen;

namespace CALVEDEX.Video
{
    public sealed unsafe class H264Decoder : IDisposable
    {
        private AVCodecContext* _codecCtx;
        private AVCodecParserContext* _parser;
        private AVFrame* _frame;
        private AVPacket* _pkt;
        private SwsContext* _sws;

        private int _srcW;
        private int _srcH;

        /// <summary>
        /// Each invocation gets a newly allocated buffer of width*height*4 bytes, so subscribers
        /// may keep it.
        /// </summary>
        public event Action<int, int, byte[]> FrameBgraReady; // w,h,bgra

        public H264Decoder()
        {
            // Loads the native libraries before any codec call; its exceptions propagate out of
            // the constructor.
            FfmpegBootstrap.Init();

            var codec = ffmpeg.avcodec_find_decoder(AVCodecID.AV_CODEC_ID_H264);
            if (codec == null) throw new InvalidOperationException("H264 decoder not found");

            _codecCtx = ffmpeg.avcodec_alloc_context3(codec);
            if (_codecCtx == null) throw new InvalidOperationException("avcodec_alloc_context3 failed");

            // Each failure below frees what was already allocated, since the caller gets no
            // object to dispose.
            if (ffmpeg.avcodec_open2(_codecCtx, codec, null) < 0)
            {
                // Dispose null-checks every field, so it releases only what has been allocated so
                // far.
                Dispose();
                throw new InvalidOperationException("avcodec_open2 failed");
            }

            _parser = ffmpeg.av_parser_init((int)AVCodecID.AV_CODEC_ID_H264);
            if (_parser == null) { Dispose(); throw new InvalidOperationException("av_parser_init failed"); }

            _frame = ffmpeg.av_frame_alloc();
            _pkt = ffmpeg.av_packet_alloc();

            if (_frame == null || _pkt == null)
            {
                Dispose();
                throw new InvalidOperationException("alloc frame/packet failed");
            }
        }

        public void Feed(byte[] data)
        {
            if (data.Length == 0) return;

            fixed (byte* p = data)
            {
                // The parser keeps an incomplete packet internally between calls, so a packet
                // split across two Feed calls is still decoded once its remainder arrives.
                byte* cur = p;
                int remaining = data.Length;

                while (remaining > 0)
                {
                    byte* outData = null;
                    int outSize = 0;

                    int used = ffmpeg.av_parser_parse2(
                        _parser,
                        _codecCtx,
                        &outData, &outSize,
                        cur, remaining,
                        ffmpeg.AV_NOPTS_VALUE, ffmpeg.AV_NOPTS_VALUE, 0);

                    // A parser error drops the rest of this chunk.
                    if (used < 0) break;

                    cur += used;
                    remaining -= used;

                    if (outSize > 0)
                    {
                        // The packet only borrows the parser's output buffer: data and size are
                        // set directly instead of copying. That buffer is valid only until the
                        // next parse call, which is why the packet is decoded right away.
                        ffmpeg.av_packet_unref(_pkt);
                        _pkt->data = outData;
                        _pkt->size = outSize;

                        DecodePacket(_pkt);
                    }
                }
            }
        }

        private void DecodePacket(AVPacket* pkt)
        {
            int rc = ffmpeg.avcodec_send_packet(_codecCtx, pkt);
            // A send failure is dropped silently, losing this packet.
            if (rc < 0) return;

            while (true)
            {
                rc = ffmpeg.avcodec_receive_frame(_codecCtx, _frame);
                // EAGAIN means the decoder needs more input before it can produce another frame.
                if (rc == ffmpeg.AVERROR(ffmpeg.EAGAIN) || rc == ffmpeg.AVERROR_EOF) return;
                if (rc < 0) return;

                EmitBgra(_frame);
                ffmpeg.av_frame_unref(_frame);
            }
        }

        private void EmitBgra(AVFrame* frame)
        {
            int w = frame->width;
            int h = frame->height;
            if (w <= 0 || h <= 0) return;

            // Rebuilds only when width or height changes. If creation fails, _sws stays null and
            // the next frame tries again.
            if (_sws == null || _srcW != w || _srcH != h)
            {
                if (_sws != null) ffmpeg.sws_freeContext(_sws);

                _sws = ffmpeg.sws_getContext(
                    w, h, (AVPixelFormat)frame->format,
                    w, h, AVPixelFormat.AV_PIX_FMT_BGRA,
                    ffmpeg.SWS_BICUBIC | ffmpeg.SWS_ACCURATE_RND, null, null, null);

                _srcW = w;
                _srcH = h;

                if (_sws == null) return;
            }

            // Rows are tightly packed: for 1920x1080 the stride is 7680 bytes and the buffer is
            // 8,294,400 bytes.
            int dstStride = w * 4;
            byte[] dst = new byte[dstStride * h];

            fixed (byte* pDst = dst)
            {
                byte_ptrArray4 dstData = default;
                int_array4 dstLine = default;

                dstData[0] = pDst;
                dstLine[0] = dstStride;

                ffmpeg.sws_scale(
                    _sws,
                    frame->data,
                    frame->linesize,
                    0,
                    h,
                    dstData,
                    dstLine);
            }

            FrameBgraReady?.Invoke(w, h, dst);
        }

        public void Dispose()
        {
            if (_sws != null) { ffmpeg.sws_freeContext(_sws); _sws = null; }
            if (_pkt != null) { AVPacket* pk = _pkt; ffmpeg.av_packet_free(&pk); _pkt = null; }
            if (_frame != null) { AVFrame* fr = _frame; ffmpeg.av_frame_free(&fr); _frame = null; }
            if (_parser != null) { ffmpeg.av_parser_close(_parser); _parser = null; }
            // Closes the codec before freeing its context; the local copy lets
            // avcodec_free_context set it to null.
            if (_codecCtx != null) { AVCodecContext* p = _codecCtx; ffmpeg.avcodec_close(p); ffmpeg.avcodec_free_context(&p); _codecCtx = null; }
        }
    }
}
