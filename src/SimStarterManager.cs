using System;
using System.Windows.Forms;
using System.Collections.Generic;
using WMDatabase;

namespace WMComms
{
    internal partial class SimStarterManager : IComms
    {
        //********************************************************************
        //Member Variables
        //********************************************************************
        private LiveDataHandler liveDataHandler;
        private StateChangeHandler stateChangeHandler;
        private NetSearchHandler netSearchHandler;
        private ParameterDownloadHandler parameterDownloadHandler;
        private ParameterUploadHandler parameterUploadHandler;
        private SingleParameterUploadHandler singleParameterUploadHandler;
        private SingleParameterDownloadHandler singleParameterDownloadHandler;
        private NetworkStatusHandler networkStatusHandler;
        private RegisterDataHandler registerDataHandler;
        private ReadTextHandler readTextHandler;
        public LogMessageDelegate logMessageDelegate;
        
        /// <summary>
        /// Starters simulated so far, at most one entry per address because PollStarter skips an
        /// address already present.
        /// </summary>
        private List<SimStarter> simStarters;
        /// <summary>
        /// Index into simStarters of the starter polled on the last slow tick, kept between 0 and
        /// Count-1 by OnStatusTmrTick.
        /// </summary>
        private int netPollIndex;
        /// <summary>
        /// Counts status ticks while a starter is active; when it reaches 4 the next tick sends
        /// live data for that starter instead of polling the network.
        /// </summary>
        private int liveDataCntr;
        /// <summary>
        /// Starter whose live data is sent on the fast path; null means only the slow round-robin
        /// poll runs.
        /// </summary>
        private SimStarter activeStarter;
        private System.Windows.Forms.Timer statusTimer;
        private ProductRecord[] productRecords;

        //Variables for PC/Starter parameter transfers
        private ParamDownloadEventArgs paramDownloadEventArgs;
        private ParamUploadEventArgs paramUploadEventArgs;
        private System.Windows.Forms.Timer paramTransferTimer;
        private ParameterSet uploadParamSet;
        /// <summary>
        /// Upload and download share one transfer timer, so only one of these two flags is set at a
        /// time and the tick handler checks upload first.
        /// </summary>
        private bool ParamUploadActive;
        /// <summary>
        /// Total parameters over all groups of the set being uploaded, used as the divisor for the
        /// percent on each tick.
        /// </summary>
        private int NumUploadParams;
        private int ParamUploadCntr;

        private bool ParamDownloadActive;
        /// <summary>
        /// Total parameters over all groups of the target starter's set, used as the divisor for
        /// the download percent.
        /// </summary>
        private int NumDownloadParams;
        private int ParamDownloadCntr;

        //Flag to control logging of timeouts in the event of a disconnect.
        private bool commsEnabled;

        internal SimStarterManager()
        {
        }

        /*******************************************************************
         * OPERATIONAL METHODS
         * *****************************************************************/

        //********************************************************************
        // PUBLIC METHODS
        //********************************************************************
        //
        // Method: public virtual void Initialise(void)
        //
        // Description: Initialise the comms object.
        //
        // Parameters:  none
        //
        // Returns: void
        //
        //********************************************************************
        public virtual void Initialise()
        {
            //Set up collections
            simStarters = new List<SimStarter>(0);

            //Other member variables
            activeStarter = null;
            netPollIndex = 0;
            liveDataCntr = 0;
            commsEnabled = false;
        }

        //********************************************************************
        // PUBLIC METHODS
        //********************************************************************
        //
        // Method: public virtual Boolean SetMode(CommsMode mode)
        //
        // Description: Called by the application when a comms mode is to be set.
        //
        // Parameters:  CommsMode mode = The mode in which the comms is to be set up
        //                               eg network, direct,data logger etc
        //
        // Returns: Bool = If the setting of the mode is succesful.
        //
        //********************************************************************
        public virtual bool SetMode(CommsMode mode)
        {
            // Data logger mode stops the simulated polling and reports every starter as off; other
            // modes change nothing here.
            if (mode == CommsMode.commsDataLoggerMode)
            {
                DisableComms();
            }
            return true;
        }

        public virtual void SetProductList(ProductRecord[] productList)
        {
            productRecords = productList;
        }

        public virtual string[] GetComPorts()
        {            
            return null;
        }

        public virtual int[] GetBaudRates()
        {
            return null;
        }
        public virtual bool SetBaudRate(int baudRate)
        {
            return true;
        }

        public virtual bool SetComPort(string portName)
        {
            return true;
        }
        
        public virtual bool SetNetworkParity(ParitySetting setting)
        {
            return true;
        }

        public virtual string[] GetProtocols()
        {
            return null;
        }

        public virtual bool SetProtocol(string ProtocolName)
        {
            return true;
        }

