// Stand-in for the platform's device library (Kodak.RetailPlatform.Device): what every device
// that the device manager hands out has in common.
namespace Kodak.RetailPlatform.Device
{
    public interface IDevice
    {
        string Name { get; }
    }
}
