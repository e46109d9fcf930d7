// Stand-in for Unity's Unity.Collections package, written from the plug-in's calls; not Unity's code.
namespace Unity.Collections {
    // Only names the allocation lifetime; the stand-in's buffers are managed arrays.
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4, AudioKernel = 5 }
}