        public virtual void EnableComms()
        {
            // The timer is created once and kept, so repeated calls only restart it and never add
            // a second Tick handler.
            if (statusTimer == null)
            {
                statusTimer = new Timer();
                // One tick every 100 ms; with the active-starter rule of 4 counted ticks, live
                // data goes out on every fifth tick, about every 500 ms.
                statusTimer.Interval = 100;
                statusTimer.Tick += new EventHandler(OnStatusTmrTick);
            }
            
            // Resetting here restarts both the round-robin and the live-data wait on each enable.
            netPollIndex = 0;
            liveDataCntr = 0;
            statusTimer.Start();
        }

        public virtual void DisableComms()
        {
            if (statusTimer != null)
            {
                statusTimer.Stop();
            }

            //Go through and update states on each simStarter
            if (simStarters != null)
            {
                // Every known starter is reported off while the list is kept, so the next status
                // tick that finds a starter's State not off reports it flying again.
                foreach (SimStarter simStarter in simStarters)
                {
                    //Clear the last state.
                    simStarter.LastState = StarterStatus.starter_off;

                    //Raise an event to indicate the starter has gone offline.
                    StarterStateChangeEventArgs state;
                    state = new StarterStateChangeEventArgs();
                    state.Address = simStarter.Address;
                    state.State = StarterStatus.starter_off;
                    state.ModelNumberAvailable = true;

                    raise_StateChangeEvent(this, state);
                }
            }
        }

        /***********************************************************************
        * Method:     public virtual void SetCommsRetryCounter()
        * 
        * Discription:    Not used by the simulated starter; does nothing.
        * 
        * Parameters:     retryCount = the number of retries
        * 
        * Return Value:   void
        *          
        **********************************************************************/
        public virtual void SetCommsRetryCounter(int retryCount)
        {
        }

        /***********************************************************************
        * Method:     public virtual void SetActiveStarter(int Address)
        * 
        * Discription:    This function allows us to choose a new starter to 
        *                 view. It will increase polling rate for this 
        *                 starter.
        * 
        * Parameters:     int Address = address of starter to view
        * 
        * Return Value:   void
        *          
        **********************************************************************/
        public virtual void SetActiveStarter(int Address)
        {
            // An unknown address leaves activeStarter null, which turns off the fast live-data
            // path.
            activeStarter = GetSimStarter(Address);
        }

        /***********************************************************************
        * Method:     public virtual void ClearActiveStarter()
        * 
        * Discription:    This function should be called whenever we navigate 
        *                 away from any screen which displays reads live data 
        *                 from a starter. It will cause our polling of this 
        *                 starter to go back down to normal.
        * 
        * Parameters:     void
        * 
        * Return Value:   void
        *          
        **********************************************************************/
        public virtual void ClearActiveStarter()
        {
            activeStarter = null;
        }

        /***********************************************************************
        * Method:     public virtual void SendCommand(byte Command, byte address)
        * 
        * Discription:    This function sends a command to an individual starter.
        * 
        * Parameters:     command = The Bus command to send
        *                 address = Address of slave device           
        * 
        * Return Value:   void
        *          
        **********************************************************************/
        public virtual void SendCommand(StarterCommand command, int Address)
        {
            SimStarter ss = null;
            ss = GetSimStarter(Address);

            //Only execute the command if we can find the corresponding simStarter.
            if (ss != null)
            {
                ss.RunCommand(command);
            }
        }

        /***********************************************************************
        * Method:     public virtual void SendGroupCommand(StarterCommand Command, 
        *                                                   UInt16 [] Addresses)
        * 
        * Discription:    This function sends a command to a group of starters.
        * 
        * Parameters:     command = The Bus command to send
        *                 addresses = Addresses of slave devices           
        * 
        * Return Value:   void
        *          
        **********************************************************************/
        public virtual void SendGroupCommand(StarterCommand Command, List<int> Addresses)
        {
            //Send command to each starter sequentially.
            foreach (int Address in Addresses)
            {
                // The 200 ms wait comes before each command, so a group of n starters blocks the
                // calling (UI) thread for n × 200 ms, for example 1 second for 5 starters.
                System.Threading.Thread.Sleep(200);
                SendCommand(Command, Address);
            }
        }

