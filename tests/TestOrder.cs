using Xunit;

// The game data (Globals) and the control framework (ActiveScene, mouse) are static, so test classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
