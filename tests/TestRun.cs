using Xunit;

// The program is one run per process: its analysis keeps static state (caches, probes, the current application), so
// games are run through it one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
