// Stand-in for an X-series spectrum analyzer (a device; plain, not rebuilt). It listens on loopback at a free
// port, keeps what it is set to and answers SCPI queries from that state, with one CW tone on a flat noise floor.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;

namespace Stubs
{
    public class AnalyzerStandIn
    {
        public const int Points = 1001;
        public const double NoiseFloor = -100;
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly double toneHz, toneDbm;

        public int Port { get; }
        public int Sweeps { get; private set; }
        // Settings by their short SCPI header (SENS:FREQ:CENT), and marker number to trace point.
        public Dictionary<string, string> State { get; } = new Dictionary<string, string>();
        public Dictionary<int, int> Markers { get; } = new Dictionary<int, int>();

        public AnalyzerStandIn(double toneHz, double toneDbm)
        {
            this.toneHz = toneHz;
            this.toneDbm = toneDbm;
            Reset();
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Reset()
        {
            Markers.Clear();
            foreach (string pair in ("SENS:FREQ:CENT=1000000000 SENS:FREQ:SPAN=2000000000 DISP:WIND:TRAC:Y:RLEV=0 " +
                "POW:ATT=10 AVER:COUN=100 SENS:ROSC:SOUR:TYPE=INT INIT:CONT=ON INST=SA TRAC1:TYPE=WRIT").Split(' '))
                State[pair.Split('=')[0]] = pair.Split('=')[1];
        }

        private void Serve()
        {
            while (true)
            {
                using TcpClient client = listener.AcceptTcpClient();
                StreamReader reader = new StreamReader(client.GetStream());
                StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" };
                try
                {
                    for (string line; (line = reader.ReadLine()) != null; )
                    {
                        string reply = Handle(line.Trim());
                        if (reply != null)
                            writer.WriteLine(reply);
                    }
                }
                catch (Exception)   // a line it cannot take drops the connection, as a dead peer does
                {
                }
            }
        }

        // The short form of a header node: its first four letters, or three where the fourth is a vowel, and its suffix.
        private static string Short(string node)
        {
            string word = node.TrimEnd("0123456789".ToCharArray()).ToUpperInvariant();
            string suffix = node.Substring(word.Length);
            if (word.Length > 4)
                word = word.Substring(0, "AEIOU".Contains(word[3]) ? 3 : 4);
            return word + suffix;
        }

        // Answers one command line; null where no reply goes back, as for a query it does not know.
        private string Handle(string line)
        {
            string[] words = line.Split(' ', 2);
            string value = words.Length > 1 ? words[1].Trim().Split(' ')[0] : "";
            string header = string.Join(":", words[0].TrimStart(':').TrimEnd('?').Split(':').Select(Short));
            bool query = words[0].EndsWith("?");
            Match marker = Regex.Match(header, @"^CALC(:SPEC)?:MARK(\d*):(.+)$");
            int number = marker.Groups[2].Value == "" ? 1 : int.Parse(marker.Groups[2].Value);
            double[] trace = Trace();
            switch ((marker.Success ? "MARK:" + marker.Groups[3].Value : header) + (query ? "?" : ""))
            {
                case "*IDN?": return "Stubs,X-series analyzer stand-in,0,1.0";
                case "*RST": Reset(); return null;
                case "*OPC?": return "1";
                case "INIT:IMM": Sweeps++; return null;
                case "INST:SEL": State["INST"] = value; return null;
                case "INST:DEF": State["INST"] = "SA"; return null;
                case "STAT:QUES:INT:COND?": return toneDbm > Number("DISP:WIND:TRAC:Y:RLEV") ? "16" : "0";
                case "READ:SPEC0?": return string.Join(",", trace.Select(point => point.ToString(Invariant)));
                case "MARK:MAX": Markers[number] = Array.IndexOf(trace, trace.Max()); return null;
                case "MARK:X": Markers[number] = Index(double.Parse(value, Invariant)); return null;
                case "MARK:X:POS": Markers[number] = int.Parse(value); return null;
                case "MARK:X?": return Frequency(Markers.GetValueOrDefault(number)).ToString(Invariant);
                case "MARK:Y?": return trace[Markers.GetValueOrDefault(number)].ToString(Invariant);
            }
            if (query)
                return State.GetValueOrDefault(header);
            if (value != "")
                State[header] = double.TryParse(value, NumberStyles.Float, Invariant, out double parsed) ? parsed.ToString(Invariant) : value;
            return null;
        }

        private double Number(string header)
        {
            return double.Parse(State[header], Invariant);
        }

        private double Frequency(int point)
        {
            return Number("SENS:FREQ:CENT") - Number("SENS:FREQ:SPAN") / 2 + Number("SENS:FREQ:SPAN") * point / (Points - 1);
        }

        private int Index(double hz)
        {
            return (int)Math.Round((hz - Frequency(0)) / Number("SENS:FREQ:SPAN") * (Points - 1));
        }

        // The trace across center ± span/2: the noise floor, and the tone's level at the point nearest its frequency.
        public double[] Trace()
        {
            double[] trace = Enumerable.Repeat(NoiseFloor, Points).ToArray();
            int tone = Index(toneHz);
            if (tone >= 0 && tone < Points)
                trace[tone] = toneDbm;
            return trace;
        }
    }
}
