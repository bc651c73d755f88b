// One backend stand-in and one OAuth loopback port (8571) serve the whole run.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
