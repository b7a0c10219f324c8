// The library's caches (fonts, colours) are meant for the one UI thread, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
