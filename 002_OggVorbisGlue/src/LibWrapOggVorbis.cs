/*
 * Declares the decoder entry points of OggVorbis.dll: a handle is opened from initial bytes, fed
 * more bytes, drained of decoded samples, tested for end of stream and closed.
 */
using System;
using System.Runtime.InteropServices;

public class LibWrapOggVorbis{
	[DllImport("OggVorbis.dll")]
	public static extern IntPtr OggVorbisOpen(
		byte[] data,
		int size);
	[DllImport("OggVorbis.dll")]
	public static extern void OggVorbisClose(
		IntPtr oggHandle);
	[DllImport("OggVorbis.dll")]
	public static extern bool OggVorbisEOS(
		IntPtr oggHandle);
	[DllImport("OggVorbis.dll")]
	public static extern int OggVorbisAddData(
		IntPtr oggHandle,
		byte[] pData,
		int dataLength);
	/// <summary>
	/// Returns a sample count and a native buffer that callers free with Marshal.FreeCoTaskMem.
	/// </summary>
	[DllImport("OggVorbis.dll")]
	public static extern int OggVorbisDecodeData(
		IntPtr oggHandle,
		out IntPtr samples);
}
