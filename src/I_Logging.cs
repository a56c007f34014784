/*
 * Declares a logging contract whose implementers receive text plus a flag, which defaults to true.
 */
namespace VELSATO
{
    public interface I_Logging
    {
        void Logg(string Data, bool bfLogToDebugView = true);
    }
}
