/*
 * Runs OCR on an image file through an external connector and adds each recognised word, with its
 * box, to a list the caller supplies. The enum overload maps a language to a short code and
 * forwards to the short overload. That overload initialises the connector with the path and code,
 * then polls it word by word until it signals the end. Results come back as a status string: "OK"
 * or the connector's message.
 */
using System;

namespace GarraLix
{
  public class OCR
  {
      public enum LorlevoLanguage{wl_CHINESE_SIMPLIFIED,wl_CHINESE_TRADITIONAL,wl_CZECH,wl_DANISH,wl_DUTCH,wl_ENGLISH,wl_FINNISH,wl_FRENCH,wl_GERMAN,wl_GREEK,wl_HUNGARIAN,wl_ITALIAN,wl_JAPANESE,wl_KOREAN,wl_NORWEGIAN,wl_POLISH,wl_PORTUGUESE,wl_RUSSIAN,wl_SPANISH,wl_SWEDISH,wl_TURKISH};
      public static string OCRIt(string filePath, System.Collections.ArrayList resList, LorlevoLanguage lang)
      {
          // Each listed language gets a fixed code. wl_ENGLISH has no case, so like any value
          // outside the list it takes the default 9.
          short l;
          switch(lang)
          {
              case LorlevoLanguage.wl_CHINESE_SIMPLIFIED:
                  l=2052;
                  break;
              case LorlevoLanguage.wl_CHINESE_TRADITIONAL:
                  l=1028;
                  break;
              case LorlevoLanguage.wl_CZECH:
                  l=5;
                  break;
              case LorlevoLanguage.wl_DANISH:
                  l=6;
                  break;
              case LorlevoLanguage.wl_DUTCH:
                  l=19;
                  break;
              case LorlevoLanguage.wl_FINNISH:
                  l=11;
                  break;
              case LorlevoLanguage.wl_FRENCH:
                  l=12;
                  break;
              case LorlevoLanguage.wl_GERMAN:
                  l=7;
                  break;
              case LorlevoLanguage.wl_GREEK:
                  l=8;
                  break;
              case LorlevoLanguage.wl_HUNGARIAN:
                  l=14;
                  break;
              case LorlevoLanguage.wl_ITALIAN:
                  l=16;
                  break;
              case LorlevoLanguage.wl_JAPANESE:
                  l=17;
                  break;
              case LorlevoLanguage.wl_KOREAN:
                  l=18;
                  break;
              case LorlevoLanguage.wl_NORWEGIAN:
                  l=20;
                  break;
              case LorlevoLanguage.wl_POLISH:
                  l=21;
                  break;
              case LorlevoLanguage.wl_PORTUGUESE:
                  l=22;
                  break;
              case LorlevoLanguage.wl_RUSSIAN:
                  l=25;
                  break;
              case LorlevoLanguage.wl_SPANISH:
                  l=10;
                  break;
              case LorlevoLanguage.wl_SWEDISH:
                  l=29;
                  break;
              case LorlevoLanguage.wl_TURKISH:
                  l=31;
                  break;
              default:
                  l=9;
                  break;
          }
          return OCRIt(filePath, resList, l);
      }
      public static string OCRIt(string filePath, System.Collections.ArrayList resList, short lang)
      {
          // A new connector is made for each call. If Init does not return "OK", its status is
          // returned and nothing is added to the list.
          wsConnector.csConnector connector= new wsConnector.csConnectorClass();
          string status;
          status = connector.Init(filePath, lang);
          
          if(status != "OK")
              return status;

          double lLeft;
          double lRight;
          double lBottom;
          double lTop;
          string text;
          // Each GetNext call gives one item and fills the box through the ref arguments in the
          // order Left, Right, Top, Bottom. The arguments are reset to zero first, so a call that
          // sets none leaves zeros. "@END@" stops the loop and "@NONE@" is skipped. "@ERROR@"
          // returns the text after its seven-character prefix, and words already added stay in the
          // list.
          for(;;)
          {
              lLeft = 0;
              lRight = 0;
              lBottom = 0;
              lTop = 0;
              text = connector.GetNext(ref lLeft, ref lRight, ref lTop, ref lBottom);
              if(text=="@END@")
                  break;
              if(text=="@NONE@")
                  continue;
              if(text.StartsWith("@ERROR@"))
              {
                  return text.Substring(7);
              }
              OCRWord oneWord = new OCRWord();
              oneWord.Left = (float) lLeft;
              oneWord.Right = (float) lRight;
              oneWord.Top = (float) lTop;
              oneWord.Bottom = (float) lBottom;
              oneWord.Text = text;
              resList.Add(oneWord);
          }
          // Only reached through "@END@", so status is still the "OK" that Init returned.
          return status;
      }
  }
	/// <summary>
	/// The box edges come from the connector's doubles narrowed to float. The PDF writer treats
	/// them as pixels from the image's top-left, with Bottom minus Top as the word height.
	/// </summary>
	public class OCRWord
	{
		public float Top;
		public float Bottom;
		public float Left;
		public float Right;
		public string Text;
	}
}
