using AccountConfig;
using Xunit;

namespace AccountConfig.Tests
{
    [Collection("controller")]
    public class PageReadyTests
    {
        private readonly HostFixture host;

        public PageReadyTests(HostFixture host)
        {
            this.host = host;
        }

        [Fact]
        public void ScriptCallsMadeBeforeThePageIsReadyReachItInOrderOnceItIs()
        {
            AccountConfigController.IsAccountConfigReady = false;
            host.Controller.SwitchView("queued-first");
            host.Controller.SwitchView("queued-second");
            Assert.Empty(host.Calls("switchView"));

            host.Page.accountConfigReady();

            Assert.Equal(new[] { "queued-first", "queued-second" }, host.Calls("switchView"));
        }
    }
}
