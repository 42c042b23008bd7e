// The plug-in's internal classes (Camera, ImageImpl, Module1) are tested directly; tests share static state.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
