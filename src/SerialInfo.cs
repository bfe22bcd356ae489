/*
 * Serial port settings saved inside ChannelCfg; without a config file, Load sets 8 data bits and 1
 * stop bit.
 */
namespace BranoNia {
    public class SerialInfo {
        public int BaudRate;
        public string PortName;
        public int Parity;
        public int StopBits;
        public int Handshake;
        public int DataBits;
        public int ReadTimeout;
        public int WriteTimeout;
    }
}
