using Xunit;

// The agents listen on fixed local ports and the macOS test changes PATH: run one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
