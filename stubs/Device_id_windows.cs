// Stand-in for the DeviceId.Windows and DeviceId.Windows.Wmi packages (not served here), compiled by the
// agent only off Windows: it gives the namespaces that the agent imports. The device id itself comes from
// the served DeviceId package's own components.
namespace DeviceId.Windows
{
}

namespace DeviceId.Windows.Wmi
{
}
