/*
 * xUnit tests that host each service through the Wcf<TService, TContract> helper, call it through
 * the helper's client, and check the results on disk and in the registry. Each test takes a fresh
 * folder from TestEnvironment.NewRoot. Only the ISafeErase host is given a Recorder, because its
 * duplex contract needs a client-side callback object. The last test calls the boot-image file
 * steps directly on a plain folder, without DISM.
 */
using System.IO;
using System.Text;
using FunctionCore;
using FunctionCore.ServiceInterface;
using Microsoft.Win32;
using Xunit;

namespace SafeEraseAgent.Tests
{
    public class AgentTests
    {
        [Fact]
        public void StartOpensTheHosts()
        {
            // Passes when the shared environment reports a successful start.
            Assert.True(TestEnvironment.Started.Value);
        }

        [Fact]
        public void PingAnswersOnEachContract()
        {
            // The using blocks dispose all three hosts in reverse order, even when an assertion
            // fails.
            using (var eal = new Wcf<SafeEraseEal, ISafeEraseEAL>())
            using (var agent = new Wcf<SafeEraseAgentImpl, ISafeEraseAgent>())
            using (var erase = new Wcf<SafeErase, ISafeErase>(new Recorder()))
            {
                Assert.True(eal.Client.Ping());
                Assert.True(agent.Client.Ping());
                Assert.True(erase.Client.Ping());
            }
        }

        [Fact]
        public void WriteToLogWritesOnlyWhileLoggingIsOn()
        {
            var dir = TestEnvironment.NewRoot();
            using (var agent = new Wcf<SafeEraseAgentImpl, ISafeEraseAgent>())
            {
                // Logging on, one entry, logging off, a second entry: only the first entry may
                // appear in the log.
                agent.Client.SetLogging(true, dir, "Tests");
                agent.Client.WriteToLog("first entry");
                agent.Client.SetLogging(false, dir, "Tests");
                agent.Client.WriteToLog("second entry");
            }

            // The log file exists only because the first entry was written.
            var log = File.ReadAllText(Path.Combine(dir, "SafeEraseAgent.log"));
            Assert.Contains("first entry", log);
            Assert.DoesNotContain("second entry", log);
        }

        [Fact]
        public void EngineLogSettingsAreWrittenAndRemovedUnderTheMajorVersion()
        {
            var dir = TestEnvironment.NewRoot();
            var keyPath = "SOFTWARE\\ALRITRA\\ALRITRA SafeErase\\" + Constants.MajorVersion;
            using (var agent = new Wcf<SafeEraseAgentImpl, ISafeEraseAgent>())
            {
                // Logging stays off here, yet the engine log paths still come from dir, as the
                // asserts show.
                agent.Client.SetLogging(false, dir, "Tests");
                Assert.True(agent.Client.InitDiskImageBaseLog());
                Assert.True(agent.Client.InitOOSEEngineLog());
                using (var key = Registry.LocalMachine.OpenSubKey(keyPath))
                {
                    Assert.Equal(Path.Combine(dir, "DI_Engine.log"), key.GetValue("LogFile"));
                    // __LogFile__ only has to start with dir\Engine_, because the rest of the name
                    // is not fixed.
                    Assert.StartsWith(Path.Combine(dir, "Engine_"), (string)key.GetValue("__LogFile__"));
                    Assert.Equal(0, key.GetValue("__NoFlush__"));
                }

                // The …2 variants take the folder explicitly and switch __NoFlush__ from 0 to 1.
                Assert.True(agent.Client.InitDiskImageBaseLog2("/logs"));
                Assert.True(agent.Client.InitOOSEEngineLog2("/logs"));
                using (var key = Registry.LocalMachine.OpenSubKey(keyPath))
                {
                    Assert.Equal(Path.Combine("/logs", "DI_Engine.log"), key.GetValue("LogFile"));
                    Assert.Equal(1, key.GetValue("__NoFlush__"));
                }

                Assert.True(agent.Client.DeInitDiskImageBaseLog());
                Assert.True(agent.Client.DeInitOOSEEngineLog());
                // After both DeInit calls the key still exists but holds no values.
                using (var key = Registry.LocalMachine.OpenSubKey(keyPath))
                    Assert.Empty(key.GetValueNames());
            }
        }