        /***********************************************************************
        * Method:     public virtual void DownloadParameters(
        *                                           ParameterSet psTemplate, 
        *                                           int StarterAddress,
        *                                           Boolean checkParamLimits)
        * 
        * Discription:    This function reads a parameter set from the starter 
        *                 into the supplied parameter set template.
        * 
        * Parameters:     psTemplate = A sparse parameter set containing all the
        *                              parameters we are trying to match.                            
        *                 StarterAddress = Address of slave device           
        *                 checkParamLimits = To ensure starter downloads are flash memory              
        * Return Value:   void
        *          
        **********************************************************************/
        public virtual void DownloadParameters(WMDatabase.ParameterSet psTemplate, int StarterAddress, Boolean checkParamLimits)
        {
            SimStarter ss = null;
            // A null result is not handled; the starter must already have been added by
            // PollStarter.
            ss = GetSimStarter(StarterAddress);

            //Calculate total number of params to download
            NumDownloadParams = 0;
            foreach (ParamGroupRecord pGroup in ss.ParamSet.ParameterGroups)
            {
                // The total sets how many 20 ms ticks the download lasts; 50 parameters take about
                // 1 second.
                NumDownloadParams += pGroup.ParameterList.Length;
            }


            
            //Flag parameter download active
            ParamDownloadCntr = 0;
            // Clearing the upload flag makes this download take over the shared timer from an
            // upload that has not finished.
            ParamUploadActive = false;
            ParamDownloadActive = true;

            paramDownloadEventArgs = new ParamDownloadEventArgs(StarterAddress);


            //Start param transfer timer
            if (paramTransferTimer == null)
            {
                paramTransferTimer = new Timer();
                paramTransferTimer.Tick += new EventHandler(OnParamTransferTmrTick);
            }

            //Have a fast tick on param transfer so parameters transfer quickly
            paramTransferTimer.Interval = 20;
            paramTransferTimer.Start();
        }

        /***********************************************************************
        * Method:     public virtual void CancelParamDownload(void)
        * 
        * Discription:    This function Cancels a parameter download.
        * 
        * Parameters:     none                      
        * 
        * Return Value:   void
        *          
        **********************************************************************/
        public virtual void CancelParamDownload()
        {
            //Stop transfer tmr
            paramTransferTimer.Stop();

            ParamDownloadActive = false;
        }

        /***********************************************************************
        * Method:    public virtual void UploadParameters( ParameterSet ps, 
        *                                                  int StarterAddress)
        * 
        * Discription:    This function uploads a parameter set to a Starter.
        * 
        * Parameters:     ps = The parameter set to upload                      
        *                 StarterAddress = Address of slave device                  
        *                 
        * Return Value:   void
        *          
        **********************************************************************/
        public virtual void UploadParameters(WMDatabase.ParameterSet ps, int StarterAddress)
        {
            //Some vars to calculate percentage of upload complete
            uploadParamSet = ps;

            //Calculate total number of params to upload
            NumUploadParams = 0;
            ParamUploadCntr = 0;

            foreach (ParamGroupRecord pGroup in ps.ParameterGroups)
            {
                NumUploadParams += pGroup.ParameterList.Length;
            }

            //Start Timer to transfer parameters
            paramUploadEventArgs = new ParamUploadEventArgs(StarterAddress);

            //Flag parameter upload active
            ParamDownloadActive = false;
            ParamUploadActive = true;


            if (paramTransferTimer == null)
            {
                paramTransferTimer = new Timer();
                paramTransferTimer.Tick += new EventHandler(OnParamTransferTmrTick);
            }

            //Have a fast tick on param transfer so parameters transfer quickly
            paramTransferTimer.Interval = 20;
            paramTransferTimer.Start();
        }

        /***********************************************************************
        * Method:     public virtual void UploadParameter(int parameterIndex,
        *                                                  int parameterValue,
        *                                                  string parameterName,
        *                                                  int starterAddress)
        * 
        * Discription:    This function allows us to upload a single parameter to
        *                 the starter. It works by finding the parameter, setting its
        *                 value.
        * 
        * Parameters:     parameterIndex = The Index of the parameter on the starter.
        *                  parameterValue = The new value of this param
        *                  parameterName  = Name of parameter to set.
        *                  starterAddress = Address of slave.              
        * 
        * Return Value:   void
        *          
        **********************************************************************/
        public virtual void UploadParameter(int parameterIndex, 
                                            int parameterValue, 
                                            string parameterName,
                                            int starterAddress)
        {
            ParamUploadEventArgs paramUploadEventArgs;
            int totalParams = 0;

            SimStarter ss;
            ss = GetSimStarter(starterAddress);

            paramUploadEventArgs = new ParamUploadEventArgs(starterAddress);
            paramUploadEventArgs.ParameterName = parameterName;
            paramUploadEventArgs.UploadComplete = false;
            // Starts as an error and becomes complete only if a parameter with the given name is
            // found.
            paramUploadEventArgs.UploadError = true;

            //Update the param we want to update 
            if (ss != null)
            {
                foreach (ParamGroupRecord pGroup in ss.ParamSet.ParameterGroups)
                {
                    totalParams += pGroup.ParameterList.Length;
                    // Groups are skipped until the running total of parameters reaches
                    // parameterIndex, for example index 12 with groups of 10 and 8 starts the name
                    // search in the second group; after that every later group is also searched by
                    // name.
                    if (totalParams >= parameterIndex)
                    {
                        foreach (ParameterRecord param in pGroup.ParameterList)
                        {
                            // Matching is by name only, so every parameter in the searched groups
                            // with this name gets the new value.
                            if (param.Name == parameterName)
                            {
                                param.Setting = parameterValue;
                                paramUploadEventArgs.UploadComplete = true;
                                paramUploadEventArgs.UploadError = false;
                            }
                        }
                    }
                }
            }
            
            //Raise a param upload event to notify upper levels of completed trasnfer
            raise_SingleParameterUploadEvent(this, paramUploadEventArgs);
        }

