using Xunit;

// The Rhino document, the Grasshopper settings and the clipboard are shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
