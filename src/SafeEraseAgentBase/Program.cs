using System.Threading;

namespace SafeEraseAgentBase
{
    public static class Program
    {
        // The host's part: start the agent for the product named first (none: the default pipes) and keep it running.
        public static void Main(string[] args)
        {
            ISafeEraseAgent agent = new SafeEraseAgent.SafeEraseService();
            agent.Run(args.Length > 0 ? args[0] : "");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
