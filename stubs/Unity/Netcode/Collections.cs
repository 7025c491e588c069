// Stand-in for Unity.Collections' Allocator: the allocator a FastBufferWriter/Reader is made with (ignored here).
namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid = 0,
        None = 1,
        Temp = 2,
        TempJob = 3,
        Persistent = 4
    }
}
