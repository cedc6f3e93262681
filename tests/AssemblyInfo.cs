// Every test drives the game's global singletons and the one player loop: run them one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
