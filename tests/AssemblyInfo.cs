using Xunit;

// The tests share one MariaDB server, the registry value PulseServerWebSite and the library's shared Pulse controller.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
