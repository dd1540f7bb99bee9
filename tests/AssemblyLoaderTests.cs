using System.Linq;
using System.Threading;
using System.Threading.Tasks;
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

        [Fact]
        public async Task SameMissingNameFromSeveralThreadsAtOnceGivesNull()
        {
            for (int round = 0; round < 20; round++)
            {
                string name = "Missing.Together" + round + ", Version=1.0.0.0";
                var start = new Barrier(4);
                var lookups = Enumerable.Range(0, 4).Select(_ => Task.Factory.StartNew(() =>
                {
                    start.SignalAndWait();
                    return AssemblyLoader.ResolveAssembly(name);
                }, TaskCreationOptions.LongRunning)).ToArray();

                Assert.All(await Task.WhenAll(lookups), Assert.Null);
            }
        }
    }
}
