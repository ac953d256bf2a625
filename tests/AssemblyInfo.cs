// The LAN sessions share TCP port 28761 on this machine, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
