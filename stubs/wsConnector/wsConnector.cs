// Stand-in for wsConnector, the COM interop assembly of the OCR engine that OCR.cs calls; that engine
// can't be had here. It holds only the members OCR.cs calls and hands recognition on to Debian's
// tesseract-ocr: every word comes from tesseract reading the file.
using System;
using System.Diagnostics;
using System.IO;

namespace wsConnector
{
	public interface csConnector
	{
		string Init(string filePath, short lang);
		string GetNext(ref double left, ref double right, ref double top, ref double bottom);
	}

	public class csConnectorClass : csConnector
	{
		string mPath;
		string mLang;
		string[] mRows;
		int mRow;

		/// <summary>
		/// Takes the image and the language code that OCR.OCRIt produces. Returns "OK" or a message.
		/// </summary>
		public string Init(string filePath, short lang)
		{
			// WritePage builds a Windows-style path; tesseract wants '/'.
			mPath = filePath.Replace('\\', '/');
			if(!File.Exists(mPath))
				return "File '"+filePath+"' not found!";
			switch(lang)
			{
				case 2052: mLang = "chi_sim"; break;
				case 1028: mLang = "chi_tra"; break;
				case 5: mLang = "ces"; break;
				case 6: mLang = "dan"; break;
				case 7: mLang = "deu"; break;
				case 8: mLang = "ell"; break;
				case 9: mLang = "eng"; break;
				case 10: mLang = "spa"; break;
				case 11: mLang = "fin"; break;
				case 12: mLang = "fra"; break;
				case 14: mLang = "hun"; break;
				case 16: mLang = "ita"; break;
				case 17: mLang = "jpn"; break;
				case 18: mLang = "kor"; break;
				case 19: mLang = "nld"; break;
				case 20: mLang = "nor"; break;
				case 21: mLang = "pol"; break;
				case 22: mLang = "por"; break;
				case 25: mLang = "rus"; break;
				case 29: mLang = "swe"; break;
				case 31: mLang = "tur"; break;
				default: return "Language "+lang+" is not supported!";
			}
			mRows = null;
			return "OK";
		}

		/// <summary>
		/// Returns the next word with its box in image pixels, "@NONE@" for a word with no text,
		/// "@END@" after the last and "@ERROR@" followed by tesseract's message when it fails.
		/// </summary>
		public string GetNext(ref double left, ref double right, ref double top, ref double bottom)
		{
			if(mRows == null)
			{
				ProcessStartInfo psi = new ProcessStartInfo("tesseract", "\""+mPath+"\" stdout -l "+mLang+" tsv");
				psi.UseShellExecute = false;
				psi.RedirectStandardOutput = true;
				psi.RedirectStandardError = true;
				string output, error;
				try
				{
					using(Process p = Process.Start(psi))
					{
						output = p.StandardOutput.ReadToEnd();
						error = p.StandardError.ReadToEnd();
						p.WaitForExit();
						if(p.ExitCode != 0)
							return "@ERROR@"+error.Trim();
					}
				}
				catch(Exception ex)
				{
					return "@ERROR@"+ex.Message;
				}
				mRows = output.Split('\n');
				mRow = 1; // row 0 holds the column names
			}
			// Columns: level, page, block, paragraph, line, word, left, top, width, height, conf, text.
			for(; mRow < mRows.Length; ++mRow)
			{
				string[] col = mRows[mRow].TrimEnd('\r').Split('\t');
				if(col.Length < 12 || col[0] != "5")
					continue;
				++mRow;
				left = double.Parse(col[6]);
				top = double.Parse(col[7]);
				right = left + double.Parse(col[8]);
				bottom = top + double.Parse(col[9]);
				if(col[11].Trim() == "")
					return "@NONE@";
				return col[11];
			}
			return "@END@";
		}
	}
}
