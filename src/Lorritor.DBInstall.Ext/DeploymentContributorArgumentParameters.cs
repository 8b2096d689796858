/*
 * Holds the argument key that supplies the target version and the version threshold for stripping
 * drops.
 */
using System;

namespace Lorritor.DBInstall.Ext
{
    public class DeploymentContributorArgumentParameterTypes
    {
        /// <summary>
        /// Key under which the target version string is looked up in the contributor arguments.
        /// </summary>
        public static string TargetVersion = "TargetVersion";
    }
    public class DeploymentContributorArgumentParameterValues
    {
        /// <summary>
        /// Target versions greater than or equal to this value trigger the drop stripping.
        /// </summary>
        public static Version MinimumVersionToDisableColumnDrop = new Version(2, 6, 6, 0);
    }
}
