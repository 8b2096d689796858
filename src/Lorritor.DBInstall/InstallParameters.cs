/*
 * Internal enums naming the database install kinds and the reasons an install handler fails.
 */
namespace Lorritor.DBInstall
{
    internal enum InstallDbTypeEnum
    {
        Regular,
        Azure
    }

    internal enum InstallHandlerFailureReasonEnum
    {
        DataPathNotFound,
        ConnectionToDbFailed,
        OsqlCommandError,
        UnableToGetDbProperties
    }

}
