// Stand-ins for the native runtime pieces NativeHandle names: std.regex, the native regex object,
// and Module1.destroy / Module1.delete, its destructor and its free. Nothing in this build creates one.
using System.Runtime.InteropServices;

namespace std
{
    internal struct regex
    {
    }
}

internal static unsafe class Module1
{
    /// <summary>Destructor of the native regex object, which holds nothing here.</summary>
    internal static void destroy(std.regex* native)
    {
    }

    /// <summary>Frees the native object's memory.</summary>
    internal static void delete(void* pointer, ulong size)
    {
        NativeMemory.Free(pointer);
    }
}
