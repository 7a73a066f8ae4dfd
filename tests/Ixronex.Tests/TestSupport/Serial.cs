// The program keeps process-wide state (HOME-based folders, static events and stores), so test
// classes run one after another, never side by side.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
