/*
 * Server-side implementation of JalriLinInterface that passes each call on to a native instrument
 * I/O binding. SICL sessions go to the Sicl class, VISA calls go to AgVisa or Visa depending on
 * the static _useAgilentVisa flag, and the conflict-table calls go to VisaConflictMgr. Nearly
 * every wrapper writes DebugPrint messages before and after its call when the static VerboseLevel
 * allows, and DebugPrint hands them to RemoteServer.mAppendTextDelegate under one shared lock.
 * Some methods chain several steps. GPIBSearchInitialize locks a GPIB session that GPIBDevFound
 * then probes address by address and GPIBSearchUninitialize releases and closes. GetIdnString
 * opens, locks, writes *IDN? and reads the reply, while IsServerPresent and IsInst0Present test a
 * LAN host through a SiclRpc.PmapGetPort lookup or a trial inst0 open.
 */
using System;
using System.Text;
using System.Threading;

namespace Agilent.TMFramework.Connectivity.IOServer
{
    /// <summary>
    /// Every public method overrides a JalriLinInterface member. The class declares only static
    /// fields, so every instance shares the same verbosity, VISA binding choice and logging lock.
    /// </summary>
    public class JalriLinImplementation : JalriLinInterface
    {
        /// <summary>
        /// Verbosity threshold read by the wrappers before logging. Above 0 traces the plain SICL,
        /// VISA and conflict-manager wrappers and Ready, above 1 adds the GPIB search setup and
        /// teardown and GetIdnString, and above 3 adds the per-address probes and the LAN presence
        /// checks. It is public and static, so one assignment changes logging for all instances.
        /// </summary>
        public static int VerboseLevel = 0;
        /// <summary>
        /// Selects the binding for every Vi* method: true routes the call to AgVisa, false (the
        /// default) to Visa. The flag is read at each call, so a session handle obtained under one
        /// setting is passed to whichever binding is selected when the handle is used later.
        /// </summary>
        private static bool _useAgilentVisa = false;

        /// <summary>
        /// Protected, so instances come only from this class or a subclass; it adds nothing to the
        /// base constructor.
        /// </summary>
        protected JalriLinImplementation()
            : base()
        {

        }

        public override void SetUseAgilentVisa(bool useAgilentVisa)
        {
            // Because the field is static, this takes effect on the next Vi* call from any
            // instance; nothing here reopens sessions that were already created.
            _useAgilentVisa = useAgilentVisa;
        }

        public override bool GetUseAgilentVisa()
        {
            return _useAgilentVisa;
        }

        public override void Exit()
        {
            // Ends the whole process at once with exit code 0; control never returns to the
            // caller.
            Environment.Exit(0);
        }

        public override bool Ready()
        {
            // The result is always true, so it carries no information beyond the call having
            // completed; the optional log line is the only other effect.
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("RemoteServer is ready. VerboseLevel={0}\n", VerboseLevel));
            }

