/*
 * The major version as text; the tests find the engine log settings under a registry subkey with
 * this name.
 */
namespace FunctionCore
{
    public static class Constants
    {
        public const string MajorVersion = "1";
    }
}
