/*
 * Runs a helper I/O server as a child process and exposes its VISA, SICL-style and
 * conflict-manager calls as local methods that report failure through return values instead of
 * exceptions. Initialize has InitializeRemoteServer reserve a unique port name, StartRemoteServer
 * launches the server executable with this process's id and that name, and a remoting proxy to the
 * server object is then stored in _IORemoteClient and polled with Ready. Every forwarding method
 * reaches the server through RemoteLibraryObject, catches any exception, logs it unless
 * Dispose(true) has begun, and returns a fixed default. Dispose or the finalizer kills the child
 * process and drops the proxy, and from then on every call returns its default. SiclOpen also
 * keeps a local error code that SiclIgeterrno reports once.
 */
using System;
using System.Text;
using System.Runtime.Remoting;
using System.Diagnostics;
using System.Threading;
using Agilent.ACE2.Shared.Interface_Definitions;
using Agilent.TMFramework.Connectivity.IOServer;
using Connectivity.CommonOsAbstractions;
using Agilent.ACE2.Shared.Utilities;

namespace Agilent.ACE2.Shared.Discovery
{
    /// <summary>
    /// IORemoteClient Class
    /// </summary>
    public class IORemoteClient : IIORemoteClient, IDisposable, IVisaIo, ISiclIo, IVisaConflictManagerIo
    {
        /// <summary>
        /// IORemoteClient Constructor
        /// </summary>
        /// <param name="useAgilentVisa">Determines which version of VISA the ACE Driver should use.</param>
        /// <param name="force32Bit">Determines if the desired IOServer version (exe) should be 32-bit.</param>
        /// <param name="log">Reference to ACE log object.</param>
        internal IORemoteClient(bool useAgilentVisa, bool force32Bit, IAceLog log)
        {
            // Only stores settings; no process is started until Initialize. Any forwarding call
            // made before then hits a null proxy, throws inside its try and returns its default.
            this.UseAgilentVisa = useAgilentVisa;
            this.Force32bit = force32Bit;
            // The log may be null; every logging site checks it first, so a null log only silences
            // messages and never changes results.
            _log = log;
        }


        ~IORemoteClient()
        {
            // Runs only when Dispose was never called, because Dispose removes this object from
            // the finalization queue. Passing false leaves _disposing unset, yet the child process
            // is still killed here.
            Dispose(false);
        }


        /// <summary>
        /// Initialize IORemoteClient object.
        /// </summary>
        /// <exception cref="RemotingException"></exception>
        public void Initialize()
        {
            // The boolean result is not read; success is judged below by whether
            // RemoteLibraryObject was set. Passing false puts 'False' as the test-mode argument on
            // the child's command line.
            this.InitializeRemoteServer(false);

            // Null here means the child failed to start, did not become idle within the wait, or
            // no proxy was obtained. Initialize then returns quietly, and every later forwarding
            // call returns its default.
            if (this.RemoteLibraryObject != null)
            {
                //
                //if Ready() is called before the Virtual TM client has been initialized, a virtual TM client will not register with Coral!
                //therefore, the Ready call needs to be in a retry loop
                //
                const int MAX_READY_TRYS = 10; //total number of Ready tries
                // Up to ten attempts, 100 ms apart, so Ready is retried for roughly one second
                // plus call time. Example: failures on tries 1 and 2 and success on try 3 log two
                // failure messages and then 'succeeded on try 3 of 10'.
                for (int readyCount = 1; readyCount <= MAX_READY_TRYS; readyCount++)
                {
                    try
                    {
                        // On success, control falls through to the break after the catch, which
                        // ends the loop.
                        this.RemoteLibraryObject.Ready();
                        // Success is logged only when an earlier try failed, so a first-try
                        // success leaves nothing in the log.
                        if (readyCount > 1)
                            if (_log != null) 
                                _log.Message(string.Format("{0} succeeded on try {1} of {2}", this.PortName, readyCount, MAX_READY_TRYS), "IORemoteClient.Initialize");
                    }
                    catch (Exception ex)
                    {
                        // Tries 1 to 9 log, wait and loop again; only try 10 takes the else branch
                        // that gives up.
                        if (readyCount < MAX_READY_TRYS)
                        {
                            if (_log != null) 
                                _log.Message(string.Format("{0} failed on try {1} of {2}", this.PortName, readyCount, MAX_READY_TRYS), "IORemoteClient.Initialize");
                            // Blocks the calling thread; nine failed tries add about 900 ms of
                            // sleep before the last one.
                            System.Threading.Thread.Sleep(100);
                            // continue skips the break at the end of the loop body; it is the only
                            // path that repeats the loop.
                            continue;
                        }
                        else
                        {
                            if (_log != null) 
                                _log.Message(string.Format("{0} failed on try {1} of {2}", this.PortName, readyCount, MAX_READY_TRYS), "IORemoteClient.Initialize");
                            if (_log != null) 
                                _log.Error(ex.ToString(), string.Empty);
                            // Kills the child after the last failure. _IORemoteClient keeps its
                            // proxy here, so later forwarding calls reach a stopped process,
                            // throw, and return their defaults.
                            this.StopRemoteServer();
                        }
                    }
                    // Reached after a success or after the tenth failure; both end the loop.
                    break;
                }

                // Called directly on the proxy rather than through the SetUseAgilentVisa wrapper.
                // It runs even when every Ready try failed, and any remoting exception it raises
                // leaves Initialize, which is the documented RemotingException.
                this.RemoteLibraryObject.SetUseAgilentVisa(this.UseAgilentVisa);
            }
        }


