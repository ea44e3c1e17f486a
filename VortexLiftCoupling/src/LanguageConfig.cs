/*
 * Holds the UI language switch; false makes VortexGainWindow.T return English strings.
 */
namespace VortexLiftCoupling
{
    internal static class LanguageConfig
    {
        internal static bool Chinese => false;
    }
}
