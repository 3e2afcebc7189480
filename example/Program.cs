using System;
using Agilent.Instrument;
using Stubs;

// A tone of -20 dBm at 1.2 GHz on the analyzer stand-in, found with a peak search.
AnalyzerStandIn analyzer = new AnalyzerStandIn(1.2e9, -20);
InstrumentOperate instrument = new InstrumentOperate();
Console.WriteLine(instrument.OpenInstrument("TCPIP0::localhost::" + analyzer.Port + "::SOCKET", 5000));
instrument.CenterFrq(1e9);
instrument.Span(1e9);
instrument.Single();
instrument.MakerPeakSearch(1);
Console.WriteLine("Marker 1: {0} Hz, {1} dBm", instrument.ReadMakerFreq(1), instrument.ReadMakerAmplitude(1));
Console.WriteLine("ADC overload: {0}", instrument.ReadADCOverload());
instrument.CloseInstrument();
