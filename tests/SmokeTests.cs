using Xunit;

namespace BelriLia.Sdk.Ui.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void LibraryLoads()
        {
            Assert.NotNull(typeof(ElsaZaUi).Assembly);
        }
    }
}
