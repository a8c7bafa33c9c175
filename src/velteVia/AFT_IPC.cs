/*
 * Opens an IPC server channel on the port name "AftMtControl" and publishes clsRemote as a
 * singleton well-known service at "m_clsRemote", so every client shares one instance. InitIPC must
 * run before clients connect. ExitIPC unregisters the channel and clears the field, so a repeated
 * call does nothing.
 */
using System.Runtime.Serialization.Formatters;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting;
using System.Collections;


namespace velteVia
{
    public class AFT_IPC
    {
        // Channel
        IpcChannel m_ipCh = null;

        public int InitIPC()
        {
            Hashtable channelProperties = new Hashtable();
            channelProperties["portName"] = "AftMtControl";

            // #region New Null Shift Line erweiterung Server : 16/09/2015
            // der TypeFilterLevel muss auf Full stehen, sonst klappt keine Serverkommunikation

            BinaryServerFormatterSinkProvider clientProvider = new BinaryServerFormatterSinkProvider();
            clientProvider.TypeFilterLevel = TypeFilterLevel.Full;
            m_ipCh = new IpcChannel(channelProperties, null, clientProvider);

            // #endregion    

            // register it
            ChannelServices.RegisterChannel(m_ipCh, false);

            // register remote object for client
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(clsRemote), "m_clsRemote",
                                    WellKnownObjectMode.Singleton);

            // Always returns 0, because a failed registration throws instead of giving a status
            // code.
            return 0;
        }

        public int ExitIPC()
        {
          if(m_ipCh!=null)
          {
                ChannelServices.UnregisterChannel(m_ipCh);
                m_ipCh = null;
          }
            return 0;
        }

    }
}