        [Fact]
        public void CopyTempfileToTargetReplacesTheTarget()
        {
            var dir = TestEnvironment.NewRoot();
            var temp = Path.Combine(dir, "temp");
            var target = Path.Combine(dir, "target");
            File.WriteAllText(temp, "new");
            File.WriteAllText(target, "old");
            using (var agent = new Wcf<SafeEraseAgentImpl, ISafeEraseAgent>())
            {
                // The content new replaces old in the target; a missing source then returns false
                // instead of throwing.
                Assert.True(agent.Client.CopyTempfileToTarget(temp, target));
                Assert.Equal("new", File.ReadAllText(target));
                Assert.False(agent.Client.CopyTempfileToTarget(Path.Combine(dir, "missing"), target));
            }
        }

        [Fact]
        public void ObjectListsAreCreatedFilledAndDeleted()
        {
            using (var erase = new Wcf<SafeErase, ISafeErase>(new Recorder()))
            {
                // Creating the same name twice returns false the second time, adding to an unknown
                // list returns false, and running a deleted list returns false.
                Assert.True(erase.Client.CreateObjectList("list"));
                Assert.False(erase.Client.CreateObjectList("list"));
                Assert.True(erase.Client.AddToObjectList("list", "/file"));
                Assert.False(erase.Client.AddToObjectList("other", "/file"));
                Assert.True(erase.Client.DeleteObjectList("list"));
                Assert.False(erase.Client.RunList("list", NativeMethods.ESafeEraseMethode.OnePassZero, false, false));
            }
        }

        [Fact]
        public void GigabyteDeletionIsTimedAndTheTempFileRemoved()
        {
            var temp = Path.Combine(TestEnvironment.NewRoot(), "gigabyte.tmp");
            using (var erase = new Wcf<SafeErase, ISafeErase>(new Recorder()))
                Assert.True(erase.Client.GetMillisecondsForGigabyteDeletion(temp) > 0);
            Assert.False(File.Exists(temp));
        }

        [Fact]
        public void BootEnvironmentFilesPointAtTheImage()
        {
            var image = TestEnvironment.NewRoot();
            var reg = Path.Combine(image, "ALRITRA Product.reg");
            // The C# escapes leave "Path"="C:\\Program Files\\Product\\bin" in the file, the
            // doubled form a .reg file uses.
            File.WriteAllText(reg, "\"Path\"=\"C:\\\\Program Files\\\\Product\\\\bin\"", Encoding.Unicode);

            Assert.True(AgentFunctions.FixupRegFiles(image, "C:\\Program Files\\Product", "Product"));
            // The product folder maps to X:\\Product, and the \\bin suffix is kept.
            Assert.Equal("\"Path\"=\"X:\\\\Product\\\\bin\"", File.ReadAllText(reg));

            // Product.exe has no folder part, so start.cmd runs it as X:\Product\Product.exe.
            Assert.True(AgentFunctions.WriteStartCMD(image, "Product.exe"));
            var start = File.ReadAllText(Path.Combine(image, "start.cmd"));
            Assert.Contains("reg import", start);
            Assert.Contains("\"X:\\Shared\\SafeEraseAgent\\SafeEraseAgent.exe\"", start);
            Assert.Contains("\"X:\\Product\\Product.exe\"", start);

            // WriteWinpeshlINI creates Windows\System32 inside the fresh folder itself.
            Assert.True(AgentFunctions.WriteWinpeshlINI(image));
            Assert.Contains("X:\\start.cmd", File.ReadAllText(Path.Combine(image, "Windows", "System32", "winpeshl.ini")));
        }
    }
}
