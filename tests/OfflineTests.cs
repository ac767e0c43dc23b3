using WeldeRia.MK.Portal.Exceptions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WeldeRia.MK.Portal.Tests
{
    /// <summary>
    /// Runs in a collection of its own, so never while the portal stand-in is up.
    /// </summary>
    public class OfflineTests
    {
        [Fact]
        public void LoginWithNothingListeningAsksToCheckTheConnection()
        {
            var exception = Assert.Throws<PortalException>(
                () => new PortalApi().LoginWithUserName(Environment.Test, "user", "password"));

            Assert.Contains("Sprawdź połączenie z siecią Internet", exception.Message);
        }
    }
}