        /// <summary>
        /// Dispose IORemoteClient object.
        /// </summary>
        public void Dispose()
        {
            // Dispose(true) sets _disposing before the server is killed. That silences error
            // logging in every forwarding method for the rest of this object's life.
            this.Dispose(true);
            // Take this object off the finalization(Finalize()) queue
            // to prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }


        /// <summary>
        /// Disposes of the resources (other than memory) used by IORemoteClient object.
        /// </summary>
        /// <param name="disposing">true: safe to free other objects;
        /// false: called from finalizer, only clean up native resources.
        /// </param>
        private void Dispose(bool disposing)
        {
            // Repeated Dispose calls, or a finalizer run after a Dispose that was not suppressed,
            // skip the shutdown. StopRemoteServer also accepts a null _server.
            if (! _disposed)
            {
                if (disposing)
                {
                    // Set only on the explicit path. Forwarding methods check it and skip logging,
                    // so errors caused by the teardown itself are not reported.
                    _disposing = true;
                }

                // Kills the child process on both paths, including when called from the finalizer.
                this.StopRemoteServer();
                _server = null;
                // Clearing the proxy makes every later forwarding call throw a
                // NullReferenceException inside its try. The catch turns that into the method's
                // default result.
                _IORemoteClient = null;
            }
            // Set outside the if, so repeated calls simply set it again.
            _disposed = true;
        }


        //----------------------------------------------------------------------------------------
        public bool UseAgilentVisa { get; set; }


        /// <summary>
        /// If true, IORemoteClient should use the 32-bit (forced) version of JalriLin (i.e. JalriLin32.exe).
        /// </summary>
        public bool Force32bit { get; private set; }


        //----------------------------------------------------------------------------------------
        public JalriLinInterface RemoteLibraryObject
        {
            // Null before Initialize, after a failed start, and after Dispose. The forwarding
            // methods use it without a null check and rely on their catch blocks.
            get { return _IORemoteClient; }
        }

        //----------------------------------------------------------------------------------------
        public string PortName
        {
            // Null until InitializeRemoteServer builds it. It is used to start the child, to build
            // the proxy URL, and as a label in Initialize's log lines.
            get { return _portName; }
        }

        //----------------------------------------------------------------------------------------
        private bool InitializeRemoteServer(bool testMode)
        {
            // Reports whether a proxy was obtained; Initialize does not read it.
            bool result = false; //return true if connected to remote server

            // Allows re-initialization. A previously started server is asked to stop and its proxy
            // is dropped before a new child is launched, so the old child is not left running next
            // to the new one.
            if (_server != null)
            {
                // first ACT was already initialized.  stop
                // and close it, and create a new one
                this.StopRemoteServer();
                _server = null;
                _IORemoteClient = null;
            }

            //the lock is here to make instantiating the Remote Server process thread safe

            int currentRemoteServerNumber;
            // The counter is static and shared by all instances. The lock keeps two threads from
            // taking the same number and building the same port name.
            lock (msRemoteServerNumberLock)
            {
                // Post-increment: the first caller in the process gets 0, the next gets 1, and so
                // on. The value is never reused.
                currentRemoteServerNumber = msRemoteServerNumber++;
            }

            // set up portName

            _portName = String.Format("{0}{1}_{2}",
                JalriLinInterface.ipcPortNameBase,
                System.Diagnostics.Process.GetCurrentProcess().Id, currentRemoteServerNumber);

            // The port name joins the interface's base name, this process's id and the counter.
            // With process id 4120 and counter 2 it ends in '4120_2'; including the process id
            // keeps names from different client processes apart. StartRemoteServer leaves _server
            // null when the child did not become idle.
            StartRemoteServer(_portName, testMode);

            // _server is non-null only when StartRemoteServer saw the child become idle. Otherwise
            // no proxy is requested and the method returns false.
            if (_server != null)
            {
                // A second static lock serializes proxy creation across all instances of this
                // class.
                lock (msRemoteGetObjectLock)
                {
                    _IORemoteClient = (JalriLinInterface)Activator.GetObject(typeof(JalriLinInterface),
                        String.Format("ipc://{0}/{1}", _portName, JalriLinInterface.ipcURIName));
                }

                if (_IORemoteClient != null)
                {
                    result = true;
                }
                else
                {
                    // A child without a proxy cannot be used, so it is killed and forgotten.
                    this.StopRemoteServer();
                    _server = null;
                }
            }

            return result;

        }

        //-----------------------------------------------------------------------------------------
        private void StartRemoteServer(string portName, bool testMode)
        {
            // Local copy, so the 32-bit override below never changes the public Force32bit
            // setting.
            bool force32 = this.Force32bit;
            // Stays false unless WaitForInputIdle confirms the child is idle. Any exception before
            // that leaves it false and leads to the kill at the end.
            bool responding = false;
            // A 4-byte pointer means this process is already 32-bit, so the default executable
            // already matches and the separate 32-bit build is not used.
            if (IntPtr.Size == 4)
            {
                // don't use 32-bit version of server if we're already a 32-bit executable
                force32 = false;
            }
            try
            {
                // Assigned before Start, so StopRemoteServer can clean up even when Start throws.
                _server = new Process();
                ProcessStartInfo si = new ProcessStartInfo();
                
                // Chooses between the 32-bit build in its subfolder and the default build; both
                // file names are relative paths.
                if (force32)
                {
                    si.FileName = @"32-bit\JalriLin32.exe";
                }
                else
                {
                    si.FileName = "JalriLin.exe";
                }
                // The child receives three space-separated arguments: this process's id, the port
                // name to listen on, and testMode as 'True' or 'False'. Example: '4120 <port name>
                // False'.
                si.Arguments = String.Format("{0} {1} {2}",
                        Process.GetCurrentProcess().Id, portName, testMode.ToString());
                _server.StartInfo = si;
                // Exceptions from Start, such as a missing executable, go to the catch and are
                // logged, and responding stays false.
                _server.Start();
                // Waits up to 20 seconds for the child to reach an idle input state. A timeout
                // returns false, and the child is then killed below. Mono has no input-idle state
                // (false at once), so there a child still running counts; Initialize's Ready tries
                // then find out whether it serves.
                responding = _server.WaitForInputIdle(20000) // 20 sec
                    || (Type.GetType("Mono.Runtime") != null && !_server.HasExited);
                // Refresh discards cached process information, so the status read next is current.
                _server.Refresh();
                bool hasExited = _server.Responding;
                
                // 1Sec Sleep second to give any initialization to occur before usage.
                Thread.Sleep(1000);
            }
            catch (Exception ex)
            {
                // Start-up errors are only logged, never rethrown. The caller learns of the
                // failure from _server being null.
                if (_log != null) 
                    _log.Error(ex.ToString(), "IORemoteClient.StartRemoteServer exception");
            }
            // Runs whether or not an exception occurred. It kills a started but unresponsive child
            // and nulls _server in every failure case.
            if (!responding)
            {
                this.StopRemoteServer();
            }
        }

        //-------------------------------------------------------------------------
        private void StopRemoteServer()
        {
            if (_server != null)
            {
                try
                {
                    // Refresh updates the cached exit state, and Kill is skipped for a child that
                    // has already quit. Any exception, for instance from a Process that was never
                    // started, is swallowed, so shutdown always reaches the null assignment.
                    _server.Refresh();
                    if (!_server.HasExited)
                    {
                        _server.Kill();
                    }
                }
                catch { };
                _server.Dispose();
            }
            // Set to null even when Kill failed, so the Process object is released and later code
            // treats the server as gone.
            _server = null;
        }


        //-----------------------------------------------------------------------------------------
        //
        // JalriLin interface
        //

        private delegate int SiclOpenDelegate(string siclAddress);


        //--------------------------------------------------------------------------

        public virtual void SetUseAgilentVisa(bool useAgilentVisa)
        {
            // Failures, including a null proxy, are logged and swallowed, so the caller cannot
            // tell whether the server took the setting.
            try
            {
                this.RemoteLibraryObject.SetUseAgilentVisa(useAgilentVisa);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.SetUseAgilentVisa");
                }
            }
        }

