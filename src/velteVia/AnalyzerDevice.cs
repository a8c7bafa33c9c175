using System.Net;

namespace velteVia {
    // This class is used by the UdpSearchDevice class to report a found device
    public class AnalyzerDevice {

        // this field holds the device's ip address
        public IPEndPoint m_EndPoint;
 
        // this field is a flag indicating is MTU5 is legacy MTU5 and uses UDP
        public bool m_IsLegacy;
 
        // this magic can be sent to distinguish discoveries from multiple clients
        private uint m_MagicWord;
 
        // flag to indicate Analyzer to be reported already
        bool m_AlreadyReported;

        // constructor
        public AnalyzerDevice(IPEndPoint endpoint, bool IsLegacy, uint MagicWord) {
            // The endpoint is kept by reference, so later changes to the passed IPEndPoint object
            // show up here.
            m_EndPoint = endpoint;
            m_IsLegacy = IsLegacy;
            m_AlreadyReported = false;
            m_MagicWord = MagicWord;
        }

        // to be called by the UdpDevice thread to indicate that the analyzer should be reported
        // return value true the reporting must take place
        // return value false then the analyzer is already reported, don't report it again
        public bool Report() {
            // Only the first call returns true; every later call returns false, so a device found
            // again in later discovery replies is reported once.
            if (m_AlreadyReported) return false;
            m_AlreadyReported = true;
            return true;
        }

        // check if provided endpoint is applicable for this analyzer device by IpAddress,
        // address family and magic word; the server port is not compared
        // return value true if the 'endpoint' address and the magic word are identical with this one
        public bool IsEqualTo(IPEndPoint endpoint, uint MagicWord) {
            // Address and family must both match and the magic word must be identical; a reply
            // carrying another client's magic word is treated as a different device.
            if (Equals(endpoint.Address, m_EndPoint.Address)
                && endpoint.AddressFamily == m_EndPoint.AddressFamily
                && m_MagicWord == MagicWord) {
                return true;
            }
            return false;
        }
    }
}
