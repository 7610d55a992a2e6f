/*
 * Runs inside a Windows service and exposes three WCF services over local named pipes, then
 * connects the native engine to whatever client callback is registered. OnStart builds three
 * bindings with the same settings and opens one ServiceHost per contract (SafeErase, SafeEraseEal,
 * SafeEraseAgentImpl). It then initialises the EAL layer and installs the native prompt and
 * invalid-parameter handlers. Those handlers forward to the static Callback, which is shared by
 * every instance in the process. OnStop closes the three hosts before deinitialising EAL, and
 * SafeEraseService.Run offers a way to start the same hosting from code.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.ServiceProcess;
using FunctionCore;
using FunctionCore.NativeMethods;
using FunctionCore.ServiceInterface;
using Microsoft.Win32;
using System.ServiceModel.Channels;

namespace SafeEraseAgent
{
    public class SafeEraseAgent : ServiceBase
    {
        /// <summary>
        /// The three hosts are created in OnStart and closed in OnStop, so OnStop expects OnStart
        /// to have run first.
        /// </summary>
        private ServiceHost _hostSafeErase;
        private ServiceHost _hostEal;
        private ServiceHost _hostAgent;
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Process-wide flag: the code here only writes it, via SafeEraseAgentImpl.PauseEngine and
        /// ContinueEngine.
        /// </summary>
        public static bool PauseEngine = false;
        private static ISafeEraseCallback _callback = null;
        /// <summary>
        /// The lock makes each read and write of _callback atomic and visible across threads, but
        /// it does not cover the calls made through the returned reference.
        /// </summary>
        private static readonly object CallbackLock = new object();

        public static ISafeEraseCallback Callback
        {
            get
            {
                lock (CallbackLock)
                {
                    return _callback;
                }
            }

            set
            {
                lock (CallbackLock)
                {
                    _callback = value;
                }
            }
        }

        /// <summary>
        /// This is set only after OnStart returns, so if OnStart throws it keeps its previous
        /// value.
        /// </summary>
        public string currentProduct { get; private set; }

        public SafeEraseAgent()
        {
            InitializeComponent();
        }

        /// <summary>
        /// When no client has registered a callback, this answers Quit, so the native side always
        /// gets an answer.
        /// </summary>
        private NativeMethods.ESafeErasePromptAnswer 
            PFUserPromptCallback(NativeMethods.PROMPT_CALLBACK data)
        {
            if (Callback != null)
            {
                return Callback.UserPrompt(data);
            }
            else
            {
                return NativeMethods.ESafeErasePromptAnswer.Quit;
            }
        }

        /// <summary>
        /// OnStart reads args[0], so the product is wrapped in a one-element array; a null or
        /// whitespace product selects the fixed default pipe names.
        /// </summary>
        public void Start(string product)
        {
            OnStart(new string[] { product });
            this.currentProduct = product;
        }

        protected override void OnStart(string[] args)
        {
            // Open and close may take 15 minutes and send and receive up to 7 days, so a long
            // engine call does not fault the channel.
            var objectPipeBinding = new NetNamedPipeBinding
            {
                OpenTimeout = new TimeSpan(0, 15, 0),
                CloseTimeout = new TimeSpan(0, 15, 0),
                ReceiveTimeout = new TimeSpan(7, 0, 0, 0),
                SendTimeout = new TimeSpan(7, 0, 0, 0),
            };

            objectPipeBinding.Security.Transport.ProtectionLevel = System.Net.Security.ProtectionLevel.None;
            objectPipeBinding.Security.Mode = NetNamedPipeSecurityMode.None;
            // The size limits sit just below the type maxima, so large messages are not rejected
            // for size.
            objectPipeBinding.MaxBufferPoolSize = long.MaxValue - 1;
            objectPipeBinding.MaxBufferSize = int.MaxValue - 1;
            objectPipeBinding.MaxReceivedMessageSize = int.MaxValue - 1;

            // Wrapping in a CustomBinding exposes the named-pipe transport element, whose
            // connection-pool idle timeout NetNamedPipeBinding itself does not surface; 7 days
            // keeps idle pooled connections open.
            var customBinding = new CustomBinding(objectPipeBinding);
            customBinding.Elements.Find<NamedPipeTransportBindingElement>().
                ConnectionPoolSettings.IdleTimeout = TimeSpan.FromDays(7);

            // The EAL and agent bindings repeat the same settings, and each host gets its own
            // binding instance.
            var objectPipeBindingEal = new NetNamedPipeBinding
            {
                OpenTimeout = new TimeSpan(0, 15, 0),
                CloseTimeout = new TimeSpan(0, 15, 0),
                ReceiveTimeout = new TimeSpan(7, 0, 0, 0),
                SendTimeout = new TimeSpan(7, 0, 0, 0),
            };

            objectPipeBindingEal.Security.Transport.ProtectionLevel = System.Net.Security.ProtectionLevel.None;
            objectPipeBindingEal.Security.Mode = NetNamedPipeSecurityMode.None;
            objectPipeBindingEal.MaxBufferPoolSize = long.MaxValue - 1;
            objectPipeBindingEal.MaxBufferSize = int.MaxValue - 1;
            objectPipeBindingEal.MaxReceivedMessageSize = int.MaxValue - 1;

            var customBindingEal = new CustomBinding(objectPipeBindingEal);
            customBindingEal.Elements.Find<NamedPipeTransportBindingElement>().
                ConnectionPoolSettings.IdleTimeout = TimeSpan.FromDays(7);

            var objectPipeBindingAgent = new NetNamedPipeBinding
            {
                OpenTimeout = new TimeSpan(0, 15, 0),
                CloseTimeout = new TimeSpan(0, 15, 0),
                ReceiveTimeout = new TimeSpan(7, 0, 0, 0),
                SendTimeout = new TimeSpan(7, 0, 0, 0),
            };

            objectPipeBindingAgent.Security.Transport.ProtectionLevel = System.Net.Security.ProtectionLevel.None;
            objectPipeBindingAgent.Security.Mode = NetNamedPipeSecurityMode.None;
            objectPipeBindingAgent.MaxBufferPoolSize = long.MaxValue - 1;
            objectPipeBindingAgent.MaxBufferSize = int.MaxValue - 1;
            objectPipeBindingAgent.MaxReceivedMessageSize = int.MaxValue - 1;

            var customBindingAgent = new CustomBinding(objectPipeBindingAgent);
            customBindingAgent.Elements.Find<NamedPipeTransportBindingElement>().
                ConnectionPoolSettings.IdleTimeout = TimeSpan.FromDays(7);

            // An empty args array throws here. For product "X" the addresses become PipeProductX,
            // PipeEALX and PipeAgentX; an empty product gives PipeSafeErase, PipeSafeEraseEAL and
            // PipeSafeEraseAgent.
            if (string.IsNullOrWhiteSpace(args[0]))
            {
                // Passing a type lets WCF create the SafeErase instances itself, so any shared
                // state between calls has to live in statics such as Callback.
                _hostSafeErase = new ServiceHost(typeof(SafeErase));
                _hostSafeErase.AddServiceEndpoint(typeof(ISafeErase), customBinding, "net.pipe://localhost/PipeSafeErase");
                _hostSafeErase.Open();

                _hostEal = new ServiceHost(typeof(SafeEraseEal));
                _hostEal.AddServiceEndpoint(typeof(ISafeEraseEAL), customBindingEal, "net.pipe://localhost/PipeSafeEraseEAL");
                _hostEal.Open();

                _hostAgent = new ServiceHost(typeof(SafeEraseAgentImpl));
                _hostAgent.AddServiceEndpoint(typeof(ISafeEraseAgent), customBindingAgent, "net.pipe://localhost/PipeSafeEraseAgent");
                _hostAgent.Open();

            }
            else
            {
                _hostSafeErase = new ServiceHost(typeof(SafeErase));
                _hostSafeErase.AddServiceEndpoint(typeof(ISafeErase), customBinding, "net.pipe://localhost/PipeProduct" + args[0]);
                _hostSafeErase.Open();

                _hostEal = new ServiceHost(typeof(SafeEraseEal));
                _hostEal.AddServiceEndpoint(typeof(ISafeEraseEAL), customBindingEal, "net.pipe://localhost/PipeEAL" + args[0]);
                _hostEal.Open();

                _hostAgent = new ServiceHost(typeof(SafeEraseAgentImpl));
                _hostAgent.AddServiceEndpoint(typeof(ISafeEraseAgent), customBindingAgent, "net.pipe://localhost/PipeAgent" + args[0]);
                _hostAgent.Open();
            }

            // The native handlers are installed only after all three hosts have opened, so a
            // failed Open leaves them uninstalled.
            SafeEraseEal.InitEal();
            NativeMethods.InstallUserPrompt(PFUserPromptCallback);
            NativeMethods.InstallInvalidParameterHandler(PFInvalidParameterCallback);
        }

        /// <summary>
        /// A zero pointer answers Quit; otherwise the native struct is copied into a managed
        /// PROMPT_CALLBACK and passed to the registered callback.
        /// </summary>
        private NativeMethods.ESafeErasePromptAnswer PFUserPromptCallback(IntPtr param)
        {
            if(param==IntPtr.Zero)
            {
                return NativeMethods.ESafeErasePromptAnswer.Quit;
            }
            else
            {
                NativeMethods.PROMPT_CALLBACK data = (NativeMethods.PROMPT_CALLBACK)Marshal.PtrToStructure(param, typeof(NativeMethods.PROMPT_CALLBACK));

                return Callback.UserPrompt(data);
            }
        }

        /// <summary>
        /// The native data is copied into a managed struct; with no callback registered, the report
        /// is dropped.
        /// </summary>
        private void PFInvalidParameterCallback(IntPtr param)
        {
                InvalidParameterHandlerData data = (InvalidParameterHandlerData)Marshal.PtrToStructure(param, typeof(InvalidParameterHandlerData));
                Callback?.ExceptionCallback(data);
        }
        /// <summary>
        /// The hosts close in the order they were opened, so no pipe client can reach EAL after
        /// DeinitEal.
        /// </summary>
        protected override void OnStop()
        {
            _hostSafeErase.Close();
            _hostEal.Close();
            _hostAgent.Close();
            //Do not delete the Handle objects!
            //ParallelFormat do don't like that!
            SafeEraseEal.DeinitEal();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            ServiceName = "Service1";
        }
    }

    /// <summary>
    /// Because it derives from MarshalByRefObject, a caller in another AppDomain works through a
    /// proxy. Run creates a new agent on each call and replaces the field.
    /// </summary>
    public class SafeEraseService : MarshalByRefObject, SafeEraseAgentBase.ISafeEraseAgent
    {
        private SafeEraseAgent agent;
        public bool Run(string product)
        {
            agent = new SafeEraseAgent();
            // Host open failures surface as exceptions from here, so a true return only means
            // Start completed.
            agent.Start(product);
            return true;
        }
    }
}
