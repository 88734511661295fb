// Stand-in for the licence protection runtime that the market plug-in calls, which is not here.
// It holds no licence: Initialize starts nothing and every block check is refused.
namespace Core
{
    public static class Bootstrap
    {
        public static void Initialize()
        {
        }
    }
}

namespace AssemblyLoader
{
    public static class ProcessMemory
    {
        public static bool ValidateBlock(int block)
        {
            return false;
        }
    }
}
