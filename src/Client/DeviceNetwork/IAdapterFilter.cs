/*
 * Decides, by adapter name alone, whether an adapter is skipped or counted as its own.
 */
namespace Shared.DeviceNetwork;

public interface IAdapterFilter
{
    bool Exclude(string adapterName);

    bool IsOwnAdapter(string adapterName);
}
