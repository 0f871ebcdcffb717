/*
 * Declares the encoder entry points of OggVorbis.dll: open a handle, add 16-bit samples, fetch
 * encoded bytes, flush at the end and close.
 */
using System;
using System.Runtime.InteropServices;

public class LibWrapOggVorbisEncoder{
	[DllImport("OggVorbis.dll")]
	public static extern IntPtr OggVorbisEncoderOpen();
	[DllImport("OggVorbis.dll")]
	public static extern void OggVorbisEncoderClose(
		IntPtr oggHandle);
	[DllImport("OggVorbis.dll")]
	public static extern int OggVorbisEncoderAddData(
		IntPtr oggHandle,
		short[] pData,
		int dataLength);
	/// <summary>
	/// Returns an encoded byte count and a native buffer that the caller frees.
	/// </summary>
	[DllImport("OggVorbis.dll")]
	public static extern int OggVorbisEncoderData(
		IntPtr oggHandle,
		out IntPtr samples);
	[DllImport("OggVorbis.dll")]
	public static extern void OggVorbisEncoderFlush(
		IntPtr oggHandle);
}
