// The WinForms tests share one UI thread's state (open forms, the synchronization context) and the
// per-user folders (settings, the credential key pair), so test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
