/*
 * Builds a multi-page A4 PDF from image files, one image per page, and can lay recognised OCR
 * words under each picture. A caller constructs the object, calls BeginWrite to create the file
 * and open the document, then calls WritePage once per image, and finally calls EndWrite; the
 * document, writer and file stream fields carry state across those calls. WritePage copies the
 * image into a tmp folder for OCR, scales the picture to fit the page, writes each word in a text
 * layer at a matching size and place, and then draws the image in a second layer. Each method
 * reports its outcome as a string, "OK" on success, and turns most exceptions into their message.
 */
using System;
using System.IO;
using System.Collections;
using System.Drawing;

using iTextSharp.text;
using iTextSharp.text.pdf;

namespace GarraLix
{
public class MultiPagePDFOCR
{
    string mOutputPath;
	Document document;
	PdfWriter writer;
	FileStream mFs;
    OCR.LorlevoLanguage mLang;
	/// <summary>
	/// mTrial is true when the trial text is non-blank. It adds a small header and reserves 3
	/// points at the top of every page.
	/// </summary>
	bool mTrial;
	bool mOCR;
	string mTrialRec;

	public MultiPagePDFOCR(string pdfPath, OCR.LorlevoLanguage lang, string trialRec, bool PerformOCR)
	{
		mOCR = PerformOCR;
		mOutputPath = pdfPath;
		mLang = lang;
		mTrial = (trialRec.Trim()!="");
		mTrialRec = trialRec;
	}

