using System;

namespace Lorritor.DBInstall.Ext
{
    public static class DeploymentContributorHelperExt
    {
        /// <summary>
        /// Returns true if table item drops should be ignored, when target version is greater than or equal to <see cref="DeploymentContributorArgumentParameterValues.MinimumVersionToDisableColumnDrop"/> (2.6.6.0).
        /// </summary>
        /// <param name="targetVersion">Version of product to which the dacpac would be deployed.</param>
        /// <returns></returns>
        public static bool IsIgnoreTableItemsDrop(Version targetVersion)
        {
            return targetVersion >= DeploymentContributorArgumentParameterValues.MinimumVersionToDisableColumnDrop;
        }
    }
}
