using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using FunctionCore.NativeMethods;
using FunctionCore.ServiceInterface;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SafeEraseAgent.Tests
{
    // The client's part: one of the agent's service classes behind a ServiceHost on net.tcp
    // (Mono's net.pipe carries no duplex sessions), and a channel to it.
    public sealed class Wcf<TService, TContract> : IDisposable
    {
        private readonly ServiceHost host;
        private readonly ChannelFactory<TContract> factory;

        public Wcf(Recorder callback = null)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var address = "net.tcp://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/" + typeof(TContract).Name;
            listener.Stop();
            var binding = new NetTcpBinding(SecurityMode.None);
            host = new ServiceHost(typeof(TService));
            host.AddServiceEndpoint(typeof(TContract), binding, address);
            host.Open();
            factory = callback == null
                ? new ChannelFactory<TContract>(binding, address)
                : new DuplexChannelFactory<TContract>(new InstanceContext(callback), binding, address);
            Client = factory.CreateChannel();
        }

        public TContract Client { get; }

        public void Dispose()
        {
            factory.Abort();
            // Abort gives Mono's listener loop no time to end, and it then sets a closed handle.
            host.Close(TimeSpan.FromSeconds(10));
        }
    }

    public static class TestEnvironment
    {
        // The agent as its start runs it, once for all tests: it installs the engine's prompt and handler.
        public static readonly Lazy<bool> Started = new Lazy<bool>(() => new SafeEraseService().Run("Tests"));

        // A new folder for the stand-ins to work below.
        public static string NewRoot()
        {
            var root = Path.Combine(Path.GetTempPath(), "safeerase-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            Environment.SetEnvironmentVariable("SAFEERASE_STUB_ROOT", root);
            return root;
        }
    }

    // The client's callback: records what arrives and answers as the test sets.
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Reentrant, UseSynchronizationContext = false)]
    public class Recorder : ISafeEraseCallback
    {
        public int Answer = 1;
        public Func<NativeMethods.PROMPT_CALLBACK, NativeMethods.ESafeErasePromptAnswer> Prompt;
        public readonly ConcurrentQueue<object> Calls = new ConcurrentQueue<object>();

        private int Record(object data)
        {
            Calls.Enqueue(data);
            return Answer;
        }

        public void Callback(ServiceAction action, int progress, string message) => Record(action);
        public int EraseDiskCallback(NativeMethods._DISKEARSE_CALLBACK data) => Record(data);
        public int ListMoveCallback(NativeMethods._LISTMOVE_CALLBACK data) => Record(data);
        public int FreespaceWipingCallback(FreespaceWipingEventArgs e) => Record(e);
        public int ProcessTrashCallback(ListEventArgs e) => Record(e);
        public int UneraseCallback(string fileName, int progress, ulong foundCount) => Record(foundCount);
        public void ExceptionCallback(InvalidParameterHandlerData data) => Record(data);

        public NativeMethods.ESafeErasePromptAnswer UserPrompt(NativeMethods.PROMPT_CALLBACK data)
        {
            Record(data);
            return Prompt(data);
        }
    }
}
