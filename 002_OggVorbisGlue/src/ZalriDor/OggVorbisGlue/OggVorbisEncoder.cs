/*
 * Wraps one native encoder handle. Initialize must run first, because the constructor leaves the
 * handle zero. After that, AddData feeds 16-bit samples, GetData copies out encoded bytes, Done
 * flushes and Close releases the handle.
 */
using System;
using System.Runtime.InteropServices;

namespace ZalriDor.OggVorbisGlue{
public class OggVorbisEncoder{
	private IntPtr _oggHandle;

	// constructors

	public OggVorbisEncoder(){
		this._oggHandle = IntPtr.Zero;
	}
	// operations

	public bool Initialize(){
		this._oggHandle =
			LibWrapOggVorbisEncoder.OggVorbisEncoderOpen();
		// False means the native open returned a zero handle.
		return(this._oggHandle != IntPtr.Zero);
	}
	public void Close(){
		if(this._oggHandle != IntPtr.Zero){
			LibWrapOggVorbisEncoder.OggVorbisEncoderClose(
				this._oggHandle);
		}
	}
	public int AddData(short[] pData, int sampleLength){
		return(LibWrapOggVorbisEncoder.OggVorbisEncoderAddData(
			this._oggHandle,
			pData,
			sampleLength));
	}
	public byte[] GetData(){
		byte[] data = null;
		IntPtr pdata;

		int dataLength = LibWrapOggVorbisEncoder.OggVorbisEncoderData(
			this._oggHandle,
			out pdata);

		// Returns null when no encoded bytes are ready. Otherwise the bytes are copied into a
		// managed array and the native buffer is freed.
		if(0 < dataLength){
			data = new byte[dataLength];
			Marshal.Copy(
				pdata,
				data,
				0,
				dataLength);

			Marshal.FreeCoTaskMem(pdata);
		}
		return(data);
	}
	public void Done(){
		LibWrapOggVorbisEncoder.OggVorbisEncoderFlush(
			this._oggHandle);
	}
}
}
