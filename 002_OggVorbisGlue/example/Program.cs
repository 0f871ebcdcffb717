using System;
using System.IO;

namespace ZalriDor.OggVorbisGlue.Example{
/// <summary>
/// OggVorbisExample input output: decodes an Ogg Vorbis input to 16-bit PCM, or encodes any other
/// input, read as raw 16-bit mono 44.1 kHz PCM, to Ogg Vorbis.
/// </summary>
public class Program{
	private const int BLOCK_SAMPLES = 4096;

	public static int Main(string[] args){
		MemoryStream input = new MemoryStream(File.ReadAllBytes(args[0]));
		using(FileStream output = File.Create(args[1])){
			if(OggVorbisHandler.IsOgg(input)){
				OggVorbisHandler.DecodeStream(input).WriteTo(output);
				return(0);
			}
			OggVorbisEncoder encoder = new OggVorbisEncoder();
			if(!encoder.Initialize()){
				Console.Error.WriteLine("The encoder did not open.");
				return(1);
			}
			byte[] pcm = input.ToArray();
			short[] block = new short[BLOCK_SAMPLES];
			for(int offset = 0; offset < pcm.Length - 1; offset += BLOCK_SAMPLES * 2){
				int samples = Math.Min(BLOCK_SAMPLES, (pcm.Length - offset) / 2);
				Buffer.BlockCopy(pcm, offset, block, 0, samples * 2);
				encoder.AddData(block, samples);
				Write(output, encoder.GetData());
			}
			encoder.Done();
			Write(output, encoder.GetData());
			encoder.Close();
		}
		return(0);
	}
	private static void Write(Stream output, byte[] data){
		if(data != null){
			output.Write(data, 0, data.Length);
		}
	}
}
}
