using Xunit;

// One stub server serves the whole process and its sign-in state is shared.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
