// One test class at a time: the fixtures start Attendants, web sites and displays of their own,
// which on a small machine miss their start-up waits when they all start at once.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
