/*
 * Turns an in-memory Ogg Vorbis stream into raw 16-bit PCM bytes through the native decoder. IsOgg
 * compares the first four bytes with a fixed signature. DecodeStream opens a decoder on the first
 * 4096-byte block. It then alternates between draining decoded samples and feeding further blocks
 * until the decoder reports end of stream or the input runs out. Each decoded batch goes through
 * CvtToByte and is appended to the result.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace ZalriDor.OggVorbisGlue{
public class OggVorbisHandler{
	private const int FRAME_SIZE = 4096;

	public OggVorbisHandler(){
	}

	public static bool IsOgg(MemoryStream inData){
		bool result = false;

		// Rewinds first. Afterwards the position rests just after the last byte read, since the
		// checks stop at the first mismatch.
		inData.Seek(0, SeekOrigin.Begin);

		if(79 == inData.ReadByte() &&
			103 == inData.ReadByte() &&
			103 == inData.ReadByte() &&
			83 == inData.ReadByte()){
			result = true;
		}
		return(result);
	}
	public static MemoryStream DecodeStream(MemoryStream inData){
		byte[] temp = new byte[FRAME_SIZE];
		MemoryStream result = new MemoryStream();
		IntPtr pdata;

		inData.Seek(0, SeekOrigin.Begin);
		int readBytes = inData.Read(temp, 0, FRAME_SIZE);
		// If the open returns a zero handle, an empty stream is returned.
		IntPtr oggHandle = LibWrapOggVorbis.OggVorbisOpen(temp, readBytes);
		if(oggHandle != IntPtr.Zero){
			bool eof = false;
			while(false == LibWrapOggVorbis.OggVorbisEOS(oggHandle) && !eof){
				int samples = LibWrapOggVorbis.OggVorbisDecodeData(
					oggHandle,
					out pdata);
				// Each batch sits in a native buffer that is freed right after copying. A count of
				// zero or less ends the loop.
				while(samples > 0){
					short[] shortSamples = new short[samples];
					Marshal.Copy(pdata, shortSamples, 0, samples);
					Marshal.FreeCoTaskMem(pdata);

					byte[] bytesData = CvtToByte(shortSamples, samples);
					result.Write(bytesData, 0, bytesData.Length);
					samples=LibWrapOggVorbis.OggVorbisDecodeData(
						oggHandle,
						out pdata);
				}
				if(!eof){
					readBytes = inData.Read(temp, 0, FRAME_SIZE);
					if(readBytes == 0){
						eof = true;
					}else{
						// The decoder may accept only part of the block. The accepted prefix is
						// shifted out of temp. If nothing is accepted, seeking back returns the
						// unread bytes to the input, and the next outer pass rereads them after
						// draining samples. For example, if 4096 bytes are read and 1000 accepted,
						// 3096 remain at the front of temp.
						while(readBytes > 0){
							int readLength = LibWrapOggVorbis.OggVorbisAddData(
								oggHandle,
								temp,
								readBytes);
							if(0 == readLength){
								inData.Seek(-readBytes, SeekOrigin.Current);
								break;
							}else{
								for(int cnt=0;cnt<(FRAME_SIZE - readLength);cnt++){
									temp[cnt] = temp[cnt + readLength];
								}
								readBytes -= readLength;
							}
						}
					}
				}
			}
			// Drains samples still buffered once the end of stream is reported or the input runs out.
			int lastSamples = LibWrapOggVorbis.OggVorbisDecodeData(
				oggHandle,
				out pdata);
			while(lastSamples > 0){
				short[] shortSamples = new short[lastSamples];
				Marshal.Copy(pdata, shortSamples, 0, lastSamples);
				Marshal.FreeCoTaskMem(pdata);

				byte[] bytesData = CvtToByte(shortSamples, lastSamples);
				result.Write(bytesData, 0, bytesData.Length);
				lastSamples=LibWrapOggVorbis.OggVorbisDecodeData(
					oggHandle,
					out pdata);
			}
			LibWrapOggVorbis.OggVorbisClose(oggHandle);
		}
		return(result);
	}
	private static byte[] CvtToByte(short[] buffer, int samples){
		// Each short becomes two bytes in BitConverter's machine byte order, so 3 samples give 6
		// bytes.
		byte[] result = new byte[samples * 2];
		int offset = 0;
		for(int cnt=0;cnt<samples;cnt++){
			byte[] bytes = BitConverter.GetBytes(buffer[cnt]);
			result[offset] = bytes[0];
			offset++;
			result[offset] = bytes[1];
			offset++;
		}
		return(result);
	}
}
}