        /***********************************************************************
        * Method:    public virtual void DownloadParameter(int parameterIndex, 
        *                                                   int starterAddress, 
        *                                                   string parameterName)
        * 
        * Discription:    Not used by the simulated starter; does nothing.
        * 
        * Parameters:     parameterIndex = The Index of the parameter on the starter.
        *                 starterAddress = Address of slave device.
        *                 parameterName  = Name of paramter
        * 
        * Return Value:   void
        *          
        **********************************************************************/
        public virtual void DownloadParameter(int parameterIndex, 
                                              int starterAddress,
                                              string parameterName)
        {
        }

        /***************************************************************************
        * Method:    public virtual void ReadRegisters(int starterAddress,
        *                                              int startingRegister,
        *                                              int registerCount)
        * 
        * Discription:    Not used by the simulated starter; does nothing.
        * 
        * Parameters:     starterAddress = Address of slave device.
        *                 startingRegister = The register we want to start reading from.
        *                 registerCount = The number of registers to read.
        * 
        * Return Value:   void
        *          
        ******************************************************************************/
        public virtual void ReadRegisters(int starterAddress,
                                          int startingRegister,
                                          int registerCount)
        {
        }
        
        /***************************************************************************
        * Method:    public void ReadText();
        * 
        * Description:   Not used by the simulated starter; does nothing.
        * 
        * Parameters:   starterAddress = Address of slave device.
        *               primaryAddressPntr = The pointer which contains the text's address in the register area.
        *               secondaryAddressPntr = The pointer to an attribute of which string we are downloading eg Trip/Event text.
        *               supplementaryIndex = A supplementary adjustment (e.g Event Index) added to the secondaryAddressPointer to ensure
        *                                    we pick the correct register.
        * 
        * Returns:       Nothing
        * 
        * ***************************************************************************/
        public virtual void ReadText(int starterAddress,
                                     int primaryAddressPntr,
                                     int supplementaryIndex,
                                     int startingRegister,
                                     int secondaryAddressPntr,
                                     System.Text.Encoding encoding)
        {
        }

        /***********************************************************************
        * Method:     public virtual void CancelParamUpload()
        * 
        * Discription:    This function cancels the current parameter upload.
        * 
        * Parameters:     void                                     
        * 
        * Return Value:   void
        *          
        **********************************************************************/
        public virtual void CancelParamUpload()
        {
            //Stop transfer tmr
            paramTransferTimer.Stop();

            ParamUploadActive = false;
        }
        
        /***********************************************************************
        * Method:     public virtual void StartNetSearch(void)
        * 
        * Discription:    Net search is not used by the simulated starter; 
        *                 does nothing.
        * 
        * Parameters:     none
        * 
        * Return Value:   void
        *          
        **********************************************************************/
        public virtual void StartNetSearch()
        {
        }

        /***********************************************************************
        * Method:     public virtual void CancelNetSearch(void)
        * 
        * Discription:    Net search is not used by the simulated starter; 
        *                 does nothing.
        * 
        * Parameters:     none
        * 
        * Return Value:   void
        *          
        **********************************************************************/
        public virtual void CancelNetSearch()
        {
        }
        
        /***********************************************************************
        * Method:    public virtual void PollStarter(NetStarterInfo netStarterInfo)
        * 
        * Discription:    Called by the application when it needs the comms object to poll 
        *                 a starter - one at a time.
        * 
        * Parameters:     netStarterInfo = a structure holding information about
        *                                  the starter to poll.
        * 
        * Return Value:   void
        *          
        **********************************************************************/
        public virtual void PollStarter(NetStarterInfo netStarterInfo)
        {
            //Add the starter to our internal list of simulated starters, by construction of a 
            //SimStarter class.  If the starter has already been added, do nothing.
            bool alreadyAdded = false;

            // An address that is already known is not added again, and its existing SimStarter and
            // parameter set stay as they are.
            if (GetSimStarter(netStarterInfo.Address) != null)
            {
                //We have already added this starter.
                alreadyAdded = true;
            }

            GetParamValueDelegate parameterDelegate;
            parameterDelegate = new GetParamValueDelegate(GetParamValue);


            // The new starter gets GetParamValue as its parameter delegate, so it can read values
            // through this manager.
            if (!alreadyAdded)
            {
                //Add a SimStarter to our list with a basic set of starter values.
                simStarters.Add(new SimStarter(netStarterInfo.Address,
                                               netStarterInfo.ModelIndex,
                                               netStarterInfo.ProductCode,
                                               netStarterInfo.ParamSet,
                                               parameterDelegate));
            }

            //Enable comms if it is off.
            if (commsEnabled == false)
            {
                // Runs on every call while commsEnabled stays false, restarting the poll from
                // index 0 each time.
                EnableComms();
            }
        }

