/*
 * Describes one rectangular region by its start and end columns and rows, and whether it is erased
 * partially. CXoneComm.SetPrintArea merges all queued areas into one rectangle, and sends partial
 * erase commands if any area has PartialErase set.
 */
namespace VELSATO.Printer
{
    /// <summary>
    /// definiert einen zusammenhängenden Zeilenbereich, der einzelen löschbar ist
    /// </summary>
    public class PrintArea
    {
        private uint _StartX;
        private uint _EndX;
        private uint _StartY;
        private uint _EndY;
        private bool _PartialErase;
        // properties
        public uint StartX
        {
            get { return _StartX; }
            set { _StartX = value; }
        }
        public uint EndX
        {
            get { return _EndX; }
            set { _EndX = value; }
        }
        public uint StartY
        {
            get { return _StartY; }
            set { _StartY = value; }
        }
        public uint EndY
        {
            get { return _EndY; }
            set { _EndY = value; }
        }
        public bool PartialErase
        {
            get { return _PartialErase; }
            set { _PartialErase = value; }
        }
        
    }
}
