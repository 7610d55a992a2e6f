/*
 * Host-facing agent contract; Main calls Run once, with the product name or an empty string.
 */
namespace SafeEraseAgentBase
{
    public interface ISafeEraseAgent
    {
        bool Run(string product);
    }
}
