/*
 * A fresh device shown once must end on the registration page, with the nickname box and a
 * disabled cancel button on the app bar.
 */
using Xunit;

namespace ObdaVia.Tests
{
    public class StartTests : IClassFixture<Server>
    {
        readonly Server server;
        public StartTests(Server server) { this.server = server; }

        [Fact]
        public void NewDeviceStartsOnMainPageAndGoesToRegister()
        {
            var output = Phones.Run(server, Phones.NewDevice(), "show");
            Assert.Contains("=== RegisterPage ===", Phones.Last(output));
            Assert.Contains("text box Nickname", output);
            Assert.Contains("app bar: cancel (disabled)", output);
        }
    }
}
