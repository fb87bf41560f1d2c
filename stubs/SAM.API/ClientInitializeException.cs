// Stand-in for the Steam client library SAM.API, backed by the plain-text files of a stand-in
// Steam folder.
using System;

namespace SAM.API
{
    public enum ClientInitializeFailure
    {
        GetInstallPath,
        ConnectToGlobalUser,
        AppIdMismatch,
    }

    public class ClientInitializeException : Exception
    {
        public readonly ClientInitializeFailure Failure;

        public ClientInitializeException(ClientInitializeFailure failure, string message)
            : base(message)
        {
            Failure = failure;
        }
    }
}
