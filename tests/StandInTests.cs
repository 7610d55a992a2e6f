/*
 * Checks agent and service calls whose effects the tests can see on disk or in this process, each
 * under its own temporary root. These are the locking query, webcache cleanup and boot environment
 * start.
 */
using System.IO;
using FunctionCore.ServiceInterface;
using Xunit;

namespace SafeEraseAgent.Tests
{
    public class StandInTests
    {
        private readonly string root = TestEnvironment.NewRoot();

        [Fact]
        public void WhoIsLockingNamesTheProcessesThatHoldTheFile()
        {
            var held = Path.Combine(root, "held");
            var free = Path.Combine(root, "free");
            File.WriteAllText(free, "");
            using (File.Create(held))
            using (var agent = new Wcf<SafeEraseAgentImpl, ISafeEraseAgent>())
            {
                // File.Create keeps the handle open in this test process, so the only holder
                // expected is this process, named as in /proc/self/comm.
                Assert.Equal(new[] { File.ReadAllText("/proc/self/comm").Trim() }, agent.Client.WhoIsLocking(held));
                Assert.Empty(agent.Client.WhoIsLocking(free));
            }
        }

        [Fact]
        public void DelFromWebcacheEmptiesOnlyTheContainerAsked()
        {
            var cache = Path.Combine(root, "WebCacheV01.dat");
            // Each line is a container name and a value separated by a tab.
            File.WriteAllLines(cache, new[] { "History\thttp://a/", "Content\tpage", "Cookies\tid=1", "History\thttp://b/" });
            using (var agent = new Wcf<SafeEraseAgentImpl, ISafeEraseAgent>())
            {
                // The lowercase name "history" removes both History lines and returns 0.
                Assert.Equal(0, agent.Client.DelFromWebcacheV01(cache, "history"));
                Assert.Equal(new[] { "Content\tpage", "Cookies\tid=1" }, File.ReadAllLines(cache));
                // A container with no lines, or a file that does not exist, returns 1.
                Assert.Equal(1, agent.Client.DelFromWebcacheV01(cache, "downloads"));
                Assert.Equal(1, agent.Client.DelFromWebcacheV01(Path.Combine(root, "missing"), "cookies"));
            }
        }

        [Fact]
        public void StartBootEnvironmentEnablesTheRecoveryBoot()
        {
            using (var erase = new Wcf<SafeErase, ISafeErase>(new Recorder()))
                Assert.True(erase.Client.StartBootEnvironment());
            // The call is expected to record the arguments "/enable" and then "/boottore" in
            // reagentc.log under the test root.
            Assert.Equal(new[] { "/enable", "/boottore" }, File.ReadAllLines(Path.Combine(root, "reagentc.log")));
        }
    }
}
