// Stand-in for Unity.Collections (Allocator): only the allocator labels the Netcode buffers take; memory is managed.
namespace Unity.Collections;

public enum Allocator { Temp = 2 }
