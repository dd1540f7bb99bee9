using Costura;
using Xunit;

namespace Freedom.Tests
{
    public class AssemblyLoaderTests
    {
        [Fact]
        public void ResolvesLoadedAssemblyByNameAndNotAnUnknownOne()
        {
            var loaded = typeof(FactAttribute).Assembly;

            Assert.Same(loaded, AssemblyLoader.ResolveAssembly(loaded.FullName));
            Assert.Null(AssemblyLoader.ResolveAssembly("No.Such.Assembly, Version=1.0.0.0"));
        }
    }
}