	/// <summary>
	/// Must run before WritePage. Margins are zero, so the usable area is the full A4 page. The
	/// header is attached before Open so it applies from the first page. FileMode.Create truncates
	/// any existing file, and FileShare.None locks it until the stream is closed.
	/// </summary>
	public string BeginWrite()
	{
		try
		{
	    	document = new Document();
			document.SetMargins(0, 0, 0, 0);
	        
			mFs = new FileStream(mOutputPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
			writer = PdfWriter.GetInstance(document, mFs);
			if(mTrial)
			{
			    BaseFont bf1 = BaseFont.CreateFont( BaseFont.HELVETICA, BaseFont.CP1252, false);
			    iTextSharp.text.Font f1 = new iTextSharp.text.Font(bf1);
			    f1.Size = 6;

			    HeaderFooter head = new HeaderFooter(new Phrase(mTrialRec, f1), true);
	            document.ResetHeader();
			    document.Header = head;
			}
	        document.Open();
		}
		catch(Exception ex)
		{
			return ex.Message;
		}
		return "OK";
	}

	/// <summary>
	/// Returns "OK" when the page was added. It returns "OCRERROR" plus a message when recognition
	/// failed but the page was still written without text. It returns an exception message when the
	/// page was not added.
	/// </summary>
	public string WritePage(string imgPath)
	{
		string retVal = "OK";
    	float trialSize;
		Bitmap img=null;
		if(mTrial)
			trialSize = 3f;
		else
			trialSize = 0;
		try
		{
		    string tmpPath = imgPath;
		    int pos = imgPath.LastIndexOf("\\");		    
		    // The copy goes in a tmp subfolder of the image's folder and is named "tmp" plus the
		    // original extension. It is overwritten for every page.
		    tmpPath = tmpPath.Substring(0, pos+1) + "\\tmp\\";
		    try
		    {
		        if(!Directory.Exists(tmpPath))
		            Directory.CreateDirectory(tmpPath);
		    }
		    catch
		    {
		        return "Directory '"+tmpPath+"' can't be created!";
		    }
		    tmpPath += "tmp";
		    pos = imgPath.LastIndexOf(".");
		    tmpPath += imgPath.Substring(pos);
			int i;
			// The copy gets up to five attempts, one second apart, and only an IOException is
			// retried. The fifth failure throws with "8" prefixed, and the outer catch returns
			// that as the message. The OCR and bitmap loops below use the same pattern with "9"
			// and "10".
			for(i=0;i<5;)
			{
				try
				{
					File.Copy(imgPath, tmpPath, true);
					break;
				}
				catch(IOException ex)
				{
					++i;
					if(i==5)
						throw new IOException("8"+ex.Message, ex);
					System.Threading.Thread.Sleep(1000);
				}
			}
		    ArrayList ocrRecs = new ArrayList();
		    string tmpStr = "";
		    if(mOCR)
		    {
		        try
		        {
					// A "9" exception thrown here is caught just below, so retVal becomes
					// "OCRERROR9…" and the page is still built.
					for(i=0;i<5;)
					{
						try
						{
						    tmpStr = GarraLix.OCR.OCRIt(tmpPath, ocrRecs, mLang);
						    if(tmpStr != "" && tmpStr!="OK")
						        retVal="OCRERROR"+tmpStr;
							break;
						}
						catch(IOException ex)
						{
							++i;
							if(i==5)
								throw new IOException("9"+ex.Message, ex);
							System.Threading.Thread.Sleep(1000);
						}
					}
		        }
		        catch(Exception ex)
		        {
		            retVal="OCRERROR"+ex.Message;
		        }
		    }
			for(i=0;i<5;)
			{
				try
				{
					// The bitmap comes from the original path, not from the tmp copy that OCR
					// read.
					img = new Bitmap(imgPath);
					break;
				}
				catch(IOException ex)
				{
					++i;
					if(i==5)
						throw new IOException("10"+ex.Message, ex);
					System.Threading.Thread.Sleep(1000);
				}
			}
            document.NewPage();
            // pos still holds the last '.' in the path, so ext is the extension without the dot.
            // Only JPG, PNG and BMP, in any letter case, keep their own format. Anything else,
            // JPEG and TIF included, is re-encoded as TIFF.
            string ext = imgPath.Substring(pos+1);
            System.Drawing.Imaging.ImageFormat imgFormat;
            switch(ext.ToUpper())
            {
                case "JPG":
                    imgFormat = System.Drawing.Imaging.ImageFormat.Jpeg;
                    break;
                case "PNG":
                    imgFormat = System.Drawing.Imaging.ImageFormat.Png;
                    break;
                case "BMP":
                    imgFormat = System.Drawing.Imaging.ImageFormat.Bmp;
                    break;
                default:
                    imgFormat = System.Drawing.Imaging.ImageFormat.Tiff;
                    break;
            }
            MemoryStream ms = new MemoryStream();
            img.Save(ms, imgFormat);
            iTextSharp.text.Image img2 = iTextSharp.text.Image.GetInstance(ms.ToArray());
            float pointsPerPixelX = 72/img.HorizontalResolution;
            float pointsPerPixelY = 72/img.VerticalResolution;

            // Each side is scaled by its own resolution. For example, at 300 dpi 72/300*100
            // gives 24%, so 2480 pixels become 595.2 points.
            img2.ScalePercent(pointsPerPixelX*100, pointsPerPixelY*100);
            // With zero margins and no trial header, the space is 595 by 842 points, iTextSharp's
            // A4 size. The trial header takes 3 points of height.
            float resizeY = iTextSharp.text.PageSize.A4.Height-document.TopMargin-document.BottomMargin-trialSize;
            float resizeX = iTextSharp.text.PageSize.A4.Width-document.LeftMargin-document.RightMargin;

            // For example, 2480×3508 pixels at 300 dpi scale to 595.2×841.92 points, which is
            // wider than 595. That gives shrink = min(595/595.2, 842/841.92) ≈ 0.99966.
            if(img2.ScaledHeight > resizeY || img2.ScaledWidth > resizeX)
            {
                float tmpX = img2.ScaledWidth;
                float tmpY = img2.ScaledHeight;
                // Both sides shrink by one ratio, so an image with two resolutions keeps its shape.
                float shrink = Math.Min(resizeX/tmpX, resizeY/tmpY);
                img2.ScaleAbsolute(tmpX*shrink, tmpY*shrink);
                
                // The per-pixel factors shrink by the same ratio, so word positions and sizes
                // still line up with the scaled image.
                pointsPerPixelX = pointsPerPixelX*shrink;
                pointsPerPixelY = pointsPerPixelY*shrink;
            }
            
            PdfContentByte cb = writer.DirectContent;
            BaseFont bf =  BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.CP1252, false);
            // The image's left edge: it is right-aligned, and the words start from there too.
            float imgLeft = iTextSharp.text.PageSize.A4.Width-img2.ScaledWidth-document.LeftMargin;
            if(ocrRecs.Count>0)
            {
                // The text layer is written first and the image after it on the same content, so
                // the picture is painted over the words.
                PdfLayer textLayer = new PdfLayer("My2", writer);
            
                cb.BeginLayer(textLayer);
                cb.BeginText();
                for(i=0;i<ocrRecs.Count;++i)
                {
                    OCRWord oneWord = (OCRWord) ocrRecs[i];
                    // A failure on one word is swallowed, so the remaining words are still
                    // written.
                    try
                    {
                        // The font size is the word box height in points, so the text roughly
                        // fills the box. A zero-height box gets 0.1 instead.
                        float fontY = (oneWord.Bottom-oneWord.Top)*pointsPerPixelY;
                        if(fontY==0)
                            fontY=.1F;
                        cb.SetFontAndSize(bf, fontY);
                        float x = imgLeft+oneWord.Left*pointsPerPixelX;
                        float y = oneWord.Top*pointsPerPixelY;
                        // PDF y grows upward, so the baseline sits at the box bottom measured down
                        // from the page top. For example, Top 100 and Bottom 130 pixels at a
                        // factor of 0.24 give fontY 7.2 and y 24, so the baseline is
                        // 842−24−0−7.2−0 = 810.8.
                        cb.SetTextMatrix(x, iTextSharp.text.PageSize.A4.Height-y-document.TopMargin-fontY-trialSize);
                        cb.ShowText(oneWord.Text);
                    }
                    catch
                    {
                    }
                }
                cb.EndText();
                cb.EndLayer();
            }
    	    PdfLayer imageLayer = new PdfLayer("My1", writer);
    	    
            cb.BeginLayer(imageLayer);
            img2.SetAbsolutePosition(imgLeft, iTextSharp.text.PageSize.A4.Height-img2.ScaledHeight-document.TopMargin-trialSize);
            cb.AddImage(img2);
            cb.EndLayer();
    
            img2 = null;
            img.Dispose();
            img = null;
        }
		catch(Exception ex)
		{
            if(img!=null)
                img.Dispose();
            return ex.Message;
		}
        return retVal;
	}
	public string EndWrite()
	{
		try
		{
			try
			{
				writer.Flush();
				// On success the finally block closes the file stream. It also closes the stream
				// that the recovery path reopened. Any error other than "no pages" is returned as
				// its message.
				document.Close();
			}
			catch(Exception ex)
			{
				// Closing a document with no pages throws and leaves it closed. In that case the
				// file is begun again and a 1-point text page is added, and "OK" is returned.
				if(ex.Message == "The document has no pages.")
				{
					mFs.Close();
					BeginWrite();
					document.NewPage();

		            PdfContentByte cb = writer.DirectContent;
		            cb.BeginText();
		            BaseFont bf =  BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.CP1252, false);
		            
		            cb.SetFontAndSize(bf, 1);
            		cb.ShowText("ABC");
            
            		cb.EndText();

					writer.Flush();
					document.Close();

					cb=null;
					writer=null;
					document=null;
            	
					GC.Collect();
				}
				else
					return ex.Message;
			}
		}
		finally
		{
			if(mFs!=null)
				mFs.Close();
		}

		return "OK";
	}
}
}
