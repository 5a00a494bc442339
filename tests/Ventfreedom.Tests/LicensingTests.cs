using Ventfreedom.Core;
using Xunit;

namespace Ventfreedom.Tests
{
    public class LicensingTests
    {
        [Fact]
        public void AnotherAppsKeyIsRefusedAndExplained()
        {
            const string key = "PCLIMPO-eyJuIjoiQW5hIn0.c2lnbmF0dXJl";
            Assert.Null(Licensing.Verify(key));
            Assert.Equal("Esta licença é de outro app. O Ventfreedom para Windows tem licença própria.", Licensing.Explain(key));
        }
    }
}