        /***********************************************************************
        * Method:     public virtual void RemoveNetStarter(UINT16 address)
        * 
        * Discription:    This is called by the net search code to remove a starter from the network
        * 
        * Parameters:     address = the address of the starter
        * 
        * Return Value:   void
        *          
        **********************************************************************/
        public virtual void RemoveNetStarter(int address)
        {
            StarterStateChangeEventArgs state;
            state = null;
            SimStarter simStarter;
            simStarter = null;

            //Find the starter and remove it from our list
            simStarter = GetSimStarter(address);

            if (simStarter != null)
            {
                // The offline event below is raised even when the address was not in the list.
                simStarters.Remove(simStarter);
            }

            //Ensure we clear any active starter information.
            if ((activeStarter != null) && (activeStarter.Address == address))
            {
                activeStarter = null;
            }

            //Raise an event to indicate the starter has gone offline.
            state = new StarterStateChangeEventArgs();
            state.Address = address;
            state.State = StarterStatus.starter_off;
            state.ModelNumberAvailable = true;

            raise_StateChangeEvent(this, state);
        }
        
        /***********************************************************************
        * Method:    public virtual void UpdateSixWireFlag()
        * 
        * Discription:    Used to update a starters 6 wire flag - it is unique as it 
        *                 can be changed when the starter is not flying (offline)
        * 
        * Parameters:     flag = the state of the flag (connected/disconnected)
        *                 address = the starter's address
        * 
        * Return Value:   void
        *          
        **********************************************************************/
        public virtual void UpdateSixWireFlag(int address, bool sixWireEnabled)
        {
        }

        /***********************************************************************
        * Method:     public virtual Boolean IsStarterOnline(UINT16 address)
        * 
        * Discription:    This is used by the health monitor to determine if a
        *                 starter is in the system
        * 
        * Parameters:     address = the starter's address
        * 
        * Return Value:   void
        *          
        **********************************************************************/
        public virtual bool IsStarterOnline(int address)
        {
            bool onLine = false;

            if (GetSimStarter(address) != null)
            {
                onLine = true;
            }

            return onLine;
        }

        public virtual void SimulateTrip(int address, int tripCode)
        {
            SimStarter simStarter = null;
            
            //Get the starter
            simStarter = GetSimStarter(address);

            if (simStarter != null)
            {
                simStarter.ForceTrip(tripCode);
            }
        }

        /***********************************************************************
        * Method:    public virtual void RegisterLogMessageDelegate(
        *                                    LogMessageDelegate logCallback)
        * 
        * Discription:    This is used to register a comms log call back with the 
        *                 comms object.
        * 
        * Parameters:     logCallback = the delegate to the winmaster comms log 
        * 
        * Return Value:   void
        *          
        **********************************************************************/
        public virtual void RegisterLogMessageDelegate(LogMessageDelegate logCallback)
        {
            logMessageDelegate = logCallback;
        }

        /***********************************************************************
        * Method:    public virtual void RegisterGetMessageDelegate(
        *                                    GetMessageDelegate logCallback)
        * 
        * Discription:    This is used to register a comms log call back with the 
        *                 comms object.
        * 
        * Parameters:     logCallback = the delegate to the winmaster comms log 
        * 
        * Return Value:   void
        *          
        **********************************************************************/
        public virtual void RegisterGetMessageDelegate(GetMessageDelegate logCallback)
        {
            return;
        }

        /***********************************************************************
        * Method:     public virtual void Shutdown()
        * 
        * Discription:    This is used so disable and shutdown this object.
        * 
        * Parameters:     none
        * 
        * Return Value:   void
        *          
        **********************************************************************/
        public virtual void Shutdown()
        {
            //Used should have manually drop each starter before exiting WinMaster
            DisableComms();
        }

        //hook up events
        public virtual event LiveDataHandler LiveDataEvent
        {
            add
            {
                this.liveDataHandler = (LiveDataHandler)System.Delegate.Combine(this.liveDataHandler,
                    value);
            }
            remove
            {
                this.liveDataHandler = (LiveDataHandler)System.Delegate.Remove(this.liveDataHandler,
                    value);
            }
        }
        protected virtual void raise_LiveDataEvent(object sender,
            LiveDataEventArgs e)
        {
            LiveDataHandler handler = this.liveDataHandler;
            // The handler is copied to a local before the null check, so a handler removed between
            // the check and the call cannot cause a null invoke; the other raise_ methods work the
            // same way.
            if (handler != null)
            {
                handler.Invoke(sender, e);
            }
        }

