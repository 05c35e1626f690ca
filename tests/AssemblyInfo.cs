using Xunit;

// The engine stand-in has one scene and one frame loop, as Unity has: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
