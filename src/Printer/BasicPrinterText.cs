/*
 * Holds one piece of text to print: the string, an unsigned X and Y position starting at 0, and
 * two orientation flags, landscape and 180-degree rotation, both off by default.
 */
namespace VELSATO.Printer
{
	public class BasicPrinterText
	{
		string _Text;
		uint _PosX = 0;
		uint _PosY = 0;
		bool _Landscape = false;
		bool _Rotate180Degrees = false;

		public string Text
		{
			get{return _Text;}
			set{_Text = value;}
		}

		public uint PosX
		{
			get{return _PosX;}
			set{_PosX = value;}
		}

		public uint PosY
		{
			get{return _PosY;}
			set{_PosY = value;}
		}

		public bool Landscape
		{
			get{return _Landscape;}
			set{_Landscape = value;}
		}

		public bool Rotate180Degrees
		{
			get{return _Rotate180Degrees;}
			set{_Rotate180Degrees = value;}
		}
	}
}