        public virtual event StateChangeHandler StateChangeEvent
        {
            add
            {
                this.stateChangeHandler = (StateChangeHandler)System.Delegate.Combine(
                    this.stateChangeHandler, value);
            }
            remove
            {
                this.stateChangeHandler = (StateChangeHandler)System.Delegate.Remove(this.stateChangeHandler,
                    value);
            }
        }
        protected virtual void raise_StateChangeEvent(object sender,
            StarterStateChangeEventArgs e)
        {
            StateChangeHandler handler = this.stateChangeHandler;
            if (handler != null)
            {
                handler.Invoke(sender, e);
            }
        }

        public virtual event NetSearchHandler NetSearchEvent
        {
            add
            {
                this.netSearchHandler = (NetSearchHandler)System.Delegate.Combine(this.netSearchHandler,
                    value);
            }
            remove
            {
                this.netSearchHandler = (NetSearchHandler)System.Delegate.Remove(this.netSearchHandler,
                    value);
            }
        }
        protected virtual void raise_NetSearchEvent(object sender,
            NetSearchEventArgs e)
        {
            NetSearchHandler handler = this.netSearchHandler;
            if (handler != null)
            {
                handler.Invoke(sender, e);
            }
        }

        public virtual event ParameterDownloadHandler ParameterDownloadEvent
        {
            add
            {
                this.parameterDownloadHandler = (ParameterDownloadHandler)System.Delegate.Combine(
                    this.parameterDownloadHandler, value);
            }
            remove
            {
                this.parameterDownloadHandler = (ParameterDownloadHandler)System.Delegate.Remove(
                    this.parameterDownloadHandler, value);
            }
        }
        protected virtual void raise_ParameterDownloadEvent
            (object sender, ParamDownloadEventArgs e)
        {
            ParameterDownloadHandler handler = this.parameterDownloadHandler;
            if (handler != null)
            {
                handler.Invoke(sender, e);
            }
        }

        public virtual event ParameterUploadHandler ParameterUploadEvent
        {
            add
            {
                this.parameterUploadHandler = (ParameterUploadHandler)System.Delegate.Combine(
                    this.parameterUploadHandler, value);
            }
            remove
            {
                this.parameterUploadHandler = (ParameterUploadHandler)System.Delegate.Remove(
                    this.parameterUploadHandler, value);
            }
        }
        protected virtual void raise_ParameterUploadEvent(object sender,
            ParamUploadEventArgs e)
        {
            ParameterUploadHandler handler = this.parameterUploadHandler;
            if (handler != null)
            {
                handler.Invoke(sender, e);
            }
        }

        public virtual event SingleParameterUploadHandler
            SingleParameterUploadEvent
        {
            add
            {
                this.singleParameterUploadHandler = (SingleParameterUploadHandler)
                    System.Delegate.Combine(this.singleParameterUploadHandler, value);
            }
            remove
            {
                this.singleParameterUploadHandler = (SingleParameterUploadHandler)
                    System.Delegate.Remove(this.singleParameterUploadHandler, value);
            }
        }
        protected virtual void raise_SingleParameterUploadEvent
            (object sender, ParamUploadEventArgs e)
        {
            SingleParameterUploadHandler handler = this.singleParameterUploadHandler;
            if (handler != null)
            {
                handler.Invoke(sender, e);
            }
        }

        public virtual event SingleParameterDownloadHandler
            SingleParameterDownloadEvent
        {
            add
            {
                this.singleParameterDownloadHandler = (SingleParameterDownloadHandler)
                    System.Delegate.Combine(this.singleParameterDownloadHandler, value);
            }
            remove
            {
                this.singleParameterDownloadHandler = (SingleParameterDownloadHandler)
                    System.Delegate.Remove(this.singleParameterDownloadHandler, value);
            }
        }
        protected virtual void raise_SingleParameterDownloadEvent
            (object sender, ParamDownloadEventArgs e)
        {
            SingleParameterDownloadHandler handler = this.singleParameterDownloadHandler;
            if (handler != null)
            {
                handler.Invoke(sender, e);
            }
        }

        public virtual event NetworkStatusHandler NetworkStatusEvent
        {
            add
            {
                this.networkStatusHandler = (NetworkStatusHandler)System.Delegate.Combine(
                    this.networkStatusHandler, value);
            }
            remove
            {
                this.networkStatusHandler = (NetworkStatusHandler)System.Delegate.Remove(
                    this.networkStatusHandler, value);
            }
        }
        protected virtual void raise_NetworkStatusEvent(object sender,
            NetworkStatusEventArgs e)
        {
            NetworkStatusHandler handler = this.networkStatusHandler;
            if (handler != null)
            {
                handler.Invoke(sender, e);
            }
        }

