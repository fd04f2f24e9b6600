// Stand-in for the USB serial devices plugged into the machine. A plain SerialDevice answers
// nothing (a device that is not the stimulator); Stimulator.cs is the stimulation device.
using System.Collections.Generic;
using System.Linq;

namespace SerialPortUtility
{
    public class SerialDevice
    {
        /// <summary>The devices plugged in now; plug and unplug add and remove them.</summary>
        public static readonly List<SerialDevice> Attached = new List<SerialDevice>();

        public string Vendor = "0403", Product = "6001", SerialNumber = "SILENT01", PortName = "ttyUSB1";
        /// <summary>Held open by another program, so the port cannot open it.</summary>
        public bool Busy;

        public virtual IEnumerable<string> Answer(string message) => Enumerable.Empty<string>();
    }
}
