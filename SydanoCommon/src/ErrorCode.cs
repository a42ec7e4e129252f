/*
 * Request result codes; Success is 0 and the others count up from 1.
 */
namespace Sydano.Common
{
    public enum ErrorCode
    {
        Success=0,
        InvalidRequest,
        MapNotExist,
        NotSupported,
        AlreadyInCombat,
        ServerBusy,
    }
}