        public virtual event RegisterDataHandler RegisterDataEvent
        {
            add
            {
                this.registerDataHandler = (RegisterDataHandler)System.Delegate.Combine(
                    this.registerDataHandler, value);
            }
            remove
            {
                this.registerDataHandler = (RegisterDataHandler)System.Delegate.Remove(
                    this.registerDataHandler, value);
            }
        }
        protected virtual void raise_RegisterDataEvent(object sender,
            RegisterEventArgs e)
        {
            RegisterDataHandler handler = this.registerDataHandler;
            if (handler != null)
            {
                handler.Invoke(sender, e);
            }
        }

        public virtual event ReadTextHandler ReadTextEvent
        {
            add
            {
                this.readTextHandler = (ReadTextHandler)System.Delegate.Combine(
                    this.readTextHandler, value);
            }
            remove
            {
                this.readTextHandler = (ReadTextHandler)System.Delegate.Remove(
                    this.readTextHandler, value);
            }
        }
        protected virtual void raise_ReadTextEvent(object sender,
            ReadTextEventArgs e)
        {
            ReadTextHandler handler = this.readTextHandler;
            if (handler != null)
            {
                handler.Invoke(sender, e);
            }
        }

        //WinMaster Communication
        public void OnCommandReceived(StarterCommand command, int address)
        {
        }

        public void OnWinMasterClosed()
        {
        }

        public void OnLiveDataReceived(LiveDataEventArgs liveData)
        {
        }

        public void OnParamSetReceived(ParameterSet ps)
        {
        }

        public void OnParamSetUpload(int address, ParameterSet ps)
        {
        }

        public void OnParamSetRequest(int address)
        {
        }

        public virtual bool LogNetworkTraffic
        {
            set
            {
            }
        }

        private void OnParamTransferTmrTick(object sender, EventArgs e)
        {
            if (ParamUploadActive == true)
            {
                ParamUploadCntr++;
                // Integer percent; 3 of 8 parameters gives 37. A parameter set with no parameters
                // makes the divisor zero and throws DivideByZeroException.
                int perc = (ParamUploadCntr * 100) / NumUploadParams;
                paramUploadEventArgs.Percent = perc;

                //Ensure we don't have a problem upon reaching maximum.
                if (ParamUploadCntr >= NumUploadParams)
                {
                    //Task complete
                    paramUploadEventArgs.UploadComplete = true;
                    paramTransferTimer.Stop();
                    SimStarter ss = null;
                    ss = GetSimStarter(paramUploadEventArgs.StarterAddress);
                    // The uploaded set replaces the starter's set only when the transfer is
                    // complete; a cancelled upload leaves the old set. Throws if the starter was
                    // removed during the upload.
                    ss.ParamSet = uploadParamSet;
                }
                else
                {
                    paramUploadEventArgs.UploadComplete = false;
                }

                //Raise a param upload event
                raise_ParameterUploadEvent(this, paramUploadEventArgs);
            }
            else if (ParamDownloadActive == true)
            {
                ParamDownloadCntr++;
                // Integer percent with the same zero-divisor rule as the upload.
                int perc = (ParamDownloadCntr * 100) / NumDownloadParams;
                paramDownloadEventArgs.Percent = perc;

                //Ensure we don't have a problem upon reaching maximum.
                if (ParamDownloadCntr >= NumDownloadParams)
                {
                    SimStarter ss = null;
                    ss = GetSimStarter(paramDownloadEventArgs.StarterAddress);

                    // The starter's current set is attached only to the final event; earlier
                    // progress events carry no set.
                    paramDownloadEventArgs.ParamSet = ss.ParamSet;

                    //Task complete
                    paramDownloadEventArgs.DownloadComplete = true;
                    paramTransferTimer.Stop();
                }
                else
                {
                    paramDownloadEventArgs.DownloadComplete = false;
                }

                //Raise a param download event
                raise_ParameterDownloadEvent(this, paramDownloadEventArgs);
            }

        }

        private SimStarter GetSimStarter(int address)
        {
            //This function is used to return a sim starter object from the simStarter
            //list.

            SimStarter retStarter;
            retStarter = null;

            if (simStarters != null)
            {
                // The whole list is always scanned, so if an address appeared twice the last match
                // would be returned.
                foreach (SimStarter starter in simStarters)
                {
                    if (starter.Address == address)
                    {
                        retStarter = starter;
                    }
                }
            }

            return retStarter;
        }


