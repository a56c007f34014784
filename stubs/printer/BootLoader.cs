// STAND-IN: AVR boot loader side of the card printer stand-in (see Program.cs).
namespace PrinterStandIn
{
    public partial class Device
    {
        private bool _BootMode = false;

        /// <summary>
        /// One boot loader command at the start of _In; returns the bytes it took, 0 when it is not
        /// complete yet.
        /// </summary>
        private int BootCommand()
        {
            return _In.Count;
        }
    }
}
