using System.IO;
using HatHunt.Example;
using Xunit;

namespace HatHunt.Tests
{
    /// <summary>Boots the plug-in and the host game once for every test, as the example does.</summary>
    public class HostFixture
    {
        public static readonly string GameFolder = Path.Combine(Path.GetTempPath(), "hathunt-tests-" + System.Environment.ProcessId);

        public HostFixture()
        {
            Directory.CreateDirectory(GameFolder);
            Host.Boot(GameFolder);
        }
    }

    [CollectionDefinition("Host")]
    public class HostCollection : ICollectionFixture<HostFixture> { }
}