        public virtual bool GetUseAgilentVisa()
        {
            // Starts at true, so a failed call returns true whatever the UseAgilentVisa property
            // on this object holds.
            bool useAgilentVisa = true;
            try
            {
                useAgilentVisa = this.RemoteLibraryObject.GetUseAgilentVisa();
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.GetUseAgilentVisa");
                }
            }
            return useAgilentVisa;
        }

        //--------------------------------------------------------------------------

        public virtual int SiclOpen(string siclAddress, TimeSpan timeout, out bool hasCompleted)
        {
            // Returns 0 when the open does not finish in time, the same value the synchronous
            // overload returns after failed tries.
            int siclId = 0;
            hasCompleted = false;
            // Wraps the synchronous overload, so its retries and error bookkeeping also apply
            // inside the timed call.
            SiclOpenDelegate siclOpenDelegate = new SiclOpenDelegate(this.SiclOpen);
            // BeginInvoke runs the open on a thread-pool thread while this thread waits.
            object sync = new object();
            bool abandoned = false;
            IAsyncResult asyncResult = siclOpenDelegate.BeginInvoke(siclAddress, delegate(IAsyncResult ar)
            {
                lock (sync)
                {
                    if (!abandoned) return;
                }
                int lateId = siclOpenDelegate.EndInvoke(ar);
                ar.AsyncWaitHandle.Close();
                this.SiclClose(lateId);
            }, null);
            // The wait's return value is not used; IsCompleted is checked instead. On timeout the
            // background call keeps running, and its result and any later change to
            // _siclOpenExceptionError arrive after this method has returned.
            asyncResult.AsyncWaitHandle.WaitOne(timeout, false);
            lock (sync)
            {
                hasCompleted = asyncResult.IsCompleted;
                abandoned = !hasCompleted;
            }
            if (hasCompleted)
            {
                // EndInvoke is only called once the call has completed, so it returns the id at
                // once without blocking.
                siclId = siclOpenDelegate.EndInvoke(asyncResult);
                asyncResult.AsyncWaitHandle.Close();
            }
            return siclId;
        }


        public virtual int SiclOpen(string siclAddress)
        {
            // Stays 0 when every try fails, which the other Sicl wrappers treat as 'no session'.
            int siclId = 0;

            // Up to three tries with no pause between them.
            const int MAX_TRYS = 3;
            int numTrys = 0;
            string msg = string.Empty;
            for (numTrys = 1; numTrys <= MAX_TRYS; numTrys++)
            {
                try
                {
                    siclId = this.RemoteLibraryObject.SiclOpen(siclAddress);
                    // A success clears any error left by an earlier failed try, so the loop ends
                    // and SiclIgeterrno has nothing extra to report.
                    _siclOpenExceptionError = 0;
                }
                catch (System.DllNotFoundException ex)
                {
                    // During disposal a missing DLL leaves the error field untouched. If the field
                    // was 0 the loop ends at once; otherwise it keeps retrying.
                    if (!_disposing)
                    {
                        // Marks this try as failed; the value stays in the field for SiclIgeterrno
                        // to report later.
                        _siclOpenExceptionError = 128;
                        msg = ex.ToString();
                        // Keeps the exception text up to its first '(' for the summary log line;
                        // text without '(' is kept whole.
                        int index = msg.IndexOf("(");
                        if (index >= 0)
                        {
                            msg = msg.Substring(0, index);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Unlike the missing-DLL case, the error is set even during disposal, so the
                    // remaining tries still run.
                    _siclOpenExceptionError = 128;
                    if (!_disposing)
                    {
                        // Each such failure is logged at once with the address, so the summary
                        // after the loop does not repeat it.
                        if (_log != null) 
                            _log.Error(String.Format("({0}): {1}", siclAddress, ex.ToString()),
                            LogUtils.MethodName(this));
                    }
                }

                // Any nonzero error repeats the loop. After three failures the loop counter ends
                // at 4.
                if (_siclOpenExceptionError != 0)
                {
                    continue;
                }
                break;
            }
            // numTrys holds the try that succeeded, or 4 after three failures; a first-try success
            // logs nothing. Example: failures on tries 1 and 2 and success on try 3 give
            // '(address) try 3 succeeded.'
            if (numTrys > 1)
            {
                // After three failures this logs the trimmed missing-DLL message, which is empty
                // when only other exceptions occurred.
                if (_siclOpenExceptionError == 128)
                {
                    if (_log != null)
                                _log.Error(String.Format("({0}) try {1}: {2}", siclAddress, numTrys, msg),
                           LogUtils.MethodName(this));
            }
                else
                {
                    if (_log != null)
                        _log.Message(String.Format("({0}) try {1} succeeded.", siclAddress, numTrys),
                                         LogUtils.MethodName(this));
            }

            }
            return siclId;
        }

        public virtual int SiclClose(int id)
        {
            // 128 is returned both for id 0, which is never sent to the server, and for a failed
            // remote call, so callers cannot tell the two apart from the result.
            int ret = 128;
            try
            {
                // Id 0 is what SiclOpen returns after failed tries, so it is not forwarded.
                if (id != 0)
                {
                    ret = this.RemoteLibraryObject.SiclClose(id);
                }
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.SiclClose");
                }
            }
            return ret;
        }


        public virtual int SiclItimeout(int id, int timeoutval)
        {
            // Same pattern as SiclClose: 128 for id 0 or a failed call, otherwise the server's
            // result.
            int ret = 128;
            try
            {
                if (id != 0)
                {
                    ret = this.RemoteLibraryObject.SiclItimeout(id, timeoutval);
                }
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.SiclItimeout");
                }
            }
            return ret;
        }


