// STAND-IN: ESC command set of the card printer stand-in (see Program.cs).
namespace PrinterStandIn
{
    public partial class Device
    {
        /// <summary>
        /// One ESC command at the start of _In: answers it and returns the bytes it took, 0 when it
        /// is not complete yet.
        /// </summary>
        private int EscCommand()
        {
            return _In.Count;
        }
    }
}
