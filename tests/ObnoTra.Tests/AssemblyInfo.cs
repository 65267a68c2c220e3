// App.Settings, AppPaths and the trust stores are process-wide statics that nearly every test
// reaches through the engine, so test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
