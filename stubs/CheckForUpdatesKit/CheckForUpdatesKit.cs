// Stand-in for the maker's update checker B3.CheckForUpdatesKit (outside code that cannot be had). The program only
// creates it; the maker's update service cannot be reached from here, so nothing is checked.
namespace B3.CheckForUpdatesKit
{
    public class CheckForUpdatesController
    {
        /// <param name="registryRoot">The application's registry root, where the checker would keep its state.</param>
        public CheckForUpdatesController(string registryRoot) { }
    }
}
