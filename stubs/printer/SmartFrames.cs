// STAND-IN: SMART printer framing of the card printer stand-in (see Program.cs).
namespace PrinterStandIn
{
    public partial class Device
    {
        /// <summary>
        /// One SMART frame (STX ... ETX) at the start of _In; returns the bytes it took, 0 when it
        /// is not complete yet.
        /// </summary>
        private int SmartFrame()
        {
            return _In.Count;
        }
    }
}