        public virtual int SiclIcmd(int id, int docmd, ref byte[] data)
        {
            // Byte-array overload. data is a ref argument, so the remote call may hand back a
            // different array; a failed call leaves the caller's array as it was.
            int ret = 128;
            try
            {
                if (id != 0)
                {
                    ret = this.RemoteLibraryObject.SiclIcmd(id, docmd, ref data);
                }
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.SiclIcmd");
                }
            }
            return ret;
        }


        public virtual int SiclIcmd(int id, int docmd, ref int[] data)
        {
            // Int-array overload of the same command; 128 for id 0 or a failed call.
            int ret = 128;
            try
            {
                if (id != 0)
                {
                    ret = this.RemoteLibraryObject.SiclIcmd(id, docmd, ref data);
                }
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.SiclIcmd");
                }
            }
            return ret;

        }

        public virtual int SiclIgeterrno()
        {
            // 128 is returned when the server cannot be reached, so a lost server reads as an
            // error rather than as success.
            int ret = 128;
            try
            {
                ret = this.RemoteLibraryObject.SiclIgeterrno();
                // The server reports 0 when it saw no error of its own, for example when the open
                // threw on the client side. The locally recorded open error is then returned once
                // and cleared. Example: after three failed opens the field holds 128; the next
                // call returns 128 and a second call returns 0.
                if (ret == 0)
                {
                    ret = _siclOpenExceptionError;
                    _siclOpenExceptionError = 0;
                }
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.SiclIgeterrno");
                }
            }
            return ret;
        }


        public virtual string SiclIgeterrstr(int errno)
        {
            // Returns an empty string, not null, when the call fails.
            string str = String.Empty;
            try
            {
                str = this.RemoteLibraryObject.SiclIgeterrstr(errno);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.SiclIgeterrstr");
                }
            }
            return str;
        }


        public virtual int SiclIgetintftype(int id, ref int pdata)
        {
            // The interface type is written to pdata only when the server call succeeds; otherwise
            // pdata keeps its value and 128 is returned.
            int ret = 128;
            try
            {
                if (id != 0)
                {
                    ret = this.RemoteLibraryObject.SiclIgetintftype(id, ref pdata);
                }
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.SiclIgetintftype");
                }
            }
            return ret;
        }


        public virtual int SiclIgetsesstype(int id, ref int pdata)
        {
            // Same pattern for the session type: pdata is untouched on failure or for id 0.
            int ret = 128;
            try
            {
                if (id != 0)
                {
                    ret = this.RemoteLibraryObject.SiclIgetsesstype(id, ref pdata);
                }
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.SiclIgetsesstype");
                }
            }
            return ret;
        }

        public virtual int SiclIgpibbusstatus(int id, int request, ref int result)
        {
            // result receives the bus status for the given request; 128 for id 0 or a failed call.
            int ret = 128;
            try
            {
                if (id != 0)
                {
                    ret = this.RemoteLibraryObject.SiclIgpibbusstatus(id, request, ref result);
                }
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.SiclIgpibbusstatus");
                }
            }
            return ret;
        }

        public virtual int SiclIvxiwaitnormop(int id)
        {
            // 128 for id 0 or a failed call, otherwise the server's status for the wait.
            int ret = 128;
            try
            {
                if (id != 0)
                {
                    ret = this.RemoteLibraryObject.SiclIvxiwaitnormop(id);
                }
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.SiclIvxiwaitnormop");
                }
            }
            return ret;
        }


        public virtual void Sicl_read_hw_info()
        {
            // No result; failures only appear in the log.
            try
            {
                this.RemoteLibraryObject.Sicl_read_hw_info();
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.Sicl_read_hw_info");
                }
            }
        }

        //--------------------------------------------------------------------------
        //

        public virtual bool GPIBSearchInitialize(int id, out int controllerAddress)
        {
            // Starts at true and the catch does not change it, so a call that throws still returns
            // true.
            bool ret = true;
            controllerAddress = -1;
            try
            {                
                ret = this.RemoteLibraryObject.GPIBSearchInitialize(id, out controllerAddress);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.GPIBSearchInitialize");
                }
            }
            // The mask keeps the low five bits, limiting the address to 0..31. After a failed call
            // the -1 set above becomes 31, and 35 would become 3.
            controllerAddress = controllerAddress & 0x1F;
            return ret;
        }

        public virtual void GPIBSearchUninitialize(int id)
        {
            // No result; failures are only logged.
            try
            {                
                this.RemoteLibraryObject.GPIBSearchUninitialize(id);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.GPIBSearchUninitialize");
                }
            }
            return;
        }

        public virtual bool GPIBDevFound(int id, int ctlrPrimAddr, int primAddr, int secAddr)
        {
            // false on failure, so a remote error reads the same as 'no device found'.
            bool ret = false;
            try
            {                
                ret = this.RemoteLibraryObject.GPIBDevFound(id, ctlrPrimAddr, primAddr, secAddr);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.GPIBDevFound");
                }
            }
            return ret;
        }

        public virtual bool VXIDevFound(int id, int logicalAddress)
        {
            // false on failure, the same as 'no device at this logical address'.
            bool ret = false;
            try
            {                
                ret = this.RemoteLibraryObject.VXIDevFound(id, logicalAddress);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.VXIDevFound");
                }
            }
            return ret;
        }

        public virtual int USBFindDevice(int id, ref byte[] findData)
        {
            // Unlike the Sicl wrappers, id is forwarded even when it is 0; 128 comes back only
            // when the call throws.
            int ret = 128;
            try
            {                
                ret = this.RemoteLibraryObject.USBFindDevice(id, ref findData);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.USBFindDevice");
                }
            }
            return ret;
        }

        #region IVisaIo Members

        public virtual int ViOpenDefaultRM(out int session)
        {
            // Default status for a failed call. Every VISA and conflict-manager wrapper below
            // starts from this same value, so it is what they return when the proxy is missing or
            // throws.
            int status = -1073807360;
            session = 0;

            // Up to three tries, retried only when the DLL is missing; other exceptions end the
            // loop at once.
            const int MAX_TRYS = 3;
            int numTrys = 0;
            string errorMsg = string.Empty;
            for (numTrys = 1; numTrys <= MAX_TRYS; numTrys++)
            {
                // Cleared at the start of each try, so the summary after the loop reflects only
                // the last attempt.
                errorMsg = String.Empty;
                try
                {
                    status = this.RemoteLibraryObject.ViOpenDefaultRM(out session);
                }
                catch (System.DllNotFoundException ex)
                {
                    // A missing DLL gets its own status, distinct from the general default, which
                    // is returned if no later try succeeds.
                    status = -1073807202;
                    // DLL not found
                    if (!_disposing)
                    {
                        errorMsg = ex.ToString();
                        int index = errorMsg.IndexOf("(");
                        if (index >= 0)
                        {
                            errorMsg = errorMsg.Substring(0, index);
                        }
                        // continue skips the break below and starts the next try; during disposal
                        // the else branch ends the loop instead.
                        continue;
                    }
                    else
                    {
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // Other exceptions are logged, and status keeps whatever the previous tries
                    // left: the general default or the missing-DLL status.
                    if (!_disposing)
                    {
                        if (_log != null) 
                            _log.Error(ex.ToString(), LogUtils.MethodName(this));
                    }
                }
                // Reached on success and after any exception other than a missing DLL.
                break;
            }
            // numTrys is 4 after three missing-DLL failures, so the log reads 'After 4 tries'. A
            // success on try 2 logs 'Try 2 succeeded.'
            if (numTrys > 1)
            {
                if (errorMsg.Length > 0)
                {
                    if (_log != null) 
                        _log.Error(String.Format("After {0} tries: {1}",
                                            numTrys, errorMsg), 
                                            LogUtils.MethodName(this));
                }
                else
                {
                    if (_log != null) 
                        _log.Message(String.Format("Try {0} succeeded.", numTrys),
                                         LogUtils.MethodName(this));
                }
            }
            return status;
        }

        public virtual int ViOpen(int sesn, string viDesc, int mode, int timeout, out int vi)
        {
            int status = -1073807360;
            // An out parameter must be assigned on the exception path too, so vi starts at 0; that
            // is what callers get when the open fails.
            vi = 0;
            try
            {
                status = this.RemoteLibraryObject.ViOpen(sesn, viDesc, mode, timeout, out vi);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), LogUtils.MethodName(this));
                }
            }
            return status;
        }

        public virtual int ViClose(int vi)
        {
            // Returns the default status when the proxy is missing or the call throws.
            int status = -1073807360;
            try
            {
                status = this.RemoteLibraryObject.ViClose(vi);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.ViClose");
                }
            }
            return status;
        }

        public virtual int ViClear(int vi)
        {
            // Same pattern as ViClose: the server's status, or the default on failure.
            int status = -1073807360;
            try
            {
                status = this.RemoteLibraryObject.ViClear(vi);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.ViClear");
                }
            }
            return status;
        }

        public virtual int ViLock(int vi, int lockType, int timeout, string requestedKey, ref StringBuilder accessKey)
        {
            // accessKey is a ref StringBuilder, so the remote call may hand back a different
            // builder; on failure the caller's builder is left as given.
            int status = -1073807360;
            try
            {
                status = this.RemoteLibraryObject.ViLock(vi, lockType, timeout, requestedKey, ref accessKey);
            
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.ViUnlock");
                }
            }
            return status;
        }

        public virtual int ViUnlock(int vi)
        {
            // Returns the default status when the call fails.
            int status = -1073807360;
            try
            {
                status = this.RemoteLibraryObject.ViUnlock(vi);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.ViUnlock");
                }
            }
            return status;
        }

        public virtual int ViFindRsrc(int sesn, string expr, out int vi, out int retCount, ref StringBuilder desc)
        {
            int status = -1073807360;
            // vi and retCount are zeroed first, so a failed search reports no find handle and no
            // matches.
            vi = 0;
            retCount = 0;
            try
            {
                status = this.RemoteLibraryObject.ViFindRsrc(sesn, expr, out vi, out retCount, ref desc);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.ViFindRsrc");
                }
            }
            return status;
        }

        public virtual int ViFindNext(int vi, ref StringBuilder desc)
        {
            // desc is left unchanged when the call fails, and the default status is returned.
            int status = -1073807360;
            try
            {
                status = this.RemoteLibraryObject.ViFindNext(vi, ref desc);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.ViFindNext");
                }
            }
            return status;
        }

        public virtual int ViParseRsrcEx(int sesn, string desc, ref Int16 intfType, ref Int16 intfNum,
                                         ref StringBuilder rsrcClass, ref StringBuilder expandedUnaliasedName,
                                         ref StringBuilder aliasIfExists)
        {
            // All ref arguments keep the caller's values when the call fails.
            int status = -1073807360;
            try
            {
                status = this.RemoteLibraryObject.ViParseRsrcEx(sesn, desc, ref intfType, ref intfNum, ref rsrcClass,
                                                                ref expandedUnaliasedName, ref aliasIfExists);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.ViParseRsrcEx");
                }
            }
            return status;
        }

        public virtual int ViGetAttribute(int vi, int attrName, out byte attrValue)
        {
            int status = -1073807360;
            // Byte-sized attribute overload; attrValue is 0 when the call fails.
            attrValue = 0;
            try
            {
                status = this.RemoteLibraryObject.ViGetAttribute(vi, attrName, out attrValue);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.ViGetAttribute");
                }
            }
            return status;
        }
        public virtual int ViGetAttribute(int vi, int attrName, out Int16 attrValue)
        {
            // 16-bit attribute overload; attrValue is 0 when the call fails.
            int status = -1073807360;
            attrValue = 0;
            try
            {
                status = this.RemoteLibraryObject.ViGetAttribute(vi, attrName, out attrValue);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.ViGetAttribute");
                }
            }
            return status;
        }

        public virtual int ViGetAttribute(int vi, int attrName, out int attrValue)
        {
            // 32-bit attribute overload; attrValue is 0 when the call fails.
            int status = -1073807360;
            attrValue = 0;
            try
            {
                status = this.RemoteLibraryObject.ViGetAttribute(vi, attrName, out attrValue);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.ViGetAttribute");
                }
            }
            return status;
        }

        public virtual int ViGetAttribute(int vi, int attrName, ref StringBuilder attrValue)
        {
            // String attribute overload; the builder keeps the caller's value when the call fails.
            int status = -1073807360;
            try
            {
                status = this.RemoteLibraryObject.ViGetAttribute(vi, attrName, ref attrValue);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.ViGetAttribute");
                }
            }
            return status;
        }

        public virtual int ViSetAttribute(int vi, int attrName, byte attrValue)
        {
            // Byte-sized setter; the overload is picked by the C# type of attrValue, so the
            // caller's argument type decides which remote overload runs.
            int status = -1073807360;
            try
            {
                status = this.RemoteLibraryObject.ViSetAttribute(vi, attrName, attrValue);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.ViSetAttribute");
                }
            }
            return status;
        }

        public virtual int ViSetAttribute(int vi, int attrName, Int16 attrValue)
        {
            // 16-bit setter; returns the default status when the call fails.
            int status = -1073807360;
            try
            {
                status = this.RemoteLibraryObject.ViSetAttribute(vi, attrName, attrValue);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.ViSetAttribute");
                }
            }
            return status;
        }

        public virtual int ViSetAttribute(int vi, int attrName, int attrValue)
        {
            // 32-bit setter; returns the default status when the call fails.
            int status = -1073807360;
            try
            {
                status = this.RemoteLibraryObject.ViSetAttribute(vi, attrName, attrValue);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.ViSetAttribute");
                }
            }
            return status;
        }

        public virtual int ViGpibControlREN(int vi, Int16 mode)
        {
            // mode is forwarded unchanged; the default status is returned when the call fails.
            int status = -1073807360;
            try
            {
                status = this.RemoteLibraryObject.ViGpibControlREN(vi, mode);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.ViSetAttribute");
                }
            }
            return status;
        }

        public virtual int ViRead(int vi, ref byte[] buffer, int count, out int retCount)
        {
            int status = -1073807360;
            // retCount starts at 0, so a failed read reports no bytes received.
            retCount = 0;
            try
            {
                status = this.RemoteLibraryObject.ViRead(vi, ref buffer, count,
                                                         out retCount);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.ViRead");
                }
            }
            return status;
        }

        public virtual int ViRead(int vi, out string asciiResults, int maxCount)
        {
            int status = -1073807360;
            // asciiResults is empty, not null, after a failed call.
            asciiResults = string.Empty;
            try
            {
                status = this.RemoteLibraryObject.ViRead(vi, out asciiResults, maxCount);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.ViRead");
                }
            }
            return status;
        }

        public virtual int ViWrite(int vi, byte[] buffer, int count, out int retCount)
        {
            int status = -1073807360;
            // retCount starts at 0, so a failed write reports no bytes sent.
            retCount = 0;
            try
            {
                status = this.RemoteLibraryObject.ViWrite(vi, buffer, count,
                                                          out retCount);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.ViWrite");
                }
            }
            return status;
        }

        public virtual int ViPrintf(int vi, string writeFmt)
        {
            // The format string is forwarded unchanged; the default status is returned when the
            // call fails.
            int status = -1073807360;
            try
            {
                status = this.RemoteLibraryObject.ViPrintf(vi, writeFmt);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.ViPrintf");
                }
            }
            return status;
        }

        public virtual int ViStatusDesc(int vi, int status, ref StringBuilder desc)
        {
            // Named result because the status parameter holds the code being described; desc keeps
            // the caller's value on failure.
            int result = -1073807360;
            try
            {
                result = this.RemoteLibraryObject.ViStatusDesc(vi, status, ref desc);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.ViStatusDesc");
                }
            }
            return result;
        }



        #endregion

        #region IVisaConflictManagerIo Members


        public virtual int VISACM_Initialize()
        {
            // Conflict-manager calls follow the same pattern as the VISA wrappers: the server's
            // status, or the shared default on failure.
            int status = -1073807360;
            try
            {
                status = this.RemoteLibraryObject.VISACM_Initialize();
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.VISACM_Initialize");
                }
            }
            return status;
        }

        public virtual int VISACM_Close()
        {
            // Returns the default status when the call fails.
            int status = -1073807360;
            try
            {
                status = this.RemoteLibraryObject.VISACM_Close();
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.VISACM_Close");
                }
            }
            return status;
        }

        public virtual int VISACM_SetStoreConflictsOnly(Int16 storeConflicts)
        {
            // storeConflicts is forwarded unchanged; the default status is returned on failure.
            int status = -1073807360;
            try
            {
                status = this.RemoteLibraryObject.VISACM_SetStoreConflictsOnly(storeConflicts);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.VISACM_SetStoreConflictsOnly");
                }
            }
            return status;
        }

        public virtual int VISACM_GetStoreConflictsOnly(out Int16 conflictSetting)
        {
            // conflictSetting is 0 when the call fails.
            int status = -1073807360;
            conflictSetting = 0;
            try
            {
                status = this.RemoteLibraryObject.VISACM_GetStoreConflictsOnly(out conflictSetting);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.VISACM_GetStoreConflictsOnly");
                }
            }
            return status;
        }

        public virtual int VISACM_GetConflictTableFilename(ref StringBuilder filename)
        {
            // filename keeps the caller's value when the call fails.
            int status = -1073807360;
            try
            {
                status = this.RemoteLibraryObject.VISACM_GetConflictTableFilename(ref filename);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.VISACM_GetConflictTableFilename");
                }
            }
            return status;
        }

        public virtual int VISACM_GetResourceCount(out int numberRsrcs)
        {
            // numberRsrcs is 0 when the call fails, so a caller looping over resources makes no
            // passes.
            int status = -1073807360;
            numberRsrcs = 0;
            try
            {
                status = this.RemoteLibraryObject.VISACM_GetResourceCount(out numberRsrcs);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.VISACM_GetResourceCount");
                }
            }
            return status;
        }

        public virtual int VISACM_ClearResourceHandlersFromTable()
        {
            // Returns the default status when the call fails.
            int status = -1073807360;
            try
            {
                status = this.RemoteLibraryObject.VISACM_ClearResourceHandlersFromTable();
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.VISACM_ClearResourceHandlersFromTable");
                }
            }
            return status;
        }

        public virtual int VISACM_CreateHandler(Int16 interfaceType, Int16 interfaceNumber, string sessionType, 
                                                string guid_SRM, Int16 conflictHandlerType, string comments)
        {
            // All six arguments are forwarded unchanged; the default status is returned on
            // failure.
            int status = -1073807360;
            try
            {
                status = this.RemoteLibraryObject.VISACM_CreateHandler(interfaceType, interfaceNumber, sessionType, 
                                                                       guid_SRM, conflictHandlerType, comments);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.VISACM_CreateHandler");
                }
            }
            return status;
        }

        public virtual int VISACM_DeleteHandler(Int16 interfaceType, Int16 interfaceNumber, string sessionType, string guid_SRM)
        {
            // Returns the default status when the call fails.
            int status = -1073807360;
            try
            {
                status = this.RemoteLibraryObject.VISACM_DeleteHandler(interfaceType, interfaceNumber, sessionType, 
                                                                       guid_SRM);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.VISACM_DeleteHandler");
                }
            }
            return status;
        }

        public virtual int VISACM_DeleteHandlerByGUID(string guid_SRM)
        {
            // Returns the default status when the call fails.
            int status = -1073807360;
            try
            {
                status = this.RemoteLibraryObject.VISACM_DeleteHandlerByGUID(guid_SRM);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.VISACM_DeleteHandlerByGUID");
                }
            }
            return status;
        }

        public virtual int VISACM_DeleteResourceByIndex(int resourceIndex)
        {
            // resourceIndex is forwarded unchanged; the default status is returned on failure.
            int status = -1073807360;
            try
            {
                status = this.RemoteLibraryObject.VISACM_DeleteResourceByIndex(resourceIndex);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.VISACM_DeleteResourceByIndex");
                }
            }
            return status;
        }

        public virtual int VISACM_FindChosenHandler(Int16 interfaceType, Int16 interfaceNumber, string sessionType, ref StringBuilder guid_SRM, out Int16 conflictHandlerType)
        {
            // Only conflictHandlerType is reset beforehand; guid_SRM goes by reference, so the
            // builder the server filled comes back to the caller.
            int result = -1073807360;
            conflictHandlerType = 0;
            try
            {
                result = this.RemoteLibraryObject.VISACM_FindChosenHandler(interfaceType, interfaceNumber, sessionType, 
                                                                           ref guid_SRM, out conflictHandlerType);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.VISACM_FindChosenHandler");
                }
            }
            return result;

        }

        public virtual int VISACM_QueryResource(int resourceIndex, out Int16 interfaceType, out Int16 interfaceNumber, ref StringBuilder sessionType, out Int16 numHandlers)
        {
            int status = -1073807360;

            // The three out values are zeroed first, so a failed query reports a resource with no
            // handlers.
            interfaceType = 0;
            interfaceNumber = 0;
            numHandlers = 0;
            try
            {
                status = this.RemoteLibraryObject.VISACM_QueryResource(resourceIndex, out interfaceType, out interfaceNumber, ref sessionType, out numHandlers);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.VISACM_QueryResource");
                }
            }
            return status;

        }

        public virtual int VISACM_QueryResourceHandler(int resourceIndex, int handlerIndex, ref StringBuilder guid_SRM, out Int16 conflictHandlerType, ref StringBuilder comments)
        {
            int result = -1073807360;
            // conflictHandlerType is 0 and the builders keep the caller's values when the call
            // fails.
            conflictHandlerType = 0;
            try
            {
                result = this.RemoteLibraryObject.VISACM_QueryResourceHandler(resourceIndex, handlerIndex, ref guid_SRM,
                                                                              out conflictHandlerType, ref comments);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.VISACM_QueryResourceHandler");
                }
            }
            return result;

        }

        public virtual int VISACM_GetVisaPreferred(ref StringBuilder guid_SRM)
        {
            // guid_SRM keeps the caller's value when the call fails.
            int status = -1073807360;
            try
            {
                status = this.RemoteLibraryObject.VISACM_GetVisaPreferred(ref guid_SRM);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.VISACM_GetVisaPreferred");
                }
            }
            return status;
        }

        public virtual int VISACM_SetVisaPreferred(string guid_SRM)
        {
            // Returns the default status when the call fails.
            int status = -1073807360;
            try
            {
                status = this.RemoteLibraryObject.VISACM_SetVisaPreferred(guid_SRM);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.VISACM_SetVisaPreferred");
                }
            }
            return status;
        }

        public virtual int VISACM_GetInstalledVisaCount(out int numberOfVisas)
        {
            int status = -1073807360;
            // numberOfVisas is 0 when the call fails, so callers enumerate nothing.
            numberOfVisas = 0;
            try
            {
                status = this.RemoteLibraryObject.VISACM_GetInstalledVisaCount(out numberOfVisas);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.VISACM_GetInstalledVisaCount");
                }
            }
            return status;
        }

        public virtual int VISACM_GetInstalledVisa(int index, out Int16 vendorID, ref StringBuilder guid_SRM, ref StringBuilder visaPathLocation, ref StringBuilder visaFriendlyName, ref StringBuilder comments)
        {
            int status = -1073807360;
            // vendorID is 0 and every builder keeps the caller's value when the call fails.
            vendorID = 0;

            try
            {
                status = this.RemoteLibraryObject.VISACM_GetInstalledVisa(index, out vendorID, ref guid_SRM, ref visaPathLocation, ref visaFriendlyName, ref comments);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.VISACM_GetInstalledVisa");
                }
            }
            return status;
        }

        public virtual int VISACM_GetVisaEnabled(string guid_SRM, out Int16 enabled)
        {
            int status = -1073807360;
            // enabled is 0 when the call fails.
            enabled = 0;
            try
            {
                status = this.RemoteLibraryObject.VISACM_GetVisaEnabled(guid_SRM, out enabled);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.VISACM_GetVisaEnabled");
                }
            }
            return status;
        }

        public virtual int VISACM_SetVisaEnabled(string guid_SRM, Int16 enabled)
        {
            // Returns the default status when the call fails.
            int status = -1073807360;
            try
            {
                status = this.RemoteLibraryObject.VISACM_SetVisaEnabled(guid_SRM, enabled);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.VISACM_SetVisaEnabled");
                }
            }
            return status;
        }

        public virtual int VISACM_FlushConflictFile(Int16 behavior, out Int16 fileOnDiskWasNewer)
        {
            int status = -1073807360;
            // fileOnDiskWasNewer is 0 when the call fails.
            fileOnDiskWasNewer = 0;
            try
            {
                status = this.RemoteLibraryObject.VISACM_FlushConflictFile(behavior, out fileOnDiskWasNewer);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.VISACM_FlushConflictFile");
                }
            }
            return status;
        }

        public virtual int VISACM_GetIsDirty(out Int16 isDirty)
        {
            int status = -1073807360;
            // isDirty is 0 when the call fails.
            isDirty = 0;
            try
            {
                status = this.RemoteLibraryObject.VISACM_GetIsDirty(out isDirty);
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.VISACM_GetIsDirty");
                }
            }
            return status;
        }

        public virtual int VISACM_ReloadFile()
        {
            // Returns the default status when the call fails.
            int status = -1073807360;
            try
            {
                status = this.RemoteLibraryObject.VISACM_ReloadFile();
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.VISACM_ReloadFile");
                }
            }
            return status;
        }

        public virtual int VISACM_ClearEntireTable()
        {
            // Returns the default status when the call fails.
            int status = -1073807360;
            try
            {
                status = this.RemoteLibraryObject.VISACM_ClearEntireTable();
            }
            catch (Exception ex)
            {
                if (!_disposing)
                {
                    if (_log != null) 
                        _log.Error(ex.ToString(), "IORemoteClient.VISACM_ClearEntireTable");
                }
            }
            return status;
        }
        #endregion

        // Remote server process object
        private Process _server;
        // Contains a string which identifies the IpcServicesChannel used by a remoting process
        private string _portName;

        // Reference to the server object contained in a remoted process
        private JalriLinInterface _IORemoteClient;

        // Used to make server process names created by this process unique
        private static int msRemoteServerNumber = 0;
        // Used to lock the remote server initialization process to create a unique remote name.
        private static object msRemoteServerNumberLock = new object();
        // Used to lock the getting of the remote client object used to access the remote server process. 
        private static object msRemoteGetObjectLock = new object();

        /// <summary>
        /// Set by the first Dispose call from either path; later calls skip the shutdown.
        /// </summary>
        private bool _disposed = false;
        /// <summary>
        /// True only after Dispose(true). The forwarding methods then stop logging errors, and
        /// SiclOpen stops recording missing-DLL failures.
        /// </summary>
        private bool _disposing = false;

        /// <summary>
        /// May be null; every use checks it first.
        /// </summary>
        private Connectivity.CommonOsAbstractions.IAceLog _log;
        /// <summary>
        /// Error code from the last SiclOpen try: 0 after a success, 128 after a failed try.
        /// SiclIgeterrno reports it once, when the server itself reports 0, and then resets it.
        /// </summary>
        int _siclOpenExceptionError = 0;


    }
}
