using System.Reflection;
using Xunit;

namespace RanClient.Tests
{
    public class BootTests
    {
        [Fact]
        public void BootConstantsNameTheGameAssembly()
        {
            Assert.Equal("Assembly-CSharp.dll", RanUnityClient.Boot.RanPcPatchInfo.GameAssembly);
        }
    }
}
