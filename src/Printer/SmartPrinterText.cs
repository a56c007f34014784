/*
 * Extends BasicPrinterText with a font size and a right-alignment flag; the empty constructor
 * leaves both at their type defaults.
 */
namespace VELSATO.Printer
{
    public class SmartPrinterText 
        : BasicPrinterText
        {
            #region Member
            private PrinterFonts _FontSize;
            private bool _RightAligned;
            #endregion

            #region Properties
            public PrinterFonts FontSize
            { get { return _FontSize; } set { _FontSize = value; } }

            public bool RightAligned
            { get { return _RightAligned; } set { _RightAligned = value; } }
            #endregion
            #region ctor
            public SmartPrinterText()
            {
            }
            #endregion

        }
}
