/* Replacement for the native OggVorbis.dll, which is not here: the ten functions that
 * LibWrapOggVorbis and LibWrapOggVorbisEncoder declare, handing on to libvorbis, libvorbisenc and
 * libogg. The encoder calls carry no format, so this one fixes it: 16-bit mono PCM at 44100 Hz.
 * Buffers handed out are malloc'd, as the callers free them with Marshal.FreeCoTaskMem (free on Mono). */
#include <math.h>
#include <stdlib.h>
#include <string.h>
#include <vorbis/vorbisenc.h>

typedef struct {
	ogg_sync_state oy;
	ogg_stream_state os;
	vorbis_info vi;
	vorbis_comment vc;
	vorbis_dsp_state vd;
	vorbis_block vb;
	int headers; /* Vorbis headers read so far: audio packets follow the third */
	int eos;
} Decoder;

typedef struct {
	ogg_stream_state os;
	vorbis_info vi;
	vorbis_comment vc;
	vorbis_dsp_state vd;
	vorbis_block vb;
	unsigned char *out; /* Ogg pages not yet handed out */
	int length;
} Encoder;

void OggVorbisClose(Decoder *h)
{
	if (h->headers == 3) {
		vorbis_block_clear(&h->vb);
		vorbis_dsp_clear(&h->vd);
	}
	vorbis_comment_clear(&h->vc);
	vorbis_info_clear(&h->vi);
	ogg_stream_clear(&h->os);
	ogg_sync_clear(&h->oy);
	free(h);
}

int OggVorbisAddData(Decoder *h, const unsigned char *data, int length)
{
	memcpy(ogg_sync_buffer(&h->oy, length), data, length);
	ogg_sync_wrote(&h->oy, length);
	return length;
}

/* Accepts the block when it starts with the first page of a Vorbis stream; the other headers
 * are read, with the audio, as the data comes in. */
Decoder *OggVorbisOpen(const unsigned char *data, int size)
{
	Decoder *h = calloc(1, sizeof *h);
	ogg_page og;
	ogg_packet op;

	ogg_sync_init(&h->oy);
	vorbis_info_init(&h->vi);
	vorbis_comment_init(&h->vc);
	OggVorbisAddData(h, data, size);
	if (ogg_sync_pageout(&h->oy, &og) == 1) {
		ogg_stream_init(&h->os, ogg_page_serialno(&og));
		ogg_stream_pagein(&h->os, &og);
		if (ogg_stream_packetout(&h->os, &op) == 1 && vorbis_synthesis_headerin(&h->vi, &h->vc, &op) == 0) {
			h->headers = 1;
			return h;
		}
	}
	OggVorbisClose(h);
	return NULL;
}

int OggVorbisEOS(Decoder *h)
{
	return h->eos;
}

int OggVorbisDecodeData(Decoder *h, short **samples)
{
	ogg_page og;
	ogg_packet op;
	float **pcm;
	int n, i, r;

	*samples = NULL;
	for (;;) {
		if (h->headers == 3 && (n = vorbis_synthesis_pcmout(&h->vd, &pcm)) > 0) {
			short *out = malloc(sizeof(short) * n * h->vi.channels);
			for (i = 0; i < n * h->vi.channels; i++) {
				long v = lrintf(pcm[i % h->vi.channels][i / h->vi.channels] * 32768.f);
				out[i] = v > 32767 ? 32767 : v < -32768 ? -32768 : v;
			}
			vorbis_synthesis_read(&h->vd, n);
			*samples = out;
			return n * h->vi.channels;
		}
		if ((r = ogg_stream_packetout(&h->os, &op)) != 0) {
			if (r < 0) {
				continue; /* a gap in the stream */
			}
			if (h->headers < 3) {
				if (vorbis_synthesis_headerin(&h->vi, &h->vc, &op) == 0 && ++h->headers == 3) {
					vorbis_synthesis_init(&h->vd, &h->vi);
					vorbis_block_init(&h->vd, &h->vb);
				}
			} else if (vorbis_synthesis(&h->vb, &op) == 0) {
				vorbis_synthesis_blockin(&h->vd, &h->vb);
			}
		} else if (ogg_sync_pageout(&h->oy, &og) == 1) {
			if (ogg_stream_pagein(&h->os, &og) == 0 && ogg_page_eos(&og)) {
				h->eos = 1;
			}
		} else {
			return 0;
		}
	}
}

static void Append(Encoder *h, ogg_page *og)
{
	h->out = realloc(h->out, h->length + og->header_len + og->body_len);
	memcpy(h->out + h->length, og->header, og->header_len);
	memcpy(h->out + h->length + og->header_len, og->body, og->body_len);
	h->length += og->header_len + og->body_len;
}

/* Encodes the blocks that are complete and keeps the pages that fill up. */
static void Drain(Encoder *h)
{
	ogg_packet op;
	ogg_page og;

	while (vorbis_analysis_blockout(&h->vd, &h->vb) == 1) {
		vorbis_analysis(&h->vb, NULL);
		vorbis_bitrate_addblock(&h->vb);
		while (vorbis_bitrate_flushpacket(&h->vd, &op)) {
			ogg_stream_packetin(&h->os, &op);
			while (ogg_stream_pageout(&h->os, &og)) {
				Append(h, &og);
			}
		}
	}
}

Encoder *OggVorbisEncoderOpen(void)
{
	Encoder *h = calloc(1, sizeof *h);
	ogg_packet id, comment, code;
	ogg_page og;

	vorbis_info_init(&h->vi);
	if (vorbis_encode_init_vbr(&h->vi, 1, 44100, 0.4f) != 0) {
		vorbis_info_clear(&h->vi);
		free(h);
		return NULL;
	}
	vorbis_comment_init(&h->vc);
	vorbis_analysis_init(&h->vd, &h->vi);
	vorbis_block_init(&h->vd, &h->vb);
	ogg_stream_init(&h->os, rand());
	vorbis_analysis_headerout(&h->vd, &h->vc, &id, &comment, &code);
	ogg_stream_packetin(&h->os, &id);
	ogg_stream_packetin(&h->os, &comment);
	ogg_stream_packetin(&h->os, &code);
	while (ogg_stream_flush(&h->os, &og)) {
		Append(h, &og);
	}
	return h;
}

int OggVorbisEncoderAddData(Encoder *h, const short *samples, int length)
{
	float **buffer;
	int i;

	if (length <= 0) {
		return 0; /* writing no samples would end the stream */
	}
	buffer = vorbis_analysis_buffer(&h->vd, length);
	for (i = 0; i < length; i++) {
		buffer[0][i] = samples[i] / 32768.f;
	}
	vorbis_analysis_wrote(&h->vd, length);
	Drain(h);
	return length;
}

int OggVorbisEncoderData(Encoder *h, unsigned char **bytes)
{
	int length = h->length;

	*bytes = h->out;
	h->out = NULL;
	h->length = 0;
	return length;
}

/* Ends the stream: the last page, marked end-of-stream, is ready for OggVorbisEncoderData. */
void OggVorbisEncoderFlush(Encoder *h)
{
	vorbis_analysis_wrote(&h->vd, 0);
	Drain(h);
}

void OggVorbisEncoderClose(Encoder *h)
{
	ogg_stream_clear(&h->os);
	vorbis_block_clear(&h->vb);
	vorbis_dsp_clear(&h->vd);
	vorbis_comment_clear(&h->vc);
	vorbis_info_clear(&h->vi);
	free(h->out);
	free(h);
}
