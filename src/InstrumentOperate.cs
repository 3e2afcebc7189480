/*
 * Controls a spectrum analyzer by sending text SCPI commands over a direct-I/O session and parsing
 * the text replies. OpenInstrument must run first, because it creates the session and the analyzer
 * wrapper. Every other member writes and reads through that wrapper, using the private WriteLine
 * and Read helpers. Setters and actions send one or two commands, and getters send a query and
 * then convert the next reply with invariant culture. Trace reads copy the reply into a shared
 * byte buffer and split it on commas into a caller-supplied array.
 */
using System;
using System.Globalization;
using System.Text;
using Agilent.Etms.Drivers.Interfaces;

namespace Agilent.Instrument
{
    public class InstrumentOperate
    {
        /// <summary>
        /// Upper bound on the number of reply characters copied into ReadBuffer for one trace read.
        /// </summary>
        private const int MaxReadLength = 65535;

        /// <summary>
        /// Created in OpenInstrument, so members that send commands need OpenInstrument to have
        /// been called first.
        /// </summary>
        public Agilent.Etms.Drivers.Interfaces.IMXASpectrumAnalyzer mPXA;
        public Agilent.Etms.Drivers.Interfaces.IOSession directIO;    //! io port to communicate with instrument

        /// <summary>
        /// Set to 1 by WriteLine and by the buffer-filling ReadTraceData overload, and returned
        /// from both.
        /// </summary>
        private int viError = 0;
                                                                      
        /// <summary>
        /// Reused by every ReadTraceData call, so its contents from one read are overwritten by the
        /// next.
        /// </summary>
        private byte[] ReadBuffer = new byte[MaxReadLength];
        private StringBuilder readString = new StringBuilder(100);    //! var for read instrument string

        //constructor
        public InstrumentOperate()
        {
        }

        //! open instrument
        public string OpenInstrument(string address, int timeout)
        {
            string strOut = null;
            // Drops any earlier session before a new one replaces directIO.
            CloseInstrument();
            directIO = new IOSession(address);
            directIO.DeviceAddress = address;
            if (!directIO.Connected)
            {
                directIO.Connect();
            }
             
            mPXA = new Agilent.Etms.Drivers.MXASpectrumAnalyzer(directIO);
            // The timeout is set before the identification query so that the query already uses
            // it.
            mPXA.DirectIOCommands.TimeOutmSec = timeout;

            mPXA.DirectIOCommands.WriteDevice("*IDN?");
            // The identification reply is returned to the caller as the result of opening.
            mPXA.DirectIOCommands.ReadDevice(ref strOut);
            return strOut;
        }

        //! close instrument
        public void CloseInstrument()
        {
            if (directIO != null)
            {
                if (directIO.Connected)
                {
                    // Clears the I/O state while the link is still up, then disconnects.
                    mPXA.DirectIOCommands.Clear();
                    directIO.Disconnect();
                }
            }
        }

        //! set external reference on or off
        public void SetExtRefON(bool on)
        {
            if (on)
            {
                this.WriteLine("SENS:ROSC:SOUR:TYPE EXT");
            }
            else
            {
                this.WriteLine("SENS:ROSC:SOUR:TYPE INT");
            }
        }

        //! preset 
        public void ModePreset()
        {
            this.WriteLine("*RST");
        }
         

        //! set instrumnet to continue or single
        public void Continue(bool ON)
        {
            if (ON)
                WriteLine("INIT:CONT ON");
            else
                WriteLine("INIT:CONT OFF");
        }
        //! set instrument run one time of sweep
        public void Single()
        {
            WriteLine("INIT:IMM");
            // Blocks until the instrument answers *OPC?, which holds the caller until the
            // triggered sweep completes or the timeout is reached.
            OPC();
        }
        //! clear port cache
        public void Clear()
        {
            mPXA.DirectIOCommands.Clear();
        }
        //wait last command complete
        public void OPC()
        {
            WriteLine("*OPC?");
            Read();
        }

        //! set center frequency of instrument
        public void CenterFrq(double freq)
        {
            // Invariant culture keeps '.' as the decimal separator, so 1.5e9 is sent as
            // ":SENSe:FREQuency:CENTer 1500000000 Hz" on any locale.
            WriteLine(":SENSe:FREQuency:CENTer " + freq.ToString(CultureInfo.InvariantCulture) + " Hz");
        }
        //! set span frequency of instrument
        public void Span(double freq)
        {
            WriteLine(":SENSe:FREQuency:SPAN " + freq.ToString(CultureInfo.InvariantCulture) + " Hz");
        }

        //! set and read average number
        public int AvgNum
        {
            get
            {
                WriteLine("AVER:COUN?");
                return Convert.ToInt32(Read());
            }
            set
            {
                WriteLine(string.Format("AVER:COUN {0}", value));
                // Averaging is cleared after the count changes, so new averages start from zero.
                WriteLine("AVER:CLE");
            }
        }

        //! set and read attenuation
        public double Attenuation
        {
            get
            {
                WriteLine("POW:ATT?");
                return Convert.ToDouble(Read(), CultureInfo.InvariantCulture);
            }
            set
            {
                WriteLine(string.Format(CultureInfo.InvariantCulture, "POW:ATT {0}", value));
            }
        }

        //! reference level
        public double RefLevel
        {
            get
            {
                WriteLine(":DISPlay:WINDow:TRACe:Y:RLEVel? ");
                return Convert.ToDouble(Read(), CultureInfo.InvariantCulture);
            }
            set
            {
                WriteLine(":DISPlay:WINDow:TRACe:Y:RLEVel " + value.ToString(CultureInfo.InvariantCulture) + " dBm");
            }
        }