            return true;
        }

        /// <summary>
        /// SICL Lite open wrapper.
        /// </summary>
        /// <param name="siclAddress"></param>
        /// <returns></returns>
        public override int SiclOpen(String siclAddress)
        {
            int result;
            const String FUNCTION = "SiclOpen";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}) called\n", FUNCTION, siclAddress));
            }
            // Elapsed time is measured with DateTime.Now around the iopen call only, so it covers
            // any delay inside the open but not the logging, and it is used only for the trace.
            DateTime timeCalled = DateTime.Now;
            // The session id from Sicl.iopen is returned unchanged. The other Sicl wrappers here
            // skip the library call for ids of 0 or below, and GetIdnString treats such a value as
            // a failed open and asks igeterrno for the reason.
            result = Sicl.iopen(siclAddress);
            TimeSpan elapsedTime = DateTime.Now - timeCalled;
            if (VerboseLevel > 0)
            {
                // TotalSeconds is printed with three decimals, so 1.23456 seconds appears as
                // 1.235.
                DebugPrint(String.Format ("{0}({1}) returned {2} in {3} seconds.\n",
                    FUNCTION, siclAddress, result, elapsedTime.TotalSeconds.ToString("#0.000")));
            }

            return result;
        }

        /// <summary>
        /// Close SICL session
        /// </summary>
        /// <param name="id">SICLLite ID</param>
        /// <returns></returns>
        public override int SiclClose(int id)
        {
            // Starts at 0, which is also what the method returns when the guard below skips the
            // close.
            int siclResult = 0;
            const String FUNCTION = "SiclClose";

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}) called \n", FUNCTION, id));
            }

            // Ids of 0 or below never reach Sicl.iclose; such a call returns 0 without touching
            // the library, the same value a successful close gives.
            if (id > 0)
            {
                siclResult = Sicl.iclose(id);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}) returned {2} \n", FUNCTION, id, siclResult));
            }

            return siclResult;
        }

        /// <summary>
        /// SICL Lite timeout wrapper
        /// </summary>
        /// <param name="id">Session id</param>
        /// <param name="timeoutval">Timeout value, in milliseconds</param>
        /// <returns>Sicl success (zero) or error <see cref="ErrorDescription.GetFromError"/></returns>
        public override int SiclItimeout( int id, int timeoutval)
        {
            int siclResult = 0;
            const String FUNCTION = "SiclItimeout";

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, {2}) called\n", FUNCTION, id, timeoutval));
            }

            // Same guard as SiclClose: a non-positive id yields 0 and no timeout is set.
            if (id > 0)
            {
                // GetIdnString calls this wrapper rather than Sicl.itimeout when it sets the *IDN?
                // timeout, so that step shows up in the trace.
                siclResult = Sicl.itimeout(id, timeoutval);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, {2}) returned {3}\n",
                    FUNCTION, id, timeoutval, siclResult));
            }

            return siclResult;
        }

        /// <summary>
        /// SICL Lite ilock wrapper
        /// </summary>
        /// <param name="id">The session id</param>
        /// <returns>sicl result</returns>
        public override int SiclIlock(int id)
        {
            int siclResult = 0;
            const String FUNCTION = "SiclIlock";

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}) called\n", FUNCTION, id));
            }

            // A non-positive id returns 0 with no lock taken.
            if (id > 0)
            {
                siclResult = Sicl.ilock(id);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}) returned {2}\n", FUNCTION, id, siclResult));
            }

            return siclResult;
        }

        /// <summary>
        /// SICL Lite iunlock wrapper
        /// </summary>
        /// <param name="id">Session ID</param>
        /// <returns>SICL Lite success (zero) or failure (see <see cref="ErrorDescription.GetFromError"/>)</returns>
        public override int SiclIunlock(int id)
        {
            int siclResult = 0;
            const String FUNCTION = "SiclIunlock";

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}) called\n", FUNCTION, id));
            }

            // Mirrors SiclIlock: a non-positive id returns 0 and no unlock is attempted.
            if (id > 0)
            {
                siclResult = Sicl.iunlock(id);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}) returned {2}\n", FUNCTION, id, siclResult));
            }

            return siclResult;
        }

        /// <summary>
        /// SICL Lite iread wrapper
        /// </summary>
        /// <param name="id">Session id</param>
        /// <param name="asciiResults">Output - The string read.</param>
        /// <param name="maxCount">The maximum number of bytes that can be placed in the buffer</param>
        /// <param name="reason">Output - Reason why the iread terminated (TermChar, EOI, MaxCnt, or EndRead).</param>
        /// <returns>Sicl success (zero) or error <see cref="ErrorDescription.GetFromError"/></returns>
        public override int SiclIread(int id, out String asciiResults, int maxCount, ref int reason)
        {
            int siclResult = 0;
            const String FUNCTION = "SiclIread";

            // Both outputs get defined values before the guard, because C# requires the out
            // parameter to be assigned on every path. A skipped read therefore returns an empty
            // string and a reason of 0, and the caller's incoming reason value is discarded.
            reason = 0;
            asciiResults = String.Empty;

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, ...) called\n", FUNCTION, id));
            }

            if (id > 0)
            {
                // Sicl.iread receives both outputs by reference, with maxCount as its limit;
                // GetIdnString passes 1024.
                siclResult = Sicl.iread(id, out asciiResults, maxCount, ref reason); 
            }

            if (VerboseLevel > 0)
            {
                // The trace line includes the whole text read, so large reads make long log lines.
                DebugPrint(String.Format("{0}({1}, {2}, {3}) returned {4}\n",
                    FUNCTION, id, asciiResults, maxCount, siclResult));
            }

            return siclResult;
        }

        /// <summary>
        /// SICL Lite iwrite wrapper
        /// </summary>
        /// <param name="id">Session id</param>
        /// <param name="dataToWrite">Data to be written</param>
        /// <param name="endi">Flag to signal the last byte (0 or 1)</param>
        /// <param name="actualCnt">The actual number of bytes written</param>
        /// <returns> Sicl success (zero) or error <see cref="ErrorDescription.GetFromError"/></returns>
        public override int SiclIwrite(int id, String dataToWrite, int endi, ref int actualCnt)
        {
            int result = 0;
            const String FUNCTION = "SiclIwrite";

            // The encoding, the reset of actualCnt and the write all sit inside the guard. With a
            // non-positive id, actualCnt keeps whatever value the caller passed in and 0 is
            // returned.
            if (id > 0)
            {

                // Text is encoded as UTF-8, so each non-ASCII character takes two or more bytes.
                // For example, "5 µs" is 4 characters but 5 bytes, and buf.Length, not
                // dataToWrite.Length, is the count handed to iwrite.
                UTF8Encoding encoding = new UTF8Encoding();

                Byte[] buf = encoding.GetBytes(dataToWrite);
                if (VerboseLevel > 0)
                {
                    DebugPrint(String.Format("{0}({1}, {2}, {3}, ...) called\n", FUNCTION, id, dataToWrite, endi));
                }
                // Zeroed before it is handed to iwrite by reference, so the count starts fresh for
                // this call.
                actualCnt = 0;
                // endi is passed straight through; GetIdnString passes 1 for its one-line query.
                result = Sicl.iwrite(id, buf, buf.Length, endi, ref actualCnt);
            }

            if (VerboseLevel > 0)
            {
                // This trace shows dataToWrite.Length, a character count, which can differ from
                // actualCnt when the text holds multi-byte characters.
                DebugPrint(String.Format("{0}({1}, {2}, {3}, {4}) returned {5}\n", FUNCTION, id, dataToWrite.Length, endi,
                    actualCnt, result));
            }

            return result;
        }

        /// <summary>
        /// SICL Lite icmd wrapper
        /// </summary>
        /// <param name="id">Session id</param>
        /// <param name="docmd">The GPIB command</param>
        /// <param name="data">The buffer containing the data to send, null if no data</param>
        /// <returns>Sicl success (zero) or error <see cref="ErrorDescription.GetFromError"/></returns>
        public override int SiclIcmd(int id, int docmd, ref byte[] data)
        {
            int result = 0;
            const String FUNCTION = "SiclIcmd";

            if (VerboseLevel > 0)
            {
                // Only the fixed text "ref byte[] data" is logged, never the buffer contents, in
                // both trace lines.
                DebugPrint(String.Format("{0}({1}, {2}, {3}) called\n",
                    FUNCTION, id, docmd, "ref byte[] data" ));
            }

            if (id > 0)
            {
                // The method never assigns a new array to data, so the caller's reference is the
                // same object after the call.
                result = Sicl.icmd(id, docmd, data);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, {2}, {3}) returned {4}\n",
                    FUNCTION, id, docmd, "ref byte[] data", result));
            }

            return result;
        }

        /// <summary>
        /// Same flow as the byte[] overload, for commands whose data is an int array; the compiler
        /// picks between the two from the argument type.
        /// </summary>
        public override int SiclIcmd(int id, int docmd, ref int[] data)
        {
            int result = 0;
            const String FUNCTION = "SiclIcmd";

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, {2}, {3}) called\n",
                    FUNCTION, id, docmd, "ref int[] data"));
            }

            if (id > 0)
            {
                result = Sicl.icmd(id, docmd, data);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, {2}, {3}) returned {4}\n",
                    FUNCTION, id, docmd, "ref int[] data", result));
            }

            return result;
        }

        /// <summary>
        /// SICL Lite igeterrno wrapper
        /// </summary>
        /// <returns></returns>
        public override int SiclIgeterrno()
        {
            int result=0;
            const String FUNCTION = "SiclIgeterrno";

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}() called\n", FUNCTION));
            }

            // There is no id guard here; the library is always called. GetIdnString calls
            // Sicl.igeterrno directly when its iopen fails.
            result = Sicl.igeterrno();

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}() returned {1}\n", FUNCTION, result));
            }

            return result;
        }

        /// <summary>
        /// SICL Lite igeterrstr wrapper
        /// </summary>
        /// <param name="errno"></param>
        /// <returns>The siclite error string</returns>
        public override String SiclIgeterrstr(int errno)
        {
            String result = String.Empty;
            const String FUNCTION = "SiclIgeterrstr";

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}) called\n", FUNCTION, errno));
            }

            // No validation: any errno value goes to the library and its string is returned as is.
            result = Sicl.igeterrstr(errno);

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}) returned {2}\n", FUNCTION, errno, result));
            }

            return result;
        }

        /// <summary>
        /// SICL Lite igetintftype wrapper
        /// </summary>
        /// <param name="id">Session id</param>
        /// <param name="pdata">Contains the interface type</param>
        /// <returns>Sicl success (zero) or error <see cref="ErrorDescription.GetFromError"/></returns>
        public override int SiclIgetintftype(int id, ref int pdata)
        {
            int result=0;
            const String FUNCTION = "SiclIgetintftype";

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, ...) called\n", FUNCTION, id));
            }

            if (id > 0)
            {
                // Called only for a positive id; otherwise pdata keeps the caller's value and 0 is
                // returned.
                result = Sicl.igetintftype(id, ref pdata); 
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format ("{0}({1}, {2}) returned{3}\n",
                    FUNCTION, id, pdata, result));
            }
        
            return result;
        }

        /// <summary>
        /// SICL Lite igetsesstype wrapper
        /// </summary>
        /// <param name="id">Session id</param>
        /// <param name="pdata">Contains the session type</param>
        /// <returns>Sicl success (zero) or error <see cref="ErrorDescription.GetFromError"/></returns>
        public override int SiclIgetsesstype(int id, ref int pdata)
        {
            int result = 0;
            const String FUNCTION = "SiclIgetsesstype";

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, ...) called\n", FUNCTION, id));
            }

            if (id > 0)
            {
                // Same guard as SiclIgetintftype: pdata can change only when the library is
                // actually called.
                result = Sicl.igetsesstype(id, ref pdata); 
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, {2}) returned {3}\n",
                    FUNCTION, id, pdata, result));
            }
            return result;

        }

        /// <summary>
        /// SICL Lite igpibbusstatus wrapper
        /// </summary>
        /// <param name="id">Session id</param>
        /// <param name="request">GPIB command to execute (<see cref="GPIBStatusRequest"/>)</param>
        /// <param name="result">Returned status from the GPIB controller</param>
        /// <returns>Sicl success (zero) or error <see cref="ErrorDescription.GetFromError"/></returns>
        public override int SiclIgpibbusstatus(int id, int request, ref int result)
        {
            int siclResult = 0;
            const String FUNCTION = "SiclIgpibbusstatus";

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, {2}, ...) called\n", FUNCTION, id, request));
            }

            if (id > 0)
            {
                // The ref parameter named result carries the bus status out, while siclResult is
                // the return code. GPIBSearchInitialize and GPIBDevFound call Sicl.igpibbusstatus
                // directly instead of going through this wrapper.
                siclResult = Sicl.igpibbusstatus(id, request, ref result);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, {2}, {3}) returned {4}\n", 
                    FUNCTION, id, request, result, siclResult));
            }
            return siclResult;
        }

        /// <summary>
        /// SICL Lite ivxirminfo wrapper
        /// Initialized the explicit instrument configuration table entry in the system 
        /// hardware configuration table for selected device (using macros defined in sicllite.cs.
        /// </summary>
        /// <param name="id">Session id</param>
        /// <param name="laddr">The logical address of the device whose configuration is read</param>
        /// <param name="info">The VXI configuration data of the device</param>
        /// <returns>Sicl success (zero) or error <see cref="ErrorDescription.GetFromError"/></returns>
        public override int SiclIvxirminfo(int id, int laddr, ref Sicl.VxiInfo info)
        {
            int result = 0;
            const String FUNCTION = "SiclIvxirminfo";

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, {2}, ...) called\n", FUNCTION, id, laddr));
            }

            if (id > 0)
            {
                // info is passed by reference. VXIDevFound calls Sicl.ivxirminfo directly and
                // looks only at the return code.
                result = Sicl.ivxirminfo(id, laddr, ref info);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, {2}, VxiInfo) returned {3}\n", FUNCTION, id, laddr, result));
            }

            return result;
        }

        /// <summary>
        /// SICL Lite ivxiwaitnormop wrapper
        /// </summary>
        /// <param name="id">Session id</param>
        /// <returns>Sicl success (zero) or error <see cref="ErrorDescription.GetFromError"/></returns>
        public override int SiclIvxiwaitnormop(int id)
        {
            int result = 0;
            const String FUNCTION = "SiclIvxiwaitnormop";

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}) called\n", FUNCTION, id));
            }

            if (id > 0)
            {
                // Same positive-id guard; a non-positive id returns 0 without waiting.
                result = Sicl.ivxiwaitnormop(id);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}) returned {2}\n", FUNCTION, id, result));
            }

            return result;
        }

        public override void Sicl_read_hw_info()
        {
            const String FUNCTION = "Sicl_read_hw_info";

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}() called\n", FUNCTION));
            }

            // Takes no session id, so there is no guard. The library call returns nothing, so
            // completion is reported only through the log.
            Sicl.sicl_read_hw_info();

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}() returned\n", FUNCTION));
            }
        }

        public override bool GPIBSearchInitialize(int id, out int controllerAddress)
        {
            // Cleared by either failing check; the address query below runs only while it is still
            // true.
            bool returnbool = true;
            // Preset to -1 so the out parameter has a value even when the address query is
            // skipped.
            controllerAddress = -1;
            const String FUNCTION = "GPIBSearchInitialize";

            if (VerboseLevel > 1)
            {
                DebugPrint(String.Format("{0}({1}, ...) called\n", FUNCTION, id));
            }

            // The timeout value here is for the FindIOServers function
            int siclresult = Sicl.itimeout(id, 4000);

            // the lock timeout is set in FindIOServers
            siclresult = Sicl.ilock(id);

            // Set timeout back to default value
            siclresult = Sicl.itimeout(id, 2000);

            // Only the status value written here decides whether the search proceeds; the return
            // codes of the timeout and lock calls above are not consulted.
            int status = 0;
            siclresult = Sicl.igpibatnctl(id, 1);
            // Request 3 writes into status. A zero status abandons the search.
            siclresult = Sicl.igpibbusstatus(id, 3, ref status);
            if (status == 0)
            {
                // Releases the lock taken above, so a false return leaves the session unlocked.
                Sicl.iunlock(id);
                returnbool = false;
            }

            // Get the address of the controller
            if (returnbool)
            {
                // Request 8 writes the controller address into the out parameter. After both
                // checks the value is masked to its low five bits, so a reported 0x25 becomes 5
                // and every result lies between 0 and 31.
                siclresult = Sicl.igpibbusstatus(id, 8, ref controllerAddress);
                // Here the return code, not the value, decides failure, and the lock is released
                // the same way as above.
                if (siclresult != 0)
                {
                    Sicl.iunlock(id);
                    returnbool = false;
                }
            }

            // Mask the controller's address, as per SICL specification
            controllerAddress = controllerAddress & 0x1F;
            if (VerboseLevel > 1)
            {
                DebugPrint(String.Format("{0}({1}, {2}) returned {3}\n", FUNCTION, id, controllerAddress, returnbool));
            }

            return returnbool;
        }

        /// <summary>
        /// Ends a scan set up by GPIBSearchInitialize. The session is unlocked and then closed, in
        /// that order, with no id guard and no check of either result.
        /// </summary>
        public override void GPIBSearchUninitialize(int id)
        {
            const String FUNCTION = "GPIBSearchUninitialize";

            if (VerboseLevel > 1)
            {
                DebugPrint(String.Format("{0}({1}) called\n", FUNCTION, id));
            }

            Sicl.iunlock(id);
            Sicl.iclose(id);

            if (VerboseLevel > 1)
            {
                DebugPrint(String.Format("{0}({1}) returned\n", FUNCTION, id));
            }
        }

        /// <summary>
        /// Probes one GPIB address on session id. It sends an addressing command sequence, calls
        /// Sicl.igpibatnctl(id, 0), then reads bus status request 3, the same request the setup
        /// checks. The device counts as present only if every call returns 0 and the status value
        /// is nonzero.
        /// </summary>
        public override bool GPIBDevFound(int id, int ctlrPrimAddr, int primAddr, int secAddr)
        {
            const String FUNCTION = "GPIBDevFound";

            if (VerboseLevel > 3)
            {
                DebugPrint(String.Format("{0}({1}, {2}, {3}, {4}) called\n", FUNCTION, id, ctlrPrimAddr, primAddr, secAddr));
            }

            // Five bytes fit the longest sequence: three addressing bytes, an optional secondary
            // byte and a trailing 0 that len never counts.
            byte[] buf = new byte[5];
            int len;
            int statusByte = 0;

            // A non-positive id returns false before anything is sent, with the same trace line as
            // the normal exit.
            if (id <= 0)
            {
                if (VerboseLevel > 3)
                {
                    DebugPrint(String.Format("{0}({1}, {2}, {3}, {4}) returned {5}\n",
                        FUNCTION, id, ctlrPrimAddr, primAddr, secAddr, false.ToString()));
                }
                return false;
            }

            // The bytes follow IEEE 488 command coding: 63 is the unlisten command, and the
            // offsets 64, 32 and 96 form talk, listen and secondary address bytes. With
            // ctlrPrimAddr 0, primAddr 5 and no secondary address, the sequence is 63, 64, 37 and
            // len is 3.
            buf[0] = (Byte)63;
            buf[1] = (Byte)(64 + ctlrPrimAddr);
            buf[2] = (Byte)(32 + primAddr);
            // -1 marks "no secondary address". Any other value is added to 96, so secAddr 2 gives
            // 98 and len becomes 4.
            if (secAddr == -1)
            {
                // no secondary addr
                buf[3] = (Byte)0;
                len = 3;
            }
            else
            {
                buf[3] = (Byte)(96 + secAddr);
                buf[4] = (Byte)0;
                len = 4;
            }

            // Only the first len bytes are sent; the 0 stored after them is not part of the
            // command.
            int siclResult = Sicl.igpibsendcmd(id, buf, len);

            // Each later step runs only if the previous one returned 0, so the first failing code
            // leads straight to a false result.
            if (siclResult == 0)
            {
                siclResult = Sicl.igpibatnctl(id, 0);
            }
            if (siclResult == 0)
            {
                // statusByte starts at 0, so if the call does not write it the device is reported
                // absent.
                siclResult = Sicl.igpibbusstatus(id, 3, ref statusByte);
            }
            if (siclResult != 0)
            {
                if (VerboseLevel > 3)
                {
                    DebugPrint(String.Format("{0}({1}, {2}, {3}, {4}) returned {5}\n", FUNCTION, id, ctlrPrimAddr, primAddr, secAddr, false.ToString()));
                }
                return false;
            }
            bool returnBoolean;
            // Any nonzero status counts as found; individual bits are not examined.
            if (statusByte == 0)
            {
                returnBoolean = false;
            }
            else
            {
                returnBoolean = true;
            }

            if (VerboseLevel > 3)
            {
                DebugPrint(String.Format("{0}({1}, {2}, {3}, {4}) returned {5}\n", FUNCTION, id, ctlrPrimAddr, primAddr, secAddr, returnBoolean.ToString()));
            }
            return returnBoolean;

        }

        /// <summary>
        /// Use VXIRMINFO to supply a best guess as to the presence of a vxibus module present at this address.
        /// (Using the INST0 may confuse non-INST0 devices...total side effects unknown. Don't do it...)
        /// </summary>
        /// <param name="id">The SICL Lite session ID</param>
        /// <param name="logicalAddress">The device logical address</param>
        /// <returns>True if interpret that a VXIbus device is present in this slot</returns>
        public override bool VXIDevFound(int id, int logicalAddress)
        {
            const String FUNCTION = "VXIDevFound";

            if (VerboseLevel > 3)
            {
                DebugPrint(String.Format("{0}({1}, {2}) called\n", FUNCTION, id, logicalAddress));
            }

            // Stays false for negative ids, which skip the query entirely.
            bool returnBool = false;

            if (id >= 0)
            {
                Sicl.VxiInfo info = new Sicl.VxiInfo();
                // Presence is inferred only from a 0 return; the configuration data written into
                // info is discarded.
                if (Sicl.ivxirminfo(id, logicalAddress, ref info) == 0)
                {
                    returnBool = true;
                }
            }

            if (VerboseLevel > 3)
            {
                DebugPrint(String.Format("{0}({1}, {2}) returned {3}\n", FUNCTION, id, logicalAddress, returnBool));
            }

            return returnBool;
        }


        /// <summary>
        /// on USB bus
        /// The following buffer receives information about all connected USB devices that match 
        /// the search criteria given in the FI_input parameter. The number of bytes filled is not
        /// knownYou should pass a buffer of at least 4 * Number of devices (1-byte device ID, 
        /// 2-byte product ID, 1-byte isIdentified) + 1 (last byte set to 0). No location should 
        /// return a delete command
        /// FINDDEVICE is in the iusb.c file which maps to the WinIO. The api doesn not exist in
        /// the Net Framework. To have this function work correcrtly you need to have a WinIO
        /// installed confured to your particular instrument. (588X usb bus)
        /// For other companies, e.g Keysight 33610A you really do not need a WinIO because SCPI
        /// commands are not qued on the USB bus. 
        /// </summary>
        /// <param name="id"></param>
        /// <param name="findData"></param>
        /// <returns></returns>
        public override int USBFindDevice(int id, ref byte[] findData)
        {
            const String FUNCTION = "USBFindDevice";

            if (VerboseLevel > 3)
            {
                // findData[0] is read for this trace, so when VerboseLevel exceeds 3 the array
                // must hold at least one element.
                DebugPrint(String.Format("{0}({1}, [{2} ...]) called\n", FUNCTION, id, findData[0].ToString()));
            }

            // No id guard: any id reaches Sicl.icmd with command 32, and the method never assigns
            // findData itself.
            int result = Sicl.icmd(id, 32, findData);

            if (VerboseLevel > 3)
            {
                DebugPrint(String.Format("{0}({1}, [{2} ...]) returned {3}\n", FUNCTION, id, findData[0].ToString(), result));
            }
            return result;
        }

        /// <summary>
        /// Returns false for a null or unresolvable address. Otherwise it converts the address to
        /// the packed IPv4 form and asks IsServerPresentIPv4, timing only that check for the trace.
        /// </summary>
        public override bool IsServerPresent(IPAddressEX ipAddressEX, IPAddressEX.LanProtocolEnum protocol, int timeoutMilliSecs)
        {
            bool returnBoolean = false;

            if (ipAddressEX == null)
                return returnBoolean;   // if no addr then nothing to check...

            if (!ipAddressEX.IsValidIpAddress)
            {
                // A failed lookup raises nothing here; the second validity check below turns it
                // into a false result.
                ipAddressEX.LookupIpAddress();
            }

            if (!ipAddressEX.IsValidIpAddress)
                return returnBoolean;   // if no addr then nothing to check...

            // IPAddressEXToHostAddrIPv4 returns an int. This uint cast and the int cast at the
            // call below keep the same 32 bits, so the address value is unchanged.
            uint hostAddr = (uint)IPAddressEXToHostAddrIPv4(ipAddressEX);

            DateTime timeCalled = DateTime.Now;
            // timeoutMilliSecs is handed through unchanged and used by IsServerPresentIPv4 as its
            // connect timeout.
            returnBoolean = IsServerPresentIPv4((int)hostAddr, protocol, timeoutMilliSecs);
            TimeSpan elapsedTime = DateTime.Now - timeCalled;
            if (VerboseLevel > 3)
            {
                DebugPrint(String.Format("IsServerPresent: {0} {1} ({2:N6} seconds)\n", returnBoolean, ipAddressEX.IpAddressString, elapsedTime.TotalSeconds));
            }
            return returnBoolean;
        }

        /// <summary>
        /// Tests a LAN host by opening a vxi11 inst0 SICL session to ipAddressEX.LanName and
        /// closing it again at once; whether the open succeeds is the whole test.
        /// </summary>
        public override bool IsInst0Present(IPAddressEX ipAddressEX)
        {
            bool returnBoolean = false;

            if (ipAddressEX == null)
                return returnBoolean;   // if no addr then nothing to check...

            /*
             * We have gotten spurious reports that this 'VXI11' call vxirmInfo() can fail.
             * We want to use it, but it may cause other instruments to fail. It is really
             * OK to use since it simply checks to see if the presense of INST0 exists.
             * Since some devices still use VXI11 for SWMRs, it gives one useful method to
             * test for instrument presence... The hard part is to know when it will fail.
             */

            DateTime timeCalled = DateTime.Now;

            int sessionId = 0;

            //Open the required session.
            String connectString = String.Format("{0};{1}[{2}]:inst0", "lan", "vxi11", ipAddressEX.LanName);
            // The connect string built above has the form lan;vxi11[name]:inst0, so a LanName of
            // host1 gives lan;vxi11[host1]:inst0. Unlike IsServerPresent, the address is not
            // validated or looked up first.
            sessionId = Sicl.iopen(connectString);
            // Any nonzero id counts as an open session and is closed at once, so success leaves
            // nothing open.
            if (sessionId != 0)
            {
                Sicl.iclose(sessionId);
                returnBoolean = true;
            }

            TimeSpan elapsedTime = DateTime.Now - timeCalled;
            if (VerboseLevel > 3)
            {
                DebugPrint(String.Format("IsInst0Present: {0} {1} ({2:N6} seconds)\n", returnBoolean, ipAddressEX.IpAddressString, elapsedTime.TotalSeconds));
            }
            return returnBoolean;
        }

        // This implements a portion of JalriLinInterface.GetIdnFromAddress
        // and JalriLinInterface.GetIdnFromAliasInfo.
        public override int GetIdnString(String siclAddress, int lockTimeoutMs, int idnTimeoutMs,
                                            out String idnString)
        {
            // Holds the latest step's return code, so the value returned comes from the first step
            // that failed, or from the final read when every step succeeds.
            int result = 0;
            // idnString stays empty unless the read step is reached.
            idnString = String.Empty;
            const String FUNCTION = "GetIdnString";

            if (VerboseLevel > 1)
            {
                DebugPrint(String.Format("{0}({1}, {2}, {3}, ...) called\n",
                    FUNCTION, siclAddress, lockTimeoutMs, idnTimeoutMs));
            }

            // Opened directly through Sicl rather than the SiclOpen wrapper, so the open itself is
            // not traced.
            int session = Sicl.iopen(siclAddress);
            if (session > 0)
            {
                // lockTimeoutMs is applied before the lock is requested. This return code is
                // overwritten by the ilock assignment on the next line, so only the lock result is
                // kept.
                result = Sicl.itimeout(session, lockTimeoutMs);
                if ((result = Sicl.ilock(session)) == 0)
                {
                    // Once the session is locked, the timeout changes to idnTimeoutMs. This step,
                    // the write and the read go through the traced wrappers, so they appear in the
                    // log when VerboseLevel is above 0.
                    if ((result = SiclItimeout(session, idnTimeoutMs)) == 0)
                    {
                        int writecnt = 0;
                        // The query is sent as one string with a trailing newline and endi set to
                        // 1; writecnt receives the count but is not checked.
                        if ((result = SiclIwrite(session, "*IDN?\n", 1, ref writecnt)) == 0)
                        {
                            // At most 1024 bytes are requested for the identification reply.
                            int maxCount = 1024;
                            int reason = 0;
                            result = SiclIread(session, out idnString, maxCount, ref reason);
                        }
                    }
                    // The unlock runs whenever the lock was obtained, whether the timeout, write
                    // or read failed. Its result is not stored, so it cannot replace the earlier
                    // code.
                    Sicl.iunlock(session);
                }
                else if (result == 15)
                {
                    // A lock failure with code 15 is reported as code 11; every other lock failure
                    // code is returned as is.
                    result = 11;
                }
                // Close runs for every session that opened, on both the success and failure paths.
                Sicl.iclose(session);
            }
            else
            {
                // iopen gave no session, so the error number from Sicl.igeterrno is returned
                // instead.
                result = Sicl.igeterrno();
            }

            if (VerboseLevel > 1)
            {
                DebugPrint(String.Format("{0}({1}, {2}, {3}, idnString) returned {4}\n", FUNCTION, 
                                            siclAddress, lockTimeoutMs, idnTimeoutMs, result));
            }
            return result;
        }

        // This section implements portions of JalriLinInterface

        public override int ViOpenDefaultRM(out int session)
        {
            // Opens a resource manager session through the binding chosen by _useAgilentVisa. The
            // status is traced in hexadecimal, so -1 would print as ffffffff.
            const String FUNCTION = "ViOpenDefaultRM";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}() called\n", FUNCTION));
            }

            int result;
            // This AgVisa or Visa branch is repeated in every Vi* method below, and each call
            // reads the flag anew.
            if (_useAgilentVisa)
            {
                result = AgVisa.viOpenDefaultRM(out session);
            }
            else
            {
                result = Visa.viOpenDefaultRM(out session);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}) returned {2:x}\n", FUNCTION, session, result));
            }

            return result;
        }

        public override int ViOpen(int sesn, String viDesc, int mode, int timeout, out int vi)
        {
            const String FUNCTION = "ViOpen";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},{2},{3},{4},...) called\n", FUNCTION, sesn, viDesc, mode, timeout));
            }
            int result;
            if (_useAgilentVisa)
            {
                // sesn is the resource manager session and vi receives the new session; on both
                // branches the binding's status is returned unchanged.
                result = AgVisa.viOpen(sesn, viDesc, mode, timeout, out vi);
            }
            else
            {
                result = Visa.viOpen(sesn, viDesc, mode, timeout, out vi);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},{2},{3},{4},{5}) returned {6:x}\n",
                    FUNCTION, sesn, viDesc, mode, timeout, vi, result));
            }

            return result;
        }

        public override int ViClose(int vi)
        {
            int result;
            const String FUNCTION = "ViClose";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}) called\n", FUNCTION, vi));
            }

            // The handle goes to whichever binding the flag selects now, regardless of which one
            // opened it.
            if (_useAgilentVisa)
            {
                result = AgVisa.viClose(vi);
            }
            else
            {
                result = Visa.viClose(vi);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}) returned {2:x}\n", FUNCTION, vi, result));
            }

            return result;
        }

        public override int ViClear(int vi)
        {
            int result;
            const String FUNCTION = "ViClear";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}) called\n", FUNCTION, vi));
            }

            // No status interpretation: the binding's code is returned for the caller to check.
            if (_useAgilentVisa)
            {
                result = AgVisa.viClear(vi);
            }
            else
            {
                result = Visa.viClear(vi);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}) returned {2:x}\n", FUNCTION, vi, result));
            }

            return result;
        }

        public override int ViLock(int vi, int lockType, int timeout, String requestedKey, ref StringBuilder accessKey)
        {
            int result;
            const String FUNCTION = "ViLock";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},{2},{3},{4},...) called\n",
                    FUNCTION, vi, lockType, timeout, requestedKey));
            }

            if (_useAgilentVisa)
            {
                // accessKey is passed to the binding as is and read again for the trace, so it
                // must not be null when VerboseLevel is above 0.
                result = AgVisa.viLock(vi, lockType, timeout, requestedKey, accessKey);
            }
            else
            {
                result = Visa.viLock(vi, lockType, timeout, requestedKey, accessKey);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},{2},{3},{4},{5}) returned {6:x}\n",
                    FUNCTION, vi, lockType, timeout, requestedKey, accessKey.ToString(), result));
            }

            return result;
        }

        public override int ViUnlock(int vi)
        {
            int result;
            const String FUNCTION = "ViUnlock";

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}) called\n", FUNCTION, vi));
            }

            if (_useAgilentVisa)
            {
                result = AgVisa.viUnlock(vi);
            }
            else
            {
                result = Visa.viUnlock(vi);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}) returned {2:x}\n", FUNCTION, vi, result));
            }

            return result;
        }

        public override int ViFindRsrc(int sesn, String expr, out int vi, out int retCount, ref StringBuilder desc)
        {
            int result;
            const String FUNCTION = "ViFindRsrc";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},{2},...) called\n", FUNCTION, sesn, expr));
            }

            if (_useAgilentVisa)
            {
                // vi receives the find-list handle and desc the first match. Later matches come
                // from ViFindNext with that handle, and retCount gives the total found. desc is
                // also read by the trace.
                result = AgVisa.viFindRsrc(sesn, expr, out vi, out retCount, desc);
            }
            else
            {
                result = Visa.viFindRsrc(sesn, expr, out vi, out retCount, desc);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},{2},{3},{4},{5}) returned {6:x}\n",
                    FUNCTION, sesn, expr, vi, retCount, desc.ToString(), result));
            }

            return result;
        }

        public override int ViFindNext(int vi, ref StringBuilder desc)
        {
            int result;
            const String FUNCTION = "ViFindNext";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},...) called\n", FUNCTION, vi));
            }

            if (_useAgilentVisa)
            {
                // Fills desc with the next description from the find list that ViFindRsrc started.
                result = AgVisa.viFindNext(vi, desc);
            }
            else
            {
                result = Visa.viFindNext(vi, desc);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},{2}) returned {3:x}\n",
                    FUNCTION, vi, desc.ToString(), result));
            }

            return result;
        }

        public override int ViParseRsrcEx(int sesn, String desc, ref short intfType, ref short intfNum,
                                        ref StringBuilder rsrcClass, ref StringBuilder expandedUnaliasedName,
                                        ref StringBuilder aliasIfExists)
        {
            int result;
            const String FUNCTION = "viParseRsrcEx";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},{2},...) called\n", FUNCTION, sesn, desc));
            }

            if (_useAgilentVisa)
            {
                // The three StringBuilder outputs are filled in place. The trace prints them
                // through String.Format, which calls their ToString.
                result = AgVisa.viParseRsrcEx(sesn, desc, ref intfType, ref intfNum,
                    rsrcClass, expandedUnaliasedName, aliasIfExists);
            }
            else
            {
                result = Visa.viParseRsrcEx(sesn, desc, ref intfType, ref intfNum,
                    rsrcClass, expandedUnaliasedName, aliasIfExists);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},{2},{3},{4},{5},{6},{7}) returned {8:x}\n",
                    FUNCTION, sesn, desc, intfType, intfNum, rsrcClass, expandedUnaliasedName,
                    aliasIfExists, result));
            }

            return result;
        }

        public override int ViGetAttribute(int vi, int attrName, out byte attrValue)
        {
            int result;
            const String FUNCTION = "ViGetAttribute";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},{2:x},...) called\n", FUNCTION, vi, attrName));
            }

            // The four ViGetAttribute overloads differ only in the type of value received. The
            // compiler picks one from the argument type, so the variable passed decides which
            // binding overload is called.
            if (_useAgilentVisa)
            {
                result = AgVisa.viGetAttribute(vi, attrName, out attrValue);
            }
            else
            {
                result = Visa.viGetAttribute(vi, attrName, out attrValue);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},{2:x},{3}) returned {4:x}\n",
                    FUNCTION, vi, attrName, attrValue, result));
            }

            return result;
        }

        public override int ViGetAttribute(int vi, int attrName, out short attrValue)
        {
            int result;
            const String FUNCTION = "ViGetAttribute";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},{2:x},...) called\n", FUNCTION, vi, attrName));
            }

            if (_useAgilentVisa)
            {
                result = AgVisa.viGetAttribute(vi, attrName, out attrValue);
            }
            else
            {
                result = Visa.viGetAttribute(vi, attrName, out attrValue);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},{2:x},{3}) returned {4:x}\n",
                    FUNCTION, vi, attrName, attrValue, result));
            }

            return result;
        }

        public override int ViGetAttribute(int vi, int attrName, out int attrValue)
        {
            int result;
            const String FUNCTION = "ViGetAttribute";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},{2:x},...) called\n", FUNCTION, vi, attrName));
            }

            if (_useAgilentVisa)
            {
                result = AgVisa.viGetAttribute(vi, attrName, out attrValue);
            }
            else
            {
                result = Visa.viGetAttribute(vi, attrName, out attrValue);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},{2:x},{3}) returned {4:x}\n",
                    FUNCTION, vi, attrName, attrValue, result));
            }

            return result;
        }

        public override int ViGetAttribute(int vi, int attrName, ref StringBuilder attrValue)
        {
            int result;
            const String FUNCTION = "ViGetAttribute";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},{2:x},...) called\n", FUNCTION, vi, attrName));
            }

            // The StringBuilder form serves string-valued attributes. It is filled in place and
            // then read by the trace.
            if (_useAgilentVisa)
            {
                result = AgVisa.viGetAttribute(vi, attrName, attrValue);
            }
            else
            {
                result = Visa.viGetAttribute(vi, attrName, attrValue);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},{2:x},{3}) returned {4:x}\n",
                    FUNCTION, vi, attrName, attrValue.ToString(), result));
            }

            return result;
        }

        public override int ViSetAttribute(int vi, int attrName, byte attrValue)
        {
            int result;
            const String FUNCTION = "ViSetAttribute";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, {2:x}, {3}) called\n", FUNCTION, vi, attrName, attrValue));
            }

            // The three ViSetAttribute overloads mirror ViGetAttribute: the byte, short or int
            // form is chosen by the compiler from the argument type.
            if (_useAgilentVisa)
            {
                result = AgVisa.viSetAttribute(vi, attrName, attrValue);
            }
            else
            {
                result = Visa.viSetAttribute(vi, attrName, attrValue);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, {2:x}, {3}) returned {4:x}\n",
                    FUNCTION, vi, attrName, attrValue, result));
            }

            return result;
        }

        public override int ViSetAttribute(int vi, int attrName, short attrValue)
        {
            int result;
            const String FUNCTION = "ViSetAttribute";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, {2:x}, {3}) called\n", FUNCTION, vi, attrName, attrValue));
            }

            if (_useAgilentVisa)
            {
                result = AgVisa.viSetAttribute(vi, attrName, attrValue);
            }
            else
            {
                result = Visa.viSetAttribute(vi, attrName, attrValue);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, {2:x}, {3}) returned {4:x}\n",
                    FUNCTION, vi, attrName, attrValue, result));
            }

            return result;
        }

        public override int ViSetAttribute(int vi, int attrName, int attrValue)
        {
            int result;
            const String FUNCTION = "ViSetAttribute";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, {2:x}, {3}) called\n", FUNCTION, vi, attrName, attrValue));
            }

            if (_useAgilentVisa)
            {
                result = AgVisa.viSetAttribute(vi, attrName, attrValue);
            }
            else
            {
                result = Visa.viSetAttribute(vi, attrName, attrValue);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, {2:x}, {3}) returned {4:x}\n",
                    FUNCTION, vi, attrName, attrValue, result));
            }

            return result;
        }

        public override int ViGpibControlREN(int vi, short mode)
        {
            int result;
            const String FUNCTION = "ViGpibControlREN";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, {2}) called\n", FUNCTION, vi, mode));
            }

            // mode is passed through unchanged, and the binding's status code is returned.
            if (_useAgilentVisa)
            {
                result = AgVisa.viGpibControlREN(vi, mode);
            }
            else
            {
                result = Visa.viGpibControlREN(vi, mode);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, {2}) returned {3:x}\n", FUNCTION, vi, mode, result));
            }

            return result;
                
        }

        public override int ViRead(int vi, ref byte[] buffer, int count, out int retCount)
        {
            int result;
            const String FUNCTION = "viRead";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, {2}, {3}, ...) called\n", FUNCTION, vi, "ref byte [] buffer", count));
            }

            // The ref on buffer is never used to replace the array; the same array goes to the
            // binding, and retCount comes back from it.
            if (_useAgilentVisa)
            {
                result = AgVisa.viRead(vi, buffer, count, out retCount);
            }
            else
            {
                result = Visa.viRead(vi, buffer, count, out retCount);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, {2}, {3}, {4}) returned {5:x}\n",
                    FUNCTION, vi, "ref byte [] buffer", count, retCount, result));
            }

            return result;
        }

        public override int ViRead(int vi, out String asciiResults, int maxCount)
        {
            int result;
            const String FUNCTION = "viRead";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, ...) called\n", FUNCTION, vi));
            }

            // String form of ViRead: maxCount bounds the read, and the text comes back through
            // asciiResults, which the trace prints in full.
            if (_useAgilentVisa)
            {
                result = AgVisa.viRead(vi, out asciiResults, maxCount);
            }
            else
            {
                result = Visa.viRead(vi, out asciiResults, maxCount);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, {2}, {3}) returned {4:x}\n",
                    FUNCTION, vi, asciiResults, maxCount, result));
            }

            return result;
        }

        public override int ViWrite(int vi, byte[] buffer, int count, out int retCount)
        {
            int result;
            const String FUNCTION = "viWrite";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, {2}, {3}, ", FUNCTION, vi, "ref byte [] buffer", count));
            }

            // count is passed along with the buffer, so it limits how many bytes are offered;
            // retCount receives the number reported sent.
            if (_useAgilentVisa)
            {
                result = AgVisa.viWrite(vi, buffer, count, out retCount); 
            }
            else
            {
                result = Visa.viWrite(vi, buffer, count, out retCount); 
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, {2}, {3}, {4}) returned {5:x}\n",
                    FUNCTION, vi, "ref byte [] buffer", count, retCount, result));
            }

            return result;
        }

        public override int ViPrintf(int vi, String writeFmt)
        {
            int result;
            const String FUNCTION = "viPrintf";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, {2}) called\n", FUNCTION, vi, writeFmt));
            }

            // writeFmt goes to the binding's viPrintf as its format argument, with no further
            // arguments.
            if (_useAgilentVisa)
            {
                result = AgVisa.viPrintf(vi, writeFmt);
            }
            else
            {
                result = Visa.viPrintf(vi, writeFmt);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}, {2}) returned {3:x}\n", FUNCTION, vi, writeFmt, result));
            }

            return result;
        }

        public override int ViStatusDesc(int vi, int status, ref StringBuilder desc)
        {
            int result;
            const String FUNCTION = "ViStatusDesc";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},{2:x},...) called\n", FUNCTION, vi, status));
            }

            // The binding fills desc with the text for status; status is shown in hexadecimal in
            // both trace lines.
            if (_useAgilentVisa)
            {
                result = AgVisa.viStatusDesc(vi, status, desc);
            }
            else
            {
                result = Visa.viStatusDesc(vi, status, desc);
            }

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},{2:x},{3}) returned {4:x}\n",
                    FUNCTION, vi, status, desc.ToString(), result));
            }

            return result;
        }

        // VISA Conflict Manager

        public override int VISACM_Initialize()
        {
            int result;
            const String FUNCTION = "VISACM_Initialize";
            // Each conflict-manager wrapper calls VisaConflictMgr directly, whatever
            // _useAgilentVisa says. Its two trace calls build one line: the first prints the name
            // and inputs after an open parenthesis with no newline, and the second closes it with
            // outputs and the result, as in VISACM_GetResourceCount(3) returned 0. Each DebugPrint
            // takes the lock separately, so another thread's message can land between the halves.
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}(", FUNCTION));
            }

            result = VisaConflictMgr.VISACM_Initialize();

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format(") returned {0}\n", result));
            }

            return result;
        }

        public override int VISACM_Close()
        {
            int result;
            const String FUNCTION = "VISACM_Close";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}(", FUNCTION));
            }

            result = VisaConflictMgr.VISACM_Close();

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format(") returned {0}\n", result));
            }

            return result;
        }

        public override int VISACM_SetStoreConflictsOnly(Int16 storeConflicts)
        {
            int result;
            const String FUNCTION = "VISACM_SetStoreConflictsOnly";
            if (VerboseLevel > 0)
            {
                // storeConflicts is traced before the call; the closing half adds only the result.
                DebugPrint(String.Format("{0}({1}", FUNCTION, storeConflicts));
            }

            result = VisaConflictMgr.VISACM_SetStoreConflictsOnly(storeConflicts);

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format(") returned {0}\n", result));
            }

            return result;
        }

        public override int VISACM_GetStoreConflictsOnly(out Int16 conflictSetting)
        {
            int result;
            const String FUNCTION = "VISACM_GetStoreConflictsOnly";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}(", FUNCTION));
            }

            // The setting read back is printed at the start of the second trace half.
            result = VisaConflictMgr.VISACM_GetStoreConflictsOnly(out conflictSetting);

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}) returned {1}\n", conflictSetting, result));
            }

            return result; 
        }

        public override int VISACM_GetConflictTableFilename(ref StringBuilder filename)
        {
            int result;
            const string FUNCTION = "VISACM_GetConflictTableFilename";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}(", FUNCTION));
            }

            // filename is filled in place and printed after the call.
            result = VisaConflictMgr.VISACM_GetConflictTableFilename(filename);

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}) returned {1}\n", filename, result));
            }

            return result;
        }

        public override int VISACM_GetResourceCount(out int numberRsrcs)
        {
            int result;
            const String FUNCTION = "VISACM_GetResourceCount";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}(", FUNCTION));
            }

            // The count comes back through the out parameter and is printed in the closing trace
            // half.
            result = VisaConflictMgr.VISACM_GetResourceCount(out numberRsrcs);

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}) returned {1}\n", numberRsrcs, result));
            }

            return result;
        }

        public override int VISACM_ClearResourceHandlersFromTable()
        {
            int result;
            const String FUNCTION = "VISACM_ClearResourceHandlersFromTable";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}(", FUNCTION));
            }

            // No arguments: the result code is the only output.
            result = VisaConflictMgr.VISACM_ClearResourceHandlersFromTable();

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format(") returned {0}\n", result));
            }

            return result;
        }

        public override int VISACM_CreateHandler(Int16 interfaceType, Int16 interfaceNumber, String sessionType,
                                                    String guid_SRM, Int16 conflictHandlerType, String comments)
        {
            int result;
            const String FUNCTION = "VISACM_CreateHandler";
            if (VerboseLevel > 0)
            {
                // All six inputs are traced in parameter order before the call; the closing half
                // adds the result.
                DebugPrint(String.Format("{0}({1},{2},{3},{4},{5},{6}", FUNCTION, interfaceType, interfaceNumber,
                    sessionType, guid_SRM, conflictHandlerType, comments));
            }

            result = VisaConflictMgr.VISACM_CreateHandler(interfaceType, interfaceNumber, sessionType,
                                                            guid_SRM, conflictHandlerType, comments);

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format(") returned {0}\n", result));
            }

            return result;
        }

        public override int VISACM_DeleteHandler(Int16 interfaceType, Int16 interfaceNumber, String sessionType, String guid_SRM)
        {
            int result;
            const String FUNCTION = "VISACM_DeleteHandler";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},{2},{3},{4}", FUNCTION, interfaceType, interfaceNumber,
                    sessionType, guid_SRM));
            }

            // The handler to delete is named by interface type, number, session type and guid_SRM;
            // VISACM_DeleteHandlerByGUID takes only the guid.
            result = VisaConflictMgr.VISACM_DeleteHandler(interfaceType, interfaceNumber, sessionType, guid_SRM);

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format(") returned {0}\n", result));
            }

            return result;
        }

        public override int VISACM_DeleteHandlerByGUID(String guid_SRM)
        {
            int result;
            const String FUNCTION = "VISACM_DeleteHandlerByGUID";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}", FUNCTION, guid_SRM));
            }

            result = VisaConflictMgr.VISACM_DeleteHandlerByGUID(guid_SRM);

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format(") returned {0}\n", result));
            }

            return result;
        }

        public override int VISACM_DeleteResourceByIndex(int resourceIndex)
        {
            int result;
            const String FUNCTION = "VISACM_DeleteResourceByIndex";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}", FUNCTION, resourceIndex));
            }

            // resourceIndex is passed to the conflict manager with no range check here.
            result = VisaConflictMgr.VISACM_DeleteResourceByIndex(resourceIndex);

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format(") returned {0}\n", result));
            }

            return result;
        }

        public override int VISACM_FindChosenHandler(Int16 interfaceType, Int16 interfaceNumber,
                                                String sessionType, ref StringBuilder guid_SRM,
                                                out Int16 conflictHandlerType)
        {
            int result;
            const String FUNCTION = "VISACM_FindChosenHandler";
            if (VerboseLevel > 0)
            {
                // guid_SRM is printed in the opening half of the trace, so the log shows its
                // content from before the call.
                DebugPrint(String.Format("{0}({1},{2},{3},{4},", FUNCTION, interfaceType, interfaceNumber,
                    sessionType, guid_SRM));
            }

            result = VisaConflictMgr.VISACM_FindChosenHandler(interfaceType, interfaceNumber,
                                                            sessionType, guid_SRM, out conflictHandlerType);

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}) returned {1}\n", conflictHandlerType, result));
            }

            return result;
        }

        public override int VISACM_QueryResource(int resourceIndex, out Int16 interfaceType, out Int16 interfaceNumber,
                                                    ref StringBuilder sessionType, out Int16 numHandlers)
        {
            int result;
            const String FUNCTION = "VISACM_QueryResource";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},", FUNCTION, resourceIndex));
            }

            // sessionType is filled in place; it and the three Int16 outputs are printed after the
            // call.
            result = VisaConflictMgr.VISACM_QueryResource(resourceIndex, out interfaceType, out interfaceNumber,
                                                            sessionType, out numHandlers);

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0},{1},{2},{3}) returned {4}\n", interfaceType,
                    interfaceNumber, sessionType, numHandlers, result));
            }

            return result;
        }

        public override int VISACM_QueryResourceHandler(int resourceIndex, int handlerIndex,
                                                        ref StringBuilder guid_SRM, out Int16 conflictHandlerType,
                                                        ref StringBuilder comments)
        {
            int result;
            const String FUNCTION = "VISACM_QueryResourceHandler";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},{2},", FUNCTION, resourceIndex, handlerIndex));
            }

            // Reads one handler of one resource, selected by resourceIndex and handlerIndex;
            // guid_SRM and comments are passed as StringBuilders.
            result = VisaConflictMgr.VISACM_QueryResourceHandler(resourceIndex, handlerIndex,guid_SRM,
                                                        out conflictHandlerType,comments);

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0},{1},{2}) returned {3}\n",guid_SRM, conflictHandlerType,
                    comments, result));
            }
            return result;
        }

        public override int VISACM_GetVisaPreferred(ref StringBuilder guid_SRM)
        {
            int result;
            const String FUNCTION = "VISACM_GetVisaPreferred";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}(", FUNCTION));
            }

            result = VisaConflictMgr.VISACM_GetVisaPreferred(guid_SRM);

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}) returned {1}\n", guid_SRM, result));
            }

            return result;
        }

        public override int VISACM_SetVisaPreferred(String guid_SRM)
        {
            int result;
            const String FUNCTION = "VISACM_SetVisaPreferred";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1}", FUNCTION, guid_SRM));
            }

            // Counterpart of VISACM_GetVisaPreferred: that one reads the guid into a
            // StringBuilder, while this one passes it as a string.
            result = VisaConflictMgr.VISACM_SetVisaPreferred(guid_SRM);

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format(") returned {0}\n", result));
            }

            return result;
        }

        public override int VISACM_GetInstalledVisaCount(out int numberOfVisas)
        {
            int result;
            const String FUNCTION = "VISACM_GetInstalledVisaCount";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}(", FUNCTION));
            }

            result = VisaConflictMgr.VISACM_GetInstalledVisaCount(out numberOfVisas);

            if (VerboseLevel > 0)
            {
                // numberOfVisas is printed at the start of the closing trace half.
                DebugPrint(String.Format("{0}) returned {1}\n", numberOfVisas, result));
            }

            return result;
        }

        public override int VISACM_GetInstalledVisa(int index, out Int16 vendorID,
                                                    ref StringBuilder guid_SRM,
                                                    ref StringBuilder visaPathLocation,
                                                    ref StringBuilder visaFriendlyName,
                                                    ref StringBuilder comments)
        {
            int result;
            const String FUNCTION = "VISACM_GetInstalledVisa";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},", FUNCTION, index));
            }

            // index selects one installed entry. vendorID and the four StringBuilders are passed
            // to the conflict manager, and all five are printed after the call.
            result = VisaConflictMgr.VISACM_GetInstalledVisa(index, out vendorID, guid_SRM,
                                                        visaPathLocation, visaFriendlyName, comments);

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0},{1},{2},{3},{4}) returned {5}\n", vendorID,
                    guid_SRM, visaPathLocation, visaFriendlyName, comments, result));
            }

            return result;

        }

        public override int VISACM_GetVisaEnabled(String guid_SRM, out Int16 enabled)
        {
            int result;
            const String FUNCTION = "VISACM_GetVisaEnabled";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},", FUNCTION, guid_SRM));
            }

            // The enabled state is an Int16 in both directions, read here and written by
            // VISACM_SetVisaEnabled.
            result = VisaConflictMgr.VISACM_GetVisaEnabled(guid_SRM, out enabled);

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}) returned {1}\n", enabled, result));
            }

            return result;
        }

        public override int VISACM_SetVisaEnabled(String guid_SRM, Int16 enabled)
        {
            int result;
            const String FUNCTION = "VISACM_SetVisaEnabled";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},{2},", FUNCTION, guid_SRM, enabled));
            }

            result = VisaConflictMgr.VISACM_SetVisaEnabled(guid_SRM, enabled);

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format(") returned {0}\n", result));
            }

            return result;
        }

        public override int VISACM_FlushConflictFile(Int16 behavior, out Int16 fileOnDiskWasNewer)
        {
            int result;
            const String FUNCTION = "VISACM_FlushConflictFile";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}({1},", FUNCTION, behavior));
            }

            // behavior goes in and fileOnDiskWasNewer comes out; both appear in the trace.
            result = VisaConflictMgr.VISACM_FlushConflictFile(behavior, out fileOnDiskWasNewer);

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}) returned {1}\n", fileOnDiskWasNewer, result));
            }

            return result;
        }

        public override int VISACM_GetIsDirty(out Int16 isDirty)
        {
            int result;
            const String FUNCTION = "VISACM_GetIsDirty";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}(", FUNCTION));
            }

            // isDirty is printed at the start of the closing trace half.
            result = VisaConflictMgr.VISACM_GetIsDirty(out isDirty);

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}) returned {1}\n", isDirty, result));
            }

            return result;
        }

        public override int VISACM_ReloadFile()
        {
            int result;
            const String FUNCTION = "VISACM_ReloadFile";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}(", FUNCTION));
            }

            result = VisaConflictMgr.VISACM_ReloadFile();

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format(") returned {0}\n", result));
            }

            return result;
        }

        public override int VISACM_ClearEntireTable()
        {
            int result;
            const String FUNCTION = "VISACM_ClearEntireTable";
            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format("{0}(", FUNCTION));
            }

            // Like VISACM_ReloadFile, it takes no arguments, and its result code is its only
            // output.
            result = VisaConflictMgr.VISACM_ClearEntireTable();

            if (VerboseLevel > 0)
            {
                DebugPrint(String.Format(") returned {0}\n", result));
            }

            return result;
        }

        /// <summary>
        /// Messages go to RemoteServer.mAppendTextDelegate and are dropped when no delegate is set.
        /// Callers format them and add their own newline where one is wanted.
        /// </summary>
        protected void DebugPrint(String message)
        {
            if (RemoteServer.mAppendTextDelegate != null)
            {
                // The lock serialises delegate calls across all instances and threads, so the
                // delegate never receives two messages at once.
                lock (debugPrintLock)
                {
                    RemoteServer.mAppendTextDelegate(message);
                }
            }
        }


        /// <summary>
        /// Static, so one lock covers DebugPrint in every instance.
        /// </summary>
        private static object debugPrintLock = new Object();

        protected static int IPAddressEXToHostAddrIPv4(IPAddressEX ipAddressEX)
        {
            Byte[] addrbytes = ipAddressEX.GetAddressBytes();

            uint addrlong = addrbytes[3];
            addrlong <<= 8;
            addrlong += addrbytes[2];
            addrlong <<= 8;
            addrlong += addrbytes[1];
            addrlong <<= 8;
            addrlong += addrbytes[0];
            // The cast keeps the bits, so a fourth byte of 128 or more gives a negative int;
            // IsServerPresent casts it back to uint.
            return (int)addrlong;
        }

        /// <summary>
        /// Determine if a VXI11 or IEEE-488.2 SICL-LAN server is listening on the given IP address.
        /// </summary>
        /// <param name="hostAddr"></param>
        /// <param name="protocol"></param>
        /// <param name="timeoutMilliSecs"></param>
        /// <returns></returns>
        protected static bool IsServerPresentIPv4(int hostAddr, IPAddressEX.LanProtocolEnum protocol,
                                    int timeoutMilliSecs)
        {
            bool returnValue = false;
            uint prot;
            uint PROG;
            // VERS is fixed at 1 for both program numbers.
            const uint VERS = 1;

            SiclRpc.Sockaddr_in sockaddr;
            // 2 is the IPv4 address family of a sockaddr_in. The port starts at 0 because finding
            // it is the point of the lookup.
            sockaddr.sin_family = 2;
            sockaddr.sin_port = 0;
            // hostAddr is stored as is, with no byte-order conversion here.
            sockaddr.sin_addr = (uint)hostAddr;
            // sin_zero gets an eight-element array so every field of the struct is set.
            sockaddr.sin_zero = new char[8];


            // SICLLAN selects 395180; every other protocol value falls to 395183.
            switch (protocol)
            {
                case IPAddressEX.LanProtocolEnum.SICLLAN:
                    PROG = 395180;
                    break;
                default:
                    PROG = 395183;
                    break;
            }
            prot = 6;

            ushort port;

            // Lock, then set the tuneables prior to using them. The non-locked version
            // would still work ok because the functions are the same every time, but do
            // this for consistency. A better way to handle this would be to have one class
            // per socket handle instead of a static implementation and then the tuneable
            // lock is not needed at all.
            lock (SiclRpc.msSiclRpcLock)
            {
                SiclRpc.SetConnectProtocol(1);
                SiclRpc.SetConnectTimeout(timeoutMilliSecs);

                // A nonzero port from the lookup counts as a listening server and 0 as none.
                // timeoutMilliSecs was handed to SiclRpc.SetConnectTimeout just before this call.
                port = SiclRpc.PmapGetPort(ref sockaddr, PROG, VERS, prot);

                if (port != 0)
                    returnValue = true;
            }
            return returnValue;
        }
    }
}
