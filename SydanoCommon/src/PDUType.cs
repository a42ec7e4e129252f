/*
 * Marks a message unit as a request (0) or a response (1).
 */
namespace Sydano.Common
{
    public enum PDUType
    {
        request = 0,
        response,
    }
}