        // set trace type.
        public void SetTraceType(int Trace, string Type)
        {
            WriteLine(string.Format(":TRACe{0}:TYPE {1}", Trace, Type));
        }

        //! turn marker on
        public void MakerOn(int marker)
        {
            WriteLine(string.Format(":CALCulate:MARKer{0}:STATe ON", marker));
        }
        //! search peak
        public void MakerPeakSearch(int marker)
        {
            WriteLine(string.Format(":CALCulate:MARKer{0}:MAXimum", marker));
        }
        //! read frequency
        public double ReadMakerFreq(int marker)
        {
            // Sets the marker X readout to frequency first, so the following X? query answers in
            // frequency.
            WriteLine(string.Format("CALC:MARK{0}:X:READ FREQ", marker));
            WriteLine(string.Format("CALC:MARK{0}:X?", marker));
            return Convert.ToDouble(Read(), CultureInfo.InvariantCulture);
        }
        //! read amptitude
        public double ReadMakerAmplitude(int marker)
        {
            WriteLine(string.Format(":CALC:MARK{0}:Y?", marker));
            return Convert.ToDouble(Read(), CultureInfo.InvariantCulture);
        }
        //! set marker x value
        public void SetMakerXValue(int marker, double frequency)
        {
            WriteLine(string.Format(CultureInfo.InvariantCulture, ":CALCulate:MARKer{0}:X {1}", marker, frequency));
        }
        // set marker x position
        public void SetMakerXPosition(int marker, int position)
        {
            WriteLine(string.Format(":CALCulate:MARKer{0}:X:POSition {1}", marker, position));
        }

        //! read adc overload
        public bool ReadADCOverload()
        {
            bool value = false;
            WriteLine(":STAT:QUES:INT:COND?");//对质询寄存器（Questionable用于反映设备状态)
            int QUES = Convert.ToInt32(Read());
            // Only bit 4 (mask 0x0010) of the condition value is tested: a reply of 16 or 24 gives
            // true, and 8 gives false.
            if ((QUES & 0x0010) == 0)
                value = false;
            else
                value = true;
            return value;
        }

        // setup SA mode
        public void SAModeSetUp()
        {
            WriteLine(":INST SA");
        }
        // setup default mode
        public void ModeDefault()
        {
            WriteLine(":INST:DEF");
        }
        // set IQ Analyzer mode
        public void IQAnalyzerModeSetUp()
        {
            WriteLine("INST:SEL BASIC");
            WriteLine(":SENSe:IFPath:AUTO ON");
        }
        //! measure one time
        public void MeasureOnce()
        {
            // Continuous mode is switched off first so that Single triggers exactly one sweep.
            Continue(false);
            Single();
        }
        //! read marker 
        public double ReadMarker()
        {
            WriteLine(":CALC:SPEC:MARK1:Y?");
            return Convert.ToDouble(Read(), CultureInfo.InvariantCulture);
        }

        //! read trace
        public int ReadTraceData(ref double[] value)
        {
            // The query reply is read by the overload below, not here.
            WriteLine(":READ:SPEC0?");
            int ReadLength = 0;
            // The buffer is handed on with the length of the instrument reply that the overload reports.
            ReadTraceData(ref ReadBuffer, MaxReadLength, out ReadLength);
            return ProcessTraceData(ReadBuffer, ReadLength, ref value);
        }

        //! read data from report buffer
        private int ReadTraceData(ref byte[] Buffer, int Length, out int OutLength)
        {
            string strTmp = Read();
            // ASCII writes one byte per character, so OutLength equals the number of characters
            // copied, at most Length (65535 here). Characters outside ASCII are stored as '?'.
            OutLength = Encoding.ASCII.GetBytes(strTmp, 0, Math.Min(strTmp.Length, Length), Buffer, 0);
            viError = 1;
            return viError;
        }
        //! process data from read buffer
        private int ProcessTraceData(byte[] Buffer, int Length, ref double[] DVal)
        {
            // Splits the buffer on commas: for "1.5,-2,3" with Length 8, commas at index 3 and 6
            // give 1.5 and -2, and the tail after the loop gives 3, so the method returns 3.
            int startIndex = 0;
            int DValSeek = 0;
            int findIndex = 0;
            string strTmp;
            // Each value goes into DVal in order, so the caller's array must hold one slot per
            // comma plus one.
            for (findIndex = 0; findIndex < Length;++findIndex )
            {
                if (Buffer[findIndex] == ',')
                {
                    strTmp = System.Text.Encoding.Default.GetString(Buffer, startIndex, findIndex - startIndex);
                    DVal[DValSeek] = Convert.ToDouble(strTmp, CultureInfo.InvariantCulture);
                    startIndex = findIndex + 1;
                    DValSeek++;
                }
            }
            strTmp = System.Text.Encoding.Default.GetString(Buffer, startIndex, findIndex - startIndex);
            DVal[DValSeek] = Convert.ToDouble(strTmp, CultureInfo.InvariantCulture);
            DValSeek++;
            return DValSeek;

        }

        //! command instrument
        private int WriteLine(string value)
        {
            mPXA.DirectIOCommands.WriteDevice(value);
            viError = 1;
            return viError;
        }

        //! read instrument echo 
        private string Read()
        {
            string strOut = null;
            // strOut starts as null and receives the next reply from the instrument. Getters call
            // this right after their query, so the reply matches that query.
            mPXA.DirectIOCommands.ReadDevice(ref strOut);
            return strOut;
        }

        //! check instrument status
        private string CheckStatus()
        {
            return "OK";
        }
    }
}
