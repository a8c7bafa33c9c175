/*
 * Holds one selectable entry with a name, id, active and selected flags and an IPv4 address
 * string; the constructor sets each field, and all fields stay publicly writable.
 */
using velteVia;

namespace velteVia {
    /// <summary>
    /// Helperclass for display string
    /// </summary>
    public class TDLInterface {
        public string m_Name;
        public string m_Id;
        public bool m_isActive;
        public bool m_isSelected;
        public string m_IpAddressV4;

        public TDLInterface(string name, string id, bool isActive, bool isSelected, string ipaddress) {
            m_Name = name;
            m_Id = id;
            m_isActive = isActive;
            m_IpAddressV4 = ipaddress;
            m_isSelected = isSelected;
        }
    }
}
