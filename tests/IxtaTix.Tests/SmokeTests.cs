using Xunit;

namespace IxtaTix.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void IfcNamesKnowTheWallEntity()
        {
            Assert.Contains("IfcWall", IfcNames.Entities);
        }
    }
}
