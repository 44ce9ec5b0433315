/*
 * Formats a byte count as mebibytes to one decimal, e.g. 1572864 gives "1.5".
 */
namespace Bellaro.Share.Utils
{
    public static class LongExtension
    {
        public static string ToMb(this long target)
        {
            return (target / 1024 / 1024f).ToString("F1");
        }
    }
}
