/*
 * Exception raised for expected install failures. It tags the message with a failure reason, so
 * InstallDb can log just the message.
 */
using System;

namespace Lorritor.DBInstall
{
    internal class InstallHandlerException : Exception
    {
        #region Constructors

        public InstallHandlerException(InstallHandlerFailureReasonEnum failureReason, string message) : base(message)
        {
            InstallHandlerFailureReasonEnum = failureReason;
        }

        #endregion

        #region Properties

        public InstallHandlerFailureReasonEnum InstallHandlerFailureReasonEnum { get; private set; }

        #endregion
    }
}
