using DeviceId;
using Scarecrow;

namespace scarecrow_agent
{
    public partial class Metrics_manager
    {
        public void create_device_id()
        {
            device_id = new DeviceIdBuilder()
                .AddMachineName()
                .AddOsVersion()
                .AddMacAddress()
                .ToString();
            Scarecrow_agent.my_scarecrow.LogOutput(this, $"Device ID - {device_id}", LogLevelType.Debug);
        }
    }
}
