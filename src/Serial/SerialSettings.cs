using System.IO.Ports;

namespace Cytanor.Com.Serial
{
    /// <summary>
    /// The settings every port of a SerialPortManager is built with.
    /// </summary>
    public class SerialSettings
    {
        public string[] PortNameCollection { get; set; }
        public int BaudRate { get; set; } = 9600;
        public Parity Parity { get; set; } = Parity.None;
        public int DataBits { get; set; } = 8;
        public StopBits StopBits { get; set; } = StopBits.One;
    }
}
