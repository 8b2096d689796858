/*
 * Carries the server properties and the new-database flag between install steps.
 */
namespace Lorritor.DBInstall
{
    internal class DbInstallStateData
    {
        public InstallDbProperties InstallDbProperties { get; set; }
        public bool IsNewDb { get; set; }
    }
}
