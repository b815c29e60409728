/*
 * Declares a type that frees its memory through a given MemoryContext.
 */
namespace MemGeom
{
    public interface IReleasable
    {
        void ReleaseMemory(MemoryContext ctx);
    }

}
