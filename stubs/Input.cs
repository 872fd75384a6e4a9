// Stand-in for the platform's input library (Kodak.RetailPlatform.Input): what the media of an
// order's image came from.
namespace Kodak.RetailPlatform.Input
{
    public class InputMedia
    {
        public int TotalInputs { get; set; }
        public string MediaType { get; set; }
        public string MediaFormat { get; set; }
        public string CaptureDeviceManufacturer { get; set; }
        public string CaptureDeviceModel { get; set; }
    }
}
