using System;
using Lorritor.DBInstall.Ext;
using Xunit;

namespace Lorritor.DBInstall.Tests
{
    public class DeploymentContributorHelperExtTests
    {
        [Fact]
        public void IsIgnoreTableItemsDrop_TrueFromMinimumVersionOn()
        {
            Assert.False(DeploymentContributorHelperExt.IsIgnoreTableItemsDrop(new Version(2, 6, 5, 9)));
            Assert.True(DeploymentContributorHelperExt.IsIgnoreTableItemsDrop(new Version(2, 6, 6, 0)));
            Assert.True(DeploymentContributorHelperExt.IsIgnoreTableItemsDrop(new Version(3, 0, 0, 0)));
        }
    }
}
