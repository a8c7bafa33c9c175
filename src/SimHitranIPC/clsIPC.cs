using System;
using System.IO;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Activation;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Remoting.Channels.Ipc;





// External namespaces
using velteVia;


// This File defines the IPC functions used to communicate with the main software
// i.e. the mtControl software

// General idea:
// 1. ensure the main software is up and running by checking wether there is an IPC channel to connect to
// 2. initialize the connection with the desired object channel, wich actually is an instance of an velteVia object at main side
//       by calling specific IPC functions (defined in this file) the main software takes the spectral generated spec and uses it to
//       simulate raw tdl values.
//------------------------------------------------------------------
namespace SimHitran_IPC
{
    /// <summary>
    /// allows for communication via IPC with the mtControl application
    /// </summary>
    public class clsIPC
    {       
        // we need to have a IPC channel object persistent at our side
        // this is the ipc channel wich is to be connected to the host software
        private IpcChannel m_ipcCh;
        
        private const string STR_IPC_BASE = "AftMtControl"; // channel is named "'AftMtControl/m_clsRemote'"

        // our reference to the remote mtControl software
        // connect to the remote object
        clsRemote m_IPCObj;

        // this is a reference to the callback object
        IPC_CallBack m_CallBack; //obj is instantiated in IPC_assignCallback()
        
        /// <summary>
        /// callback method when main software has new data
        /// </summary>
        public event AFTNewDataCallBack m_cbNewDataCallBack;

        /// <summary>
        /// Destructor
        /// </summary>
        ~clsIPC()
        {
            // Runs on the finalizer thread at an unpredictable time, so the remote calls inside
            // IPC_Exit may be made after the channel or the remote side is already gone; its
            // return code is discarded here.
            IPC_Exit();
        }

