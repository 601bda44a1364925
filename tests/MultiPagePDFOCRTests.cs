/*
 * Tests MultiPagePDFOCR end to end. Each test draws PNG or JPG pages with known text, writes them
 * through BeginWrite, WritePage and EndWrite in that order, then reopens the PDF with iTextSharp
 * and searches each page's raw content stream for image placement (cm), image drawing (Do) and
 * text (Tj). The expected words hold only if tesseract, reached through the connector, reads the
 * drawn text exactly. One test calls OCR.OCRIt directly to check word order, boxes and a rejected
 * language.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using iTextSharp.text.pdf;
using Xunit;

namespace GarraLix
{
	// One class, so xunit runs the tests one at a time (Mono can fail when two threads first touch iTextSharp).
	public class MultiPagePDFOCRTests
	{
		/// <summary>
		/// All tests share this folder, and each writes its own file names, so a run overwrites the
		/// previous run's output.
		/// </summary>
		string mDir = Path.Combine(Path.GetTempPath(), "garralix-tests");

		public MultiPagePDFOCRTests()
		{
			Directory.CreateDirectory(mDir);
		}

		// A white PNG page with one line of text that tesseract reads back exactly.
		string Page(string name, string text)
		{
			string path = Path.Combine(mDir, name+".png");
			using(Bitmap b = new Bitmap(900, 300))
			using(Graphics g = Graphics.FromImage(b))
			{
				g.Clear(Color.White);
				g.DrawString(text, new System.Drawing.Font("DejaVu Sans", 36), Brushes.Black, 20, 40);
				b.Save(path, ImageFormat.Png);
			}
			return path;
		}

		// The page as a JPG with its resolutions set in the JFIF header (libgdiplus saves none).
		string Jpg(string png, int dpiX, int dpiY)
		{
			MemoryStream ms = new MemoryStream();
			using(Bitmap b = new Bitmap(png))
				b.Save(ms, ImageFormat.Jpeg);
			byte[] jpg = ms.ToArray();
			// Going by the JFIF layout, byte 13 is the density unit, where 1 means dots per inch,
			// and bytes 14 to 17 hold the X and Y densities high byte first. This relies on the
			// encoder writing its JFIF segment straight after the start marker.
			jpg[13] = 1;
			jpg[14] = (byte)(dpiX>>8); jpg[15] = (byte)dpiX;
			jpg[16] = (byte)(dpiY>>8); jpg[17] = (byte)dpiY;
			string path = Path.ChangeExtension(png, ".jpg");
			File.WriteAllBytes(path, jpg);
			return path;
		}

		static float Number(Match m, int group)
		{
			return float.Parse(m.Groups[group].Value, CultureInfo.InvariantCulture);
		}

		static string Content(PdfReader reader, int page)
		{
			// Code page 1252 maps each byte to one character, so operators and ASCII words in the
			// stream can be matched as text.
			return Encoding.GetEncoding(1252).GetString(reader.GetPageContent(page));
		}

		[Fact]
		public void SearchablePdfHasWordsAndNoticeOnEveryPage()
		{
			string pdf = Path.Combine(mDir, "searchable.pdf");
			MultiPagePDFOCR w = new MultiPagePDFOCR(pdf, OCR.LorlevoLanguage.wl_ENGLISH, "TRIAL NOTICE", true);
			Assert.Equal("OK", w.BeginWrite());
			Assert.Equal("OK", w.WritePage(Page("p1", "Quick brown fox")));
			// 300x150 dpi: narrower than the page, so right-aligned, and not square.
			string fax = Jpg(Page("p2", "Lazy sleeping dog"), 300, 150);
			Assert.Equal("OK", w.WritePage(fax));
			// 100x50 dpi: 9x6 inches, so shrunk to the page width.
			Assert.Equal("OK", w.WritePage(Jpg(Page("p6", "Quick brown fox"), 100, 50)));
			Assert.Equal("OK", w.EndWrite());
			PdfReader reader = new PdfReader(pdf);
			Assert.Equal(3, reader.NumberOfPages);
			// The hidden word starts where the pictured one does.
			ArrayList words = new ArrayList();
			Assert.Equal("OK", OCR.OCRIt(fax, words, OCR.LorlevoLanguage.wl_ENGLISH));
			// Group 1 is the image's width in points and group 2 its left offset. At 300 dpi the
			// 900 pixels span 3 inches, which is 216 points.
			Match image = Regex.Match(Content(reader, 2), @"([\d.]+) 0 0 [\d.]+ ([\d.]+) [\d.]+ cm");
			Match word = Regex.Match(Content(reader, 2), @"1 0 0 1 ([\d.]+) [\d.]+ Tm\s*\(sleeping\)Tj");
			// A word's pixel Left scales by width/900 from the image's left edge. For example,
			// Left 300 gives 300*216/900 = 72 points past the offset, within half a point.
			Assert.Equal(Number(image, 2)+((OCRWord) words[1]).Left*Number(image, 1)/900, Number(word, 1), 0.5);
			// The shrunk image keeps its 9:6 shape.
			image = Regex.Match(Content(reader, 3), @"([\d.]+) 0 0 ([\d.]+) [\d.-]+ [\d.]+ cm");
			// 900/100 by 300/50 gives 9 by 6 inches, so width/height stays 1.5 after shrinking.
			Assert.Equal(1.5, Number(image, 1)/Number(image, 2), 0.01);
			Assert.Contains("(Quick)Tj", Content(reader, 1));
			Assert.Contains("(fox)Tj", Content(reader, 1));
			Assert.Contains("(sleeping)Tj", Content(reader, 2));
			Assert.Contains("TRIAL NOTICE", Content(reader, 1));
			Assert.Contains("TRIAL NOTICE", Content(reader, 2));
			reader.Close();
		}

		[Fact]
		public void ImageOnlyPdfHasNoTextAndReportsMissingImage()
		{
			string pdf = Path.Combine(mDir, "imageonly.pdf");
			MultiPagePDFOCR w = new MultiPagePDFOCR(pdf, OCR.LorlevoLanguage.wl_ENGLISH, " ", false);
			Assert.Equal("OK", w.BeginWrite());
			// The missing file's page is not added, which is why only one page is counted below.
			Assert.StartsWith("8", w.WritePage(Path.Combine(mDir, "missing.png")));
			Assert.Equal("OK", w.WritePage(Page("p3", "Quick brown fox")));
			Assert.Equal("OK", w.EndWrite());
			PdfReader reader = new PdfReader(pdf);
			Assert.Equal(1, reader.NumberOfPages);
			// Without OCR no text-showing operator is expected, even with a one-space notice; the
			// image is drawn by Do.
			Assert.DoesNotContain("Tj", Content(reader, 1));
			Assert.Contains("Do", Content(reader, 1));
			reader.Close();
		}

		[Fact]
		public void OcrFailureStillAddsThePage()
		{
			string pdf = Path.Combine(mDir, "ocrerror.pdf");
			// German: Debian's tesseract-ocr-eng alone has no data for it.
			MultiPagePDFOCR w = new MultiPagePDFOCR(pdf, OCR.LorlevoLanguage.wl_GERMAN, "", true);
			Assert.Equal("OK", w.BeginWrite());
			// The page is still written when recognition fails, as the single page below shows.
			Assert.StartsWith("OCRERROR", w.WritePage(Page("p4", "Quick brown fox")));
			Assert.Equal("OK", w.EndWrite());
			PdfReader reader = new PdfReader(pdf);
			Assert.Equal(1, reader.NumberOfPages);
			reader.Close();
		}

		[Fact]
		public void EndWriteWithNoPageMakesAReadablePdf()
		{
			string pdf = Path.Combine(mDir, "nopage.pdf");
			MultiPagePDFOCR w = new MultiPagePDFOCR(pdf, OCR.LorlevoLanguage.wl_ENGLISH, "", false);
			Assert.Equal("OK", w.BeginWrite());
			Assert.Equal("OK", w.EndWrite());
			PdfReader reader = new PdfReader(pdf);
			Assert.Equal(1, reader.NumberOfPages);
			// Even with no pages, EndWrite leaves one page that shows "ABC".
			Assert.Contains("(ABC)Tj", Content(reader, 1));
			reader.Close();
		}

		[Fact]
		public void OCRItReadsWordsInOrderWithBoxesInsideTheImage()
		{
			string img = Page("p5", "Quick brown fox");
			ArrayList words = new ArrayList();
			Assert.Equal("OK", OCR.OCRIt(img, words, OCR.LorlevoLanguage.wl_ENGLISH));
			Assert.Equal(3, words.Count);
			string[] expected = {"Quick", "brown", "fox"};
			for(int i=0;i<3;++i)
			{
				OCRWord word = (OCRWord) words[i];
				Assert.Equal(expected[i], word.Text);
				Assert.True(0 <= word.Left && word.Left < word.Right && word.Right <= 900);
				Assert.True(0 <= word.Top && word.Top < word.Bottom && word.Bottom <= 300);
			}
			ArrayList none = new ArrayList();
			// No language maps to -1, so OCRIt must fail and leave the list untouched.
			Assert.NotEqual("OK", OCR.OCRIt(img, none, (short)-1));
			Assert.Empty(none);
		}
	}
}
