/*
 * The loaders read fixed file names relative to the working directory on this machine and keep static caches:
 * test classes run one after another so that no two tests write the same file at once.
 */
[assembly: CollectionBehavior(DisableTestParallelization = true)]
