/*
 * Declares an internal class whose only member is an empty parameterless constructor.
 */
namespace BelveTec
{
    class CXone_Commands
    {
        public CXone_Commands()
        {
        }
    }
}
