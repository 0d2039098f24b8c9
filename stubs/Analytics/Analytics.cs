// Stand-in for the maker's usage-statistics service: it sends nothing.
namespace VRC.PackageManagement.Core
{
    public static class Analytics
    {
        public static void Initialize()
        {
        }
    }
}
