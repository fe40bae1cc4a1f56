// Stand-in for the maker's framework TELTATRO.WebServiceKit: IisHelpers. IIS is a host that cannot be had here, so
// there are no application pools: stopping and starting them does nothing and reports nothing wrong.
using TELTATRO.CoreKit;

namespace TELTATRO.WebServiceKit
{
    public static class IisHelpers
    {
        public static void StopAppPoolsWithUI(StringList appPools) { }

        public static void StartAppPoolsWithUI(StringList appPools) { }
    }
}
