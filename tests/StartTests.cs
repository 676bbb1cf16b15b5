using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace TORLERO.Tests
{
    public class StartTests
    {
        [Fact]
        public void LoadRunsInitBehindTheLicenceCheck()
        {
            var (host, output) = AddIn.Run(null);
            Assert.Contains("命令: LX_INIT", output);
        }
    }
}
