// The stand-ins keep their world in static singletons, so the tests run one at a time.
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
