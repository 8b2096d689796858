using System;
using System.IO;
using Xunit;

namespace Lorritor.DBInstall.Tests
{
    public class InstallHandlerTests
    {
        [Fact]
        public void InstallDb_DataPathMissing_FailsWithDataPathNotFound()
        {
            var dataPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var connection = new InstallSqlConnection();
            connection.SqlConnectionStringBuilder.ConnectionString = "Data Source=127.0.0.1,1;Initial Catalog=Demo;User ID=sa;Password=x;Encrypt=False";

            InstallProcessResult result = new InstallHandler().InstallDb(dataPath, new Version(1, 0, 0, 0), connection);

            Assert.False(result.Success);
            var exception = Assert.IsType<InstallHandlerException>(result.LastException);
            Assert.Equal(InstallHandlerFailureReasonEnum.DataPathNotFound, exception.InstallHandlerFailureReasonEnum);
            Assert.Contains($"DB Data path not found: '{dataPath}'", result.ActivityLog);
        }
    }
}
