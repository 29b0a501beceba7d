using System.Reflection;
using Xunit;

namespace VikingColonies.Tests
{
    public class BuildTests
    {
        [Fact]
        public void ModAssemblyLoads()
        {
            Assert.Equal("VikingColonies", Assembly.Load("VikingColonies").GetName().Name);
        }
    }
}
