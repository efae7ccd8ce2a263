// The app sets the process's culture and reads its data folder from the environment, as it does when it starts.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
