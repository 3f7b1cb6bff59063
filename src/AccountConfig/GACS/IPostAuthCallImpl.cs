/*
 * Contract that turns a GACS IPC message into a post-auth response string.
 */
using AccountConfig.GACS;
using UpdaterServiceUtility.Models;

namespace AccountConfig.GACS
{
    public interface IPostAuthCallImpl
    {
        string makePostAuthCall(GacsIpcMessage gacsIpcMessage);
    }
}