        /// <summary>
        /// Checks that main software is running by checking wether there is an IPC channel  
        /// If channel exists the method IPC_assignCallback() is automatically called. If
        /// this method is called multiple times, it catches any exceptions. 
        /// </summary>
        /// <returns>true on success (port exists)</returns>
        public bool IPC_Channel_Exists()
        {
            // On Windows named pipes are listed as files under the pipe root, so this detects the
            // host's IPC server without connecting; Contains matches any pipe whose name starts with
            // the base name. Elsewhere (Mono) the channel is a socket file in the temp folder.
            bool bCh = (Environment.OSVersion.Platform == PlatformID.Win32NT)
                ? Directory.GetFiles(@"\\.\pipe\").Any(path => path.Contains(@"\\.\pipe\" + STR_IPC_BASE))
                : File.Exists(Path.Combine(Path.GetTempPath(), STR_IPC_BASE));
            try
            {
                // The result of the pipe check is not used to guard this call, so it runs even
                // when no pipe exists; any exception, including a null m_IPCObj before IPC_Init,
                // is swallowed so the check itself never throws.
                IPC_AssignCallback();
            }
            catch (Exception)
            {
            }
            // Reports only whether the pipe was seen, not whether the callback registration
            // succeeded.
            return bCh;
        }


        /// <summary>
        /// Establish the callback connection at the mtControl side
        /// i.e. assigns a pointer to a callback function at main software side to call in specific events
        /// 
        /// Asssigns the callback by creating an IPC_callback object and passes this object reference to main software by calling 
        /// m_IPCObj.IPC_RegisterDataCallBack(m_CallBack). Main software can call the function with IPC_DataCallBack()
        /// EventHandler, wich then calls Function and passes the callback object (sender object) to it
        /// 
        /// 
        /// IPC_Data.newDataCallBack is static. A reference to the callback object is passed to main software.
        /// If main software calls IPC_DataCallBack(), we check wether the newDataCallBack delegate is not null (to prevent NullPointerExceptions)
        /// and then call it.
        /// </summary>
        /// <returns>0 on success</returns>
        private int IPC_AssignCallback()
        {
            // Stays 1 when nothing is registered, either because a callback object already exists
            // or because no application handler is attached; only the remote call can turn it into
            // 0.
            int rtnVal = 1;            
            
            // do we have a new callback?
            if (m_CallBack == null & m_cbNewDataCallBack != null)
            {
                // install callback
                IPC_CallBack callBack = new IPC_CallBack();
                // store the application callback pointer at our side                
                IPC_Data.newDataCallBack = m_cbNewDataCallBack;
                
                // send our callback object to mtControl in order to allow for the control
                // software to call back when a new data set is available; m_CallBack is set
                // only once the registration went through.
                rtnVal = m_IPCObj.IPC_RegisterDataCallBack(callBack);
                m_CallBack = callBack;
            }
            
            return rtnVal;
        }
        

        
        /// <summary>
        // Called at our side to establish the connection to the Main software object defined by velteVia.clsRemote.
        // First, the existence of the IPC channel is checked with Channel_Exists, 
        // on succes the IpcChannel (wich is an object)is instantiated and registered. The main software side object is assigned with "ipc://AftMtControl/...".
        // Finally IPC_AssignCallback() is called.
        // IpcChannel is part of .NETFramework.System.Runtime.Remoting
        // represents the default channel for communicating  with remote objects using interprocess communication (IPC)
        /// </summary>
        /// <returns>0 on success</returns>
        public int IPC_Init()
        {
            // check that our control software is running, to prevent runtime errors
            if (!IPC_Channel_Exists())
            {                
                // -1 means the host pipe was not found; -3 means channel setup or proxy creation
                // threw; otherwise the result of the callback registration is returned.
                return -1;
            }                     
                        
            // The client channel needs a name distinct from the host's so both can be registered
            // in their processes; registering it a second time in the same process throws and
            // lands in the -3 branch.
            try
            {
                // m_ipcCh is our IPC channel between our software and the control software indeed, that's
                // what we are doing here...We opening an IPC channel with the appropriate name. 
                // Interesting is, that the actual channel is instantiated at our side, so further calls / modifications
                // at our side do not affect the main software at all. Our own channel allows a p2p comm with 
                // selected channel name.
                              

                //open IPC channel 
                m_ipcCh = new IpcChannel("AFT_SimHitran_TDLControl");
                // register channel with ChannelServices
                ChannelServices.RegisterChannel(m_ipcCh, false);

                // tell the IPC chanel where to comm to defined by the Control software side..
                // e.g. ipc://port_name/object_URI.
                m_IPCObj = (clsRemote)Activator.GetObject(typeof(clsRemote), "ipc://"+STR_IPC_BASE+"/m_clsRemote");                            
            }
            catch (Exception)
            {
                // Invalid uri, no connection possible
                return -3;
            }
            // make conversation at main side
            return IPC_AssignCallback();
        }



        /// <summary>
        /// This should be called before closing mtControl sw to close all
        /// open sockets and connections
        /// assignes callback function with null and kills channel (wich means we release our channel and so destroy the object
        /// thats why we handle this outside on app close, since we want to have all vars etc
        /// </summary>
        /// <returns>0 on IPC success</returns>
        /// 
        public int IPC_Exit()
        {
            // 0 when nothing was connected or everything succeeded; -1 when unregistering the
            // callback or the channel failed, -2 when disconnecting a local object failed, with
            // -2 overriding -1.
            int iErr = 0;

            if (m_IPCObj != null)
            {
                // The callback is cleared at the remote end before the channel goes away, because
                // the host needs the channel to reach back into this process.
                try
                {
                    try
                    {
                        // unregister callback at remote end
                        m_IPCObj.IPC_RegisterDataCallBack(null);
                    }
                    finally
                    {
                        // Clearing the local reference lets a later IPC_AssignCallback create and
                        // register a fresh callback object.
                        m_CallBack = null;

                        // remove the channel, also when the host is gone and the call above threw
                        ChannelServices.UnregisterChannel(m_ipcCh);
                        m_ipcCh = null;
                    }
                }
                catch (Exception)
                {
                    iErr = -1;
                }
                try
                {
                    // Runs even when the first block failed, so the proxy reference is still
                    // released. Only a local object can be disconnected; a proxy is just dropped.
                    if (!RemotingServices.IsTransparentProxy(m_IPCObj))
                        RemotingServices.Disconnect(m_IPCObj);
                    m_IPCObj = null;
                }
                catch (Exception)
                {
                    iErr = -2;
                }
            }

            return iErr;
        }




        //-------------------------------------------------------------------------------------------------------------------------------------
        // IPC commands to be used when enhanced communication between main sw and simulator is required
        // functions are called from simulator
        
        
        
        //passes simulated(=synthetic) spectrum to main software 
        //arrDbl_X: x-Axis of the spectrum
        //arrDbl_Y: y-Axis of the spectrum
        //dblPressure: Pressure[mbar] (simulation parameter to pass)
        //dblTemperature: [C°] (simulation parameter to pass)
        //dblPathLength: [m] path length related to simulation (measurement parameter to pass)
        //dblNSL: length of the spectrum(measurement parameter to pass)
        //dblGases: concentration of target gases, passed to main software (simulation parameter to pass)

        public int IPC_SendSpectrum(double[] arrDbl_X, double[] arrDbl_Y,
            double dblPressure, double dblTemperature, double dblPathLength, double dblNSL, double[] dblGases)
        {
            // Any failure, including a null m_IPCObj when IPC_Init was not called or failed, is
            // reported as -99 instead of an exception.
            try
            {
                //ACTUAL SEND COMMAND
                return m_IPCObj.IPC_SendSpectrum(arrDbl_X, arrDbl_Y, dblPressure, dblTemperature, dblPathLength, dblNSL, dblGases);
            }
            catch
            {
                // Invalid uri, no connection possible
                return -99;
            }
        }







        /// <summary>
        /// simple counter sent from our side to mark with which spectrum
        /// the main control software handles
        /// </summary>
        public uint IPC_RawDataCounter
        {
            get
            {
                // Without a connection the counter reads 0, which callers cannot tell apart from a
                // real count of zero.
                if (m_IPCObj == null)
                    return 0;
                return m_IPCObj.IPC_RawDataCounter;


            }
        }
       



        /// <summary>
        /// struct wich remote side can request from here, contains all input parameters 
        /// sim spectrum 
        /// </summary>
        public TServerRequestArgs IPC_RequestInfo
        {
            get
            {
                // Without a connection an all-zero request with an empty gas array is returned, so
                // callers get a value instead of a null reference.
                if (m_IPCObj == null)
                    return new TServerRequestArgs(0, 0, 0, 0, new double[] { });
                return m_IPCObj.IPC_RequestArgs;
            }
        }
        /// <summary>
        /// gets target information from control software
        /// </summary>
        public TTargetInfo IPC_TargetInfo
        {
            get
            {
                // These defaults stand in for target info when there is no connection; the array
                // is empty, so callers must not index into it.
                if (m_IPCObj == null)
                    return new TTargetInfo(1024, 0, 1.0, false, new double[] { }, Proto.SensorTypes.SENSOR_SINGLE_unknown);

                return m_IPCObj.IPC_TargetInfo;
                    
            }
        }

        /// <summary>
        /// the IPC callback class, each time main data are available main sw calls 
        /// this delegate member function
        /// </summary>
        private class IPC_CallBack : MarshalByRefObject, IRemote
        {
            /// <summary>
            /// called when our control software has new data at our side
            /// checks that pointer is not null and invokes the stored delegate, passing this callback object as sender.
            /// IRemote compatibility 
            /// </summary>
            /// <returns>0 on success</returns>
            public int IPC_DataCallBack()
            {
                // The handler is stored in a static field, so every clsIPC instance in the process
                // shares the most recently assigned handler.
                if (IPC_Data.newDataCallBack != null)
                {
                    //Just dynamically invoke the delegate   
                    IPC_Data.newDataCallBack.DynamicInvoke(new object[] { this });
                }

                return 0;
            }

            // ensure the object stays alive
            public override object InitializeLifetimeService()
            {
                // A null lease means this object never expires, so the host can call back at any
                // time until IPC_Exit unregisters it.
                return null;
            }//\EOF InitializeLifetimeService
        }//\EOC IPC_CallBack

        //some holding device for static variables to ensure they dont get overwritten
        public static class IPC_Data
        {
            // local storage of the callback ...
            public static AFTNewDataCallBack newDataCallBack;
        }

        /// <summary>
        /// new data callback delegate
        /// sender: Reference to the Sender Object
        /// </summary>
        public delegate void AFTNewDataCallBack(object sender);        

    }//\EOC clsIPC
}//\EON simHitran_IPC
