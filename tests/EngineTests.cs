/*
 * Exercises the erase service end to end through a WCF client and a Recorder callback, against
 * files the tests lay out in a fresh temporary root. Each test builds its inputs with Trash or
 * Image, calls the service on a new connection, and then checks two things: the files left on disk
 * and the callback data queued in the recorder. Recorder.Calls collects everything the service
 * sends, so later assertions filter it by type, and the update-interval test compares counts taken
 * before and after a second job.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FunctionCore.NativeMethods;
using FunctionCore.ServiceInterface;
using Xunit;
using Methode = FunctionCore.ServiceInterface.NativeMethods.ESafeEraseMethode;
using Answer = FunctionCore.ServiceInterface.NativeMethods.ESafeErasePromptAnswer;

namespace SafeEraseAgent.Tests
{
    public class EngineTests
    {
        private const string Sid = "S-1-5-21-1000";
        /// <summary>
        /// xUnit creates a new class instance for each test, so every test gets its own temporary
        /// root, and NewRoot also points the environment variable at that root.
        /// </summary>
        private readonly string root = TestEnvironment.NewRoot();
        /// <summary>
        /// The recorder answers 1 unless a test changes Answer, and it keeps every callback in
        /// arrival order for the assertions.
        /// </summary>
        private readonly Recorder recorder = new Recorder();

        /// <summary>
        /// Writes a text file under root/RecycleBin/Sid and returns its path; a name holding a
        /// folder part, such as folder/inner, creates that folder too.
        /// </summary>
        private string Trash(string name, string content)
        {
            var path = Path.Combine(root, "RecycleBin", Sid, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// Writes a size-byte image at root/DiskN/RegionM.img whose first dataBytes bytes are 0x5A
        /// and the rest zero; the default int.MaxValue fills every byte.
        /// </summary>
        private string Image(int disk, int region, int size, int dataBytes = int.MaxValue)
        {
            var path = Path.Combine(root, "Disk" + disk, "Region" + region + ".img");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, Enumerable.Range(0, size).Select(i => (byte)(i < dataBytes ? 0x5A : 0)).ToArray());
            return path;
        }

        [Fact]
        public void TrashFilesAreEnumerated()
        {
            var file = Trash("file", "secret");
            var inner = Trash(Path.Combine("folder", "inner"), "secret");
            using (var erase = new Wcf<SafeErase, ISafeErase>(recorder))
            {
                // Only top-level entries are counted: the file and the folder, not the inner file
                // inside it.
                Assert.Equal(2, erase.Client.EnumerateTrashFiles(Sid, false));
                // Sorting makes the check independent of enumeration order; "file" sorts before
                // "folder", so the expected array is already in that order.
                Assert.Equal(new[] { file, Path.GetDirectoryName(inner) },
                    new[] { erase.Client.GetTrashFile(0), erase.Client.GetTrashFile(1) }.OrderBy(p => p));
                // An index past the last entry returns an empty string rather than throwing.
                Assert.Equal("", erase.Client.GetTrashFile(2));
                Assert.Equal(0, erase.Client.EnumerateTrashFiles("S-1-5-21-9999", false));
            }
        }

        [Fact]
        public void ProcessTrashErasesEachItemUnlessAnalyzing()
        {
            var file = Trash("file", "secret");
            var inner = Trash(Path.Combine("folder", "inner"), "secret");
            using (var erase = new Wcf<SafeErase, ISafeErase>(recorder))
            {
                // The first run, with the analyze flag true, reports items without touching them;
                // the second run, with it false, erases them.
                Assert.True(erase.Client.ProcessTrash(Sid, Methode.DoD5220_22M, true, false));
                Assert.True(File.Exists(file) && File.Exists(inner));

                Assert.True(erase.Client.ProcessTrash(Sid, Methode.DoD5220_22M, false, false));
                Assert.Empty(Directory.GetFileSystemEntries(Path.GetDirectoryName(file)));
            }

            var done = recorder.Calls.OfType<ListEventArgs>().Where(e => e.isItemDone).ToList();
            // Each run reports one done event per item: 2 items times 2 runs gives 4. totalBytesA
            // is 12 because the two "secret" files are 6 bytes each.
            Assert.Equal(4, done.Count);
            Assert.All(done, e => Assert.Equal(12, e.totalBytesA));
            Assert.Equal(new[] { false, false, true, true }, done.Select(e => e.isItemErase));
        }

        [Fact]
        public void MoveFilesCopiesThenErasesTheSource()
        {
            var a = Trash("a", "first");
            var b = Trash("b", "second");
            var target = Path.Combine(root, "target");
            using (var erase = new Wcf<SafeErase, ISafeErase>(recorder))
                Assert.True(erase.Client.MoveFiles(a + "|" + b, target, Methode.Gutmann, false));

            Assert.Equal("first", File.ReadAllText(Path.Combine(target, "a")));
            Assert.Equal("second", File.ReadAllText(Path.Combine(target, "b")));
            Assert.False(File.Exists(a) || File.Exists(b));
            // Sources are passed as one "|"-separated string, so b is item 2. Gutmann reports 35
            // passes.
            Assert.Contains(recorder.Calls.OfType<NativeMethods._LISTMOVE_CALLBACK>(),
                e => e.bIsItemDone && e.szItemName == b && e.iItemCurr == 2 && e.iPassTotal == 35);
        }

        [Fact]
        public void EraseRegionAndEraseDiskOverwriteTheImages()
        {
            // Each region image is 1 << 18 = 262144 bytes of nonzero fill, which matches the byte
            // count expected in the report.
            var region0 = Image(1, 0, 1 << 18);
            var region1 = Image(1, 1, 1 << 18);
            var report = Path.Combine(root, "report.txt");
            using (var erase = new Wcf<SafeErase, ISafeErase>(recorder))
            {
                Assert.True(erase.Client.EraseRegion(1, 0, Methode.OnePassZero, false, report, false));
                Assert.True(File.ReadAllBytes(region0).All(b => b == 0));
                // Erasing region 0 must leave the other region of the same disk untouched.
                Assert.True(File.ReadAllBytes(region1).All(b => b == 0x5A));
                Assert.Contains("Bytes: 262144", File.ReadAllText(report));

                Assert.True(erase.Client.EraseDisk(1, Methode.DoD5220_22M, false, false));
                // EraseDisk covers every region, so region1 loses its fill and region0 loses its
                // all-zero content.
                Assert.False(File.ReadAllBytes(region1).All(b => b == 0x5A));
                Assert.False(File.ReadAllBytes(region0).All(b => b == 0));

                // Region 7 and disk 9 have no image, so both calls must fail.
                Assert.False(erase.Client.EraseRegion(1, 7, Methode.OnePassZero, false, "", false));
                Assert.False(erase.Client.EraseDisk(9, Methode.OnePassZero, false, false));
            }

            var last = recorder.Calls.OfType<NativeMethods._DISKEARSE_CALLBACK>().Last();
            // The last disk callback comes from the final DoD5220_22M pass, pass 3, at 100
            // percent.
            Assert.Equal(3, last.iPassCurr);
            Assert.Equal(100, last.iProgress);
        }

        [Fact]
        public void EraseFreespaceWipesFreeSpaceClusterTipsAndCountsRecords()
        {
            var region = Path.Combine(root, "Disk2", "Region0");
            Directory.CreateDirectory(Path.Combine(region, "folder"));
            var tip = Path.Combine(region, "folder", "tip");
            // 5000 bytes is not a multiple of 4096, so this file leaves a partial last cluster.
            // The 4096-byte file below fills its cluster exactly and is not expected as a tip
            // file.
            File.WriteAllBytes(tip, new byte[5000]);
            File.WriteAllBytes(Path.Combine(region, "whole"), new byte[4096]);
            using (var erase = new Wcf<SafeErase, ISafeErase>(recorder))
            {
                Assert.True(erase.Client.EraseFreespace(2, 0, false, true, true, true, Methode.OnePassRandom, false));
                // Disk 2 has no Region1 folder, so this call fails.
                Assert.False(erase.Client.EraseFreespace(2, 1, false, true, true, true, Methode.OnePassRandom, false));
            }

            var events = recorder.Calls.OfType<FreespaceWipingEventArgs>().ToList();
            Assert.Equal(new[] { 1, 2, 3 }, events.Where(e => e.isStepChange).Select(e => e.eProcessStep));
            var last = events.Last();
            Assert.True(last.freeSpaceClusterTotal > 0);
            Assert.Equal(last.freeSpaceClusterTotal, last.freeSpaceClusterCurr);
            Assert.Equal(1, last.clusterTipFileTotal);
            Assert.Equal(tip, last.clusterTipFileName);
            // The three records are the folder, tip and whole entries.
            Assert.Equal(3, last.FSRecordTotal);
            Assert.Equal(5000, File.ReadAllBytes(tip).Length);
            // The same three entries remain after the wipe, so no extra file is left behind in the
            // region.
            Assert.Equal(3, Directory.GetFileSystemEntries(region, "*", SearchOption.AllDirectories).Length);
        }

        [Fact]
        public void UneraseAnalyzeFindsNothingAfterAnErase()
        {
            // 3 * 4096 - 100 = 12188 bytes of data spread over three 4096-byte blocks, so the
            // analysis is expected to report 3 found.
            Image(3, 0, 1 << 16, 3 * 4096 - 100);
            using (var erase = new Wcf<SafeErase, ISafeErase>(recorder))
            {
                Assert.True(erase.Client.UneraseAnalyze(3, 0));
                // UneraseCallback records only the found count as a ulong, so the last ulong is
                // the final count.
                Assert.Equal(3UL, recorder.Calls.OfType<ulong>().Last());

                Assert.True(erase.Client.EraseRegion(3, 0, Methode.OnePassZero, false, "", false));
                Assert.True(erase.Client.UneraseAnalyze(3, 0));
                Assert.Equal(0UL, recorder.Calls.OfType<ulong>().Last());
            }
        }

        [Fact]
        public void CallbackAnsweringZeroCancelsTheJob()
        {
            var image = Image(4, 0, 1 << 20);
            // An answer of 0 to the first callback must stop the job.
            recorder.Answer = 0;
            using (var erase = new Wcf<SafeErase, ISafeErase>(recorder))
                Assert.False(erase.Client.EraseRegion(4, 0, Methode.OnePassZero, false, "", false));
            // Exactly one callback arrives, and the image's last byte keeps its fill, so the job
            // stopped before writing through to the end of the image.
            Assert.Single(recorder.Calls);
            Assert.Equal(0x5A, File.ReadAllBytes(image).Last());
        }

        [Fact]
        public void PauseEngineHoldsTheCallbacksUntilContinue()
        {
            Image(5, 0, 1 << 16);
            using (var agent = new Wcf<SafeEraseAgentImpl, ISafeEraseAgent>())
            using (var erase = new Wcf<SafeErase, ISafeErase>(recorder))
            {
                agent.Client.PauseEngine();
                var job = Task.Run(() => erase.Client.EraseRegion(5, 0, Methode.OnePassZero, false, "", false));
                // While the engine is paused, the job does not finish within 1.5 s and no callback
                // reaches the recorder.
                Assert.False(job.Wait(1500));
                Assert.Empty(recorder.Calls);

                agent.Client.ContinueEngine();
                Assert.True(job.Result);
                Assert.NotEmpty(recorder.Calls);
            }
        }

        [Fact]
        public void EngineAsksTheClientAndFollowsTheAnswer()
        {
            // Prompts and the invalid-parameter report below need the agent to have been started
            // first.
            Assert.True(TestEnvironment.Started.Value);
            var file = Trash("file", "secret");
            // The read-only attribute makes erasing the file raise a prompt to the client.
            File.SetAttributes(file, FileAttributes.ReadOnly);
            using (var erase = new Wcf<SafeErase, ISafeErase>(recorder))
            {
                recorder.Prompt = data => Answer.Skip;
                Assert.True(erase.Client.ProcessTrash(Sid, Methode.OnePassZero, false, false));
                Assert.True(File.Exists(file));

                recorder.Prompt = data => Answer.Quit;
                // Quit makes the whole job return false and keeps the file.
                Assert.False(erase.Client.ProcessTrash(Sid, Methode.OnePassZero, false, false));
                Assert.True(File.Exists(file));

                // Clearing the attribute before answering Retry lets the second attempt erase the
                // file; with the Skip and Quit runs, this gives 3 prompts for the file.
                recorder.Prompt = data =>
                {
                    File.SetAttributes(data.szItemName, FileAttributes.Normal);
                    return Answer.Retry;
                };
                Assert.True(erase.Client.ProcessTrash(Sid, Methode.OnePassZero, false, false));
                Assert.False(File.Exists(file));
                Assert.Equal(3, recorder.Calls.OfType<NativeMethods.PROMPT_CALLBACK>().Count(p => p.szItemName == file));

                // An empty source list is reported to ExceptionCallback with the function name,
                // and MoveFiles returns false.
                Assert.False(erase.Client.MoveFiles("", root, Methode.OnePassZero, false));
                Assert.Equal("MoveFiles", recorder.Calls.OfType<InvalidParameterHandlerData>().Single().function);
            }
        }

        [Fact]
        public void UpdateIntervalThinsTheProgressCallbacks()
        {
            Image(6, 0, 1 << 20);
            using (var erase = new Wcf<SafeErase, ISafeErase>(recorder))
            {
                // The service reports one possible action per processor.
                Assert.Equal(Environment.ProcessorCount, erase.Client.GetMaxActionsPossible());
                try
                {
                    erase.Client.SetUpdateInterval(0);
                    Assert.True(erase.Client.EraseRegion(6, 0, Methode.DoD5220_22M, false, "", false));
                    // Calls is cumulative, so this count is the baseline from the job run at
                    // interval 0.
                    var everyChunk = recorder.Calls.Count;

                    erase.Client.SetUpdateInterval(60000);
                    Assert.True(erase.Client.EraseRegion(6, 0, Methode.DoD5220_22M, false, "", false));
                    // The second job alone, at a 60000 ms interval, must produce fewer callbacks
                    // than the first job did at interval 0.
                    Assert.True(recorder.Calls.Count - everyChunk < everyChunk);
                }
                finally
                {
                    // Restores interval 0 even when an assertion above throws.
                    erase.Client.SetUpdateInterval(0);
                }
            }
        }
    }
}
