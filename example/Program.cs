using System;

namespace GarraLix
{
	/// <summary>
	/// Example.exe OUTPUT.pdf LANGUAGE OCR NOTICE IMAGE...
	/// LANGUAGE is an OCR.LorlevoLanguage name, OCR is true or false, NOTICE is the trial notice ("" for none).
	/// </summary>
	class Program
	{
		static void Main(string[] args)
		{
			OCR.LorlevoLanguage lang = (OCR.LorlevoLanguage) Enum.Parse(typeof(OCR.LorlevoLanguage), args[1]);
			MultiPagePDFOCR pdf = new MultiPagePDFOCR(args[0], lang, args[3], bool.Parse(args[2]));
			Console.WriteLine("BeginWrite: "+pdf.BeginWrite());
			for(int i=4;i<args.Length;++i)
				Console.WriteLine("WritePage "+args[i]+": "+pdf.WritePage(args[i]));
			Console.WriteLine("EndWrite: "+pdf.EndWrite());
		}
	}
}
