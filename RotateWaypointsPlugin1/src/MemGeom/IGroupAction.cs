/*
 * Declares an action that maps an address range and a node id to new values.
 */
namespace MemGeom
{
    public interface IGroupAction
    {
        AddressRange Apply(AddressRange ar);
        long ApplyNode(long nodeId);
    }
}
