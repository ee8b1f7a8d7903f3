/*
 * Holds an optional override source IP and raises OnOverrideSrcUpdated only when an assignment
 * actually changes the value, so repeated identical assignments stay silent.
 */
namespace Shared.Client.Logic.Provider;

public class OverrideSrcIpProvider
{
    private string? _overrideSrcIp;

    public event Action? OnOverrideSrcUpdated;

    public string? OverrideSrcIp
    {
        get => _overrideSrcIp;
        set
        {
            var previousValue = _overrideSrcIp;
            _overrideSrcIp = value;
            if (_overrideSrcIp != previousValue)
            {
                OnOverrideSrcUpdated?.Invoke();
            }
        }
    }
}
