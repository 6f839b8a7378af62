// Stand-in for the licence library's managed wrapper (L4CBWrapper). There is no licence service here:
// InitTE answers no request, so every licence check that calls it refuses.
namespace L4CBWrapper
{
    public static class NativeMethods
    {
        /// <summary>
        /// Leaves the request as it came: no licence is granted.
        /// </summary>
        public static void InitTE(int[] request, object arg)
        {
        }

        public static void Close()
        {
        }
    }
}
