/*
 * Holds the server Edition and EngineEdition strings read through SERVERPROPERTY and derives from
 * them whether the target is Azure or a regular server. DbType lowercases Edition and checks it
 * for the text azure, so an edition such as SQL Azure gives Azure and any other value gives
 * Regular. ToString renders all three values for the activity log.
 */
using System.Text;

namespace Lorritor.DBInstall
{

    internal class InstallDbProperties
    {
        public InstallDbProperties(string edition, string engineEdition)
        {
            Edition = edition;
            EngineEdition = engineEdition;
        }

        // ReSharper disable once MemberCanBePrivate.Global
        public string Edition { get; private set; }
        public string EngineEdition { get; private set; }

        public InstallDbTypeEnum DbType
        {
            get
            {
                if (Edition.ToLower().Contains("azure")) return InstallDbTypeEnum.Azure;
                return InstallDbTypeEnum.Regular;
            }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"{nameof(InstallDbProperties)}");
            sb.AppendLine($"{nameof(Edition)}: {Edition}");
            sb.AppendLine($"{nameof(EngineEdition)}: {EngineEdition}");
            sb.AppendLine($"{nameof(DbType)}: {this.DbType.ToString()}");
            return sb.ToString();
        }
    }
}
