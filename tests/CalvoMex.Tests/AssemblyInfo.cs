// The add-in keeps its state in statics (MyGlobals: document, user settings, dialog settings), so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
