/*
 * One capture device. ToString returns DeviceName, so a control that displays the object shows
 * that name.
 */
namespace pelroVo.Models
{
    public class RecordingDeviceInfo
    {
        public int DeviceOptionIndex { get; set; }
        public string DeviceName { get; set; }
        public string DevicePath { get; set; }
        public bool IsPrimary { get; set; }

        public override string ToString()
        {
            return DeviceName;
        }
    }
}
