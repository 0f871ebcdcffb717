/*
 * Tests the glue library both ways. A helper encodes PCM through the encoder's Initialize,
 * AddData, GetData, Done and Close sequence. The tests check the page layout of the result and
 * that DecodeStream turns it back into PCM of the same length and pitch. IsOgg is checked on a
 * stream's first bytes, and DecodeStream on bytes that hold no page and on a stream cut short.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;
using ZalriDor.OggVorbisGlue;

namespace ZalriDor.Tests
{
    /// <summary>Runs the glue library on the native replacement from stubs/OggVorbis.</summary>
    public class OggVorbisTests
    {
        const int Rate = 44100;

        /// <summary>Two seconds of a 440 Hz sine, 16-bit mono.</summary>
        static readonly short[] Sine = Enumerable.Range(0, 2 * Rate).Select(i => (short)(10000 * Math.Sin(2 * Math.PI * 440 * i / Rate))).ToArray();

        static byte[] Encode(short[] pcm)
        {
            OggVorbisEncoder encoder = new OggVorbisEncoder();
            Assert.True(encoder.Initialize());
            MemoryStream ogg = new MemoryStream();
            // Feeds blocks of 4096 samples with a shorter last block: 88200 samples give 21 full
            // blocks and one of 2184. GetData may return null while the encoder still holds its
            // output.
            for (int offset = 0; offset < pcm.Length; offset += 4096)
            {
                int samples = Math.Min(4096, pcm.Length - offset);
                Assert.Equal(samples, encoder.AddData(pcm.Skip(offset).Take(samples).ToArray(), samples));
                byte[] data = encoder.GetData();
                if (data != null)
                {
                    ogg.Write(data, 0, data.Length);
                }
            }
            encoder.Done();
            // After Done, one GetData call returns the rest of the stream and a second returns
            // null; last is written without a null check.
            byte[] last = encoder.GetData();
            Assert.Null(encoder.GetData());
            encoder.Close();
            ogg.Write(last, 0, last.Length);
            return ogg.ToArray();
        }

        /// <summary>
        /// Only the full four bytes OggS count, so the three-byte "Ogg" is rejected.
        /// </summary>
        [Theory]
        [InlineData("OggS\0\u0002", true)]
        [InlineData("RIFF\0\u0002", false)]
        [InlineData("Ogg", false)]
        public void IsOggLooksForTheOggSCapture(string start, bool ogg)
        {
            Assert.Equal(ogg, OggVorbisHandler.IsOgg(new MemoryStream(Encoding.ASCII.GetBytes(start))));
        }

        [Fact]
        public void EncoderWritesHeaderPagesFirstAndEndsTheStream()
        {
            byte[] ogg = Encode(Sine);
            Assert.Equal("OggS", Encoding.ASCII.GetString(ogg, 0, 4));
            // Offset 28 follows the 27-byte page header and a one-entry segment table, so the
            // first packet must be the identification header: type 1, then "vorbis".
            Assert.Equal("\u0001vorbis", Encoding.ASCII.GetString(ogg, 28, 7));
            int lastPage = Encoding.ASCII.GetString(ogg).LastIndexOf("OggS");
            // Byte 5 of a page header holds the header type flags, and the flag with value 4 marks
            // the end of the stream.
            Assert.Equal(4, ogg[lastPage + 5] & 4);
        }

        [Fact]
        public void DecodeStreamGivesBackTheEncodedSine()
        {
            byte[] ogg = Encode(Sine);
            Assert.True(ogg.Length > 4096);
            byte[] pcm = OggVorbisHandler.DecodeStream(new MemoryStream(ogg)).ToArray();
            // Two bytes a sample, so 88200 samples give 176400 bytes.
            Assert.Equal(Sine.Length * 2, pcm.Length);
            short[] samples = new short[Sine.Length];
            Buffer.BlockCopy(pcm, 0, samples, 0, pcm.Length);
            int crossings = Enumerable.Range(1, samples.Length - 1).Count(i => (samples[i - 1] < 0) != (samples[i] < 0));
            // A sine crosses zero twice a cycle, so two seconds at 440 Hz give about 1760
            // crossings; 5 percent either way allows for coding loss.
            Assert.InRange(crossings, 4 * 440 * 0.95, 4 * 440 * 1.05);

            // A stream cut short in its last page gives the samples of the pages before it, and returns.
            byte[] longer = Encode(Sine.Concat(Sine).ToArray());
            // Runs on a task with a 30-second limit so that a decoder stuck on the cut page fails
            // the test instead of hanging it.
            Task<MemoryStream> cut = Task.Run(() => OggVorbisHandler.DecodeStream(new MemoryStream(longer, 0, longer.Length - 1)));
            Assert.True(cut.Wait(30000));
            // Four seconds cut by one byte must give some samples, but fewer bytes than the full
            // 352800.
            Assert.InRange(cut.Result.Length, 1, pcm.Length * 2 - 1);
        }

        [Fact]
        public void DecodeStreamOfOtherBytesIsEmpty()
        {
            // A stream that starts with OggS but has no valid page gives an empty result, not an
            // exception.
            Assert.Equal(0, OggVorbisHandler.DecodeStream(new MemoryStream(Encoding.ASCII.GetBytes("OggS but no page"))).Length);
        }
    }
}
