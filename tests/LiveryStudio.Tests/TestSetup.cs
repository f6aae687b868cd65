// The game and engine stand-ins keep one static world (objects, scenes, paths), so test classes
// run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
