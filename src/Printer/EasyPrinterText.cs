/*
 * Adds a font size from PrinterFonts and a right-alignment flag, off by default, to the basic text
 * item.
 */
namespace VELSATO.Printer
{
	public class EasyPrinterText : BasicPrinterText
	{
		PrinterFonts _FontSize;
		bool _RightAligned = false;

		public PrinterFonts FontSize
		{
			set{_FontSize = value;}
			get{return _FontSize;}
		}

		public bool RightAligned
		{
			set{_RightAligned = value;}
			get{return _RightAligned;}
		}
	}
}
