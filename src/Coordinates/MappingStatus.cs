/*
 * Lists mapping load states; UnLoad and None share the value 0.
 */
namespace Zennenex.Services.Coordinates
{
    internal enum MappingStatus
    {
        UnLoad = 0,
        None = UnLoad,
        Loaded_Mapping1,
        Loaded_Mapping2,
        NotExists
    }
}
