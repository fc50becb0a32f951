/*
 * Runs the video code against real FFmpeg libraries. The decoder test feeds the sample H.264
 * stream to H264Decoder in 500-byte pieces and checks each frame it raises; the filter test builds
 * avcC extradata and a length-prefixed key frame from the sample's NAL units and checks that
 * H264AnnexBBitstreamFilter turns them back into Annex B. Both call FfmpegLibs.Link first so the
 * 7.1-named libraries exist before they are loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using CALVEDEX.Video;
using FFmpeg.AutoGen;
using Xunit;

namespace CALVEDEX.Tests
{
    public class VideoTests
    {
        [Fact]
        public void Decoder_FedInSmallChunks_RaisesBgraFramesOfTheSampleSize()
        {
            FfmpegLibs.Link();
            var frames = new List<(int W, int H, int Len)>();
            using (var dec = new H264Decoder())
            {
                dec.FrameBgraReady += (w, h, bgra) => frames.Add((w, h, bgra.Length));
                byte[] sample = FfmpegLibs.Sample();
                // 500-byte pieces split NAL units across Feed calls, so frames appear only if the
                // decoder joins partial input.
                for (int off = 0; off < sample.Length; off += 500)
                    dec.Feed(sample.Skip(off).Take(500).ToArray());
            }

            Assert.True(frames.Count >= 5, "frames: " + frames.Count);
            // Every frame is 64 by 48 BGRA at 4 bytes per pixel: 12288 bytes.
            Assert.All(frames, f => Assert.Equal((64, 48, 64 * 48 * 4), f));
        }
    
        [Fact]
        public unsafe void AnnexBFilter_TurnsAnAvccPacketIntoAnnexB()
        {
            FfmpegLibs.Link();
            FfmpegBootstrap.Init();
            List<byte[]> nals = SplitAnnexB(FfmpegLibs.Sample());
            // The low five bits of a NAL's first byte give its type: 7 SPS, 8 PPS, 5 IDR slice.
            byte[] sps = nals.First(n => (n[0] & 0x1F) == 7);
            byte[] pps = nals.First(n => (n[0] & 0x1F) == 8);
            byte[] idr = nals.First(n => (n[0] & 0x1F) == 5);
            // avcC layout: version 1, profile, compatibility and level from SPS bytes 1 to 3, 0xFF
            // for 4-byte length prefixes, 0xE1 for one SPS, its 16-bit big-endian length and the
            // SPS, then one PPS likewise.
            byte[] avcc = new byte[] { 1, sps[1], sps[2], sps[3], 0xFF, 0xE1, (byte)(sps.Length >> 8), (byte)sps.Length }
                .Concat(sps).Concat(new byte[] { 1, (byte)(pps.Length >> 8), (byte)pps.Length }).Concat(pps).ToArray();

            // The extradata goes in through AVCodecParameters, whose leading fields lie where the
            // 7.1 binding expects them in Debian's 5.1 as well; AVCodecContext's do not.
            AVCodecParameters* par = ffmpeg.avcodec_parameters_alloc();
            par->codec_type = AVMediaType.AVMEDIA_TYPE_VIDEO;
            par->codec_id = AVCodecID.AV_CODEC_ID_H264;
            // Extradata needs FFmpeg's input padding after it; av_mallocz zeroes the whole block.
            par->extradata = (byte*)ffmpeg.av_mallocz((ulong)(avcc.Length + ffmpeg.AV_INPUT_BUFFER_PADDING_SIZE));
            Marshal.Copy(avcc, 0, (IntPtr)par->extradata, avcc.Length);
            par->extradata_size = avcc.Length;
            AVCodecContext* ctx = ffmpeg.avcodec_alloc_context3(ffmpeg.avcodec_find_decoder(AVCodecID.AV_CODEC_ID_H264));
            Assert.Equal(0, ffmpeg.avcodec_parameters_to_context(ctx, par));
            // avcodec_parameters_to_context copies the extradata, so the parameters can be freed
            // straight away.
            ffmpeg.avcodec_parameters_free(&par);
            AVPacket* pkt = ffmpeg.av_packet_alloc();
            AVPacket* outPkt = ffmpeg.av_packet_alloc();
            try
            {
                using (var bsf = new H264AnnexBBitstreamFilter())
                {
                    bsf.InitFromContext(ctx);
                    Assert.True(bsf.IsReady);

                    // A 4-byte big-endian length before the IDR slice matches the length size the
                    // avcC record declares.
                    byte[] lengthPrefixed = new byte[] { (byte)(idr.Length >> 24), (byte)(idr.Length >> 16), (byte)(idr.Length >> 8), (byte)idr.Length }.Concat(idr).ToArray();
                    ffmpeg.av_new_packet(pkt, lengthPrefixed.Length);
                    Marshal.Copy(lengthPrefixed, 0, (IntPtr)pkt->data, lengthPrefixed.Length);
                    pkt->flags = ffmpeg.AV_PKT_FLAG_KEY;

                    Assert.Equal(0, bsf.Send(pkt));
                    Assert.Equal(0, bsf.Receive(outPkt));
                    byte[] annexB = new Span<byte>(outPkt->data, outPkt->size).ToArray();

                    // A key frame gets the parameter sets from the extradata in front of it.
                    List<byte[]> outNals = SplitAnnexB(annexB);
                    Assert.Equal(new byte[] { 0, 0, 0, 1 }, annexB.Take(4));
                    Assert.Contains(outNals, n => n.SequenceEqual(sps));
                    Assert.Equal(idr, outNals.Last());
                }
            }
            finally
            {
                // Freed in finally so a failed assertion still releases both packets and the
                // context.
                ffmpeg.av_packet_free(&pkt);
                ffmpeg.av_packet_free(&outPkt);
                ffmpeg.avcodec_free_context(&ctx);
            }
        }

        private static List<byte[]> SplitAnnexB(byte[] data)
        {
            var starts = new List<int>();
            for (int i = 0; i + 3 <= data.Length; i++)
            {
                // On a 00 00 01 match the NAL start is the byte after it, and i skips past the
                // match.
                if (data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 1)
                {
                    starts.Add(i + 3);
                    i += 2;
                }
            }
            var nals = new List<byte[]>();
            for (int k = 0; k < starts.Count; k++)
            {
                // For AB 00 00 00 01 67, the earlier NAL first ends at the 00 00 01, then drops
                // the extra 00 before it, ending at AB.
                int end = k + 1 < starts.Count ? starts[k + 1] - 3 : data.Length;
                // A four-byte start code leaves one more zero before the next NAL.
                while (k + 1 < starts.Count && end > starts[k] && data[end - 1] == 0) end--;
                nals.Add(data.Skip(starts[k]).Take(end - starts[k]).ToArray());
            }
            return nals;
        }
    }
}