        private void OnStatusTmrTick(object sender, EventArgs e)
        {
            //NOTE This polling is quite complex and incorporates various
            //     polling speeds. There is one type of polling to speed up
            //     the poll of a selected starter - to make the view live,
            //     and another to update all SimStarters going through them 
            //     at a slower rate.

            LiveDataEventArgs liveData = null;

            StarterStateChangeEventArgs stateChange;
            stateChange = null;

            StarterStateChangeEventArgs activeStateChange;
            activeStateChange = null;

            //Increase the counter to allow us to raise events to the host
            if (liveDataCntr >= 4 && (activeStarter != null))
            {
                //We have waited enough - raise an event and reset the counter.
                
                //Do the "fast" update of the active starter.

                liveData = new LiveDataEventArgs();
                liveData.Address = activeStarter.Address;
                liveData.Current = activeStarter.Current;
                // Temperature is fixed at 50 in the simulated live data.
                liveData.Temperature = 50;
                liveData.StarterState = activeStarter.State;
                liveData.ModelNumberAvailable = true;
                liveData.TripCode = activeStarter.TripCode;

                if (activeStarter.LastState != activeStarter.State)
                {
                    liveData.StateChanged = true;
                }
                else
                {
                    liveData.StateChanged = false;
                }

                raise_LiveDataEvent(this, liveData);

                //Now update the state in the event we have just gone from off to flying.
                if (activeStarter.State != activeStarter.LastState)
                {
                    
                    activeStateChange = new StarterStateChangeEventArgs();
                    
                    // Only an off-to-running change of the active starter raises a state event,
                    // and it reports flying; other changes show up only as StateChanged in live
                    // data.
                    if ((activeStarter.LastState == StarterStatus.starter_off) &&
                        (activeStarter.State != StarterStatus.starter_off))
                    {
                        //Update the host on the state change of a flying starter.
                        activeStateChange.Address = activeStarter.Address;
                        activeStateChange.State = StarterStatus.starter_flying;
                        activeStateChange.ModelNumberAvailable = true;

                        raise_StateChangeEvent(this, activeStateChange);
                    }

                    // Updating LastState here means the slow poll will not report this same change
                    // a second time.
                    activeStarter.LastState = activeStarter.State;
                }


                //Restart the counter
                liveDataCntr = 0;
            }
            else if(simStarters.Count > 0)
            {
                //We want to do the slower update of the network.
                //Rotate the net poll index and set the active starter status
                //to the required value.
                netPollIndex++;

                //Send a request to each starter - one at a time - including the active one.
                //(Note if there are more than 1 simStarter).
                if (netPollIndex >= simStarters.Count)
                {
                    netPollIndex = 0;
                }

                //Check if the current SimStarter matches the active SimStarter (if there is one)
                //and handle this case as we don't want to poll the current SimStarter
                if (activeStarter != null)
                {
                    if (simStarters.Count > 1)
                    {
                        //Get a new SimStarter as current SimStarter in the list
                        //is the one we are flying.
                        int skipCount = 0;
                        // The active starter is skipped because the fast path reports it; the loop
                        // stops after Count+1 steps if no other address is found.
                        while (simStarters[netPollIndex].Address == activeStarter.Address)
                        {
                            netPollIndex++;
                            if (netPollIndex >= simStarters.Count)
                            {
                                netPollIndex = 0;
                            }

                            //Check to see if there are any other simulated starters in the network - we may have only one
                            //SimStarter in the network - in which case we don't want to endlessly loop looking for another
                            //starter type.
                            skipCount++;
                            if (skipCount > simStarters.Count)
                            {
                                break;
                            }
                        }
                    }
                }

                //Handle the update of the state in the event the status has changed.
                //Note - we must handle a case where we get a tiem out but there is no starter
                //state change - eg. in the case when a starter has been powered off already.
                if (simStarters[netPollIndex].State != simStarters[netPollIndex].LastState)
                {
                    stateChange = new StarterStateChangeEventArgs();
                    stateChange.Address = simStarters[netPollIndex].Address;
                    stateChange.State = simStarters[netPollIndex].State;
                    stateChange.TripCode = simStarters[netPollIndex].TripCode;
                    stateChange.ModelNumberAvailable = true;

                    // A change from off to any other state is reported as flying; other changes
                    // report the real State along with the trip code.
                    if ((simStarters[netPollIndex].LastState == StarterStatus.starter_off) &&
                        (simStarters[netPollIndex].State != StarterStatus.starter_off))
                    {
                        stateChange.State = StarterStatus.starter_flying;
                        stateChange.ModelNumberAvailable = true;

                        raise_StateChangeEvent(this, stateChange);
                    }
                    else
                    {
                        raise_StateChangeEvent(this, stateChange);
                    }

                    simStarters[netPollIndex].LastState = simStarters[netPollIndex].State;
                }
            }

            //Only update the counter if we have an active starter.
            if (activeStarter != null)
            {
                liveDataCntr++;
            }
        }
    }
}
