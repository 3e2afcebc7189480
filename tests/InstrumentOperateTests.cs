using System.Threading;
using Agilent.Instrument;
using Stubs;
using Xunit;

public class InstrumentOperateTests
{
    // The stand-in's tone: -20 dBm at 1.0002 GHz, point 700 of a sweep of 1 GHz ± 500 kHz.
    private const double ToneHz = 1.0002e9, ToneDbm = -20;
    private readonly AnalyzerStandIn analyzer = new AnalyzerStandIn(ToneHz, ToneDbm);
    private readonly InstrumentOperate instrument = new InstrumentOperate();
    private readonly string identity;

    public InstrumentOperateTests()
    {
        identity = instrument.OpenInstrument("TCPIP0::localhost::" + analyzer.Port + "::SOCKET", 2000);
        instrument.CenterFrq(1e9);
        instrument.Span(1e6);
    }

    [Fact]
    public void OpenInstrumentConnectsWithTheTimeoutAndReturnsTheIdentity()
    {
        Assert.Equal("Stubs,X-series analyzer stand-in,0,1.0", identity);
        Assert.True(instrument.directIO.Connected);
        Assert.Equal(2000, instrument.mPXA.DirectIOCommands.TimeOutmSec);
    }

    [Fact]
    public void CloseInstrumentClosesAConnectedSessionAndIgnoresNone()
    {
        instrument.CloseInstrument();
        Assert.False(instrument.directIO.Connected);
        new InstrumentOperate().CloseInstrument();
    }

    [Fact]
    public void SetupPresetsAndChoosesReferenceAndMode()
    {
        instrument.ModePreset();
        instrument.OPC();
        Assert.Equal("2000000000", analyzer.State["SENS:FREQ:SPAN"]);
        instrument.SetExtRefON(true);
        instrument.IQAnalyzerModeSetUp();
        instrument.OPC();
        Assert.Equal("EXT", analyzer.State["SENS:ROSC:SOUR:TYPE"]);
        Assert.Equal("BASIC", analyzer.State["INST"]);
        Assert.Equal("ON", analyzer.State["SENS:IFP:AUTO"]);
        instrument.SetExtRefON(false);
        instrument.ModeDefault();
        instrument.OPC();
        Assert.Equal("INT", analyzer.State["SENS:ROSC:SOUR:TYPE"]);
        Assert.Equal("SA", analyzer.State["INST"]);
        instrument.IQAnalyzerModeSetUp();
        instrument.SAModeSetUp();
        instrument.OPC();
        Assert.Equal("SA", analyzer.State["INST"]);
    }

    [Fact]
    public void SweepCoversCenterPlusMinusHalfTheSpan()
    {
        instrument.SetMakerXPosition(1, 0);
        Assert.Equal(1e9 - 5e5, instrument.ReadMakerFreq(1));
        instrument.SetMakerXPosition(1, AnalyzerStandIn.Points - 1);
        Assert.Equal(1e9 + 5e5, instrument.ReadMakerFreq(1));
    }

    [Fact]
    public void LevelAndAveragingReadBackWhatIsSet()
    {
        instrument.RefLevel = -10;
        instrument.Attenuation = 20;
        instrument.AvgNum = 50;
        Assert.Equal(-10, instrument.RefLevel);
        Assert.Equal(20, instrument.Attenuation);
        Assert.Equal(50, instrument.AvgNum);
    }

    [Fact]
    public void SingleAndMeasureOnceTakeOneSweepAndAwaitIt()
    {
        instrument.Continue(true);
        instrument.OPC();
        Assert.Equal("ON", analyzer.State["INIT:CONT"]);
        instrument.Single();
        Assert.Equal(1, analyzer.Sweeps);
        Assert.Equal(0, instrument.RefLevel);
        instrument.MeasureOnce();
        Assert.Equal("OFF", analyzer.State["INIT:CONT"]);
        Assert.Equal(2, analyzer.Sweeps);
    }

    [Fact]
    public void SetTraceTypeSetsTheType()
    {
        instrument.SetTraceType(2, "AVER");
        instrument.OPC();
        Assert.Equal("AVER", analyzer.State["TRAC2:TYPE"]);
    }

    [Fact]
    public void MarkersFindThePeakAndReadBackWhereTheyArePlaced()
    {
        instrument.MakerOn(1);
        instrument.MakerPeakSearch(1);
        Assert.Equal(ToneHz, instrument.ReadMakerFreq(1));
        Assert.Equal(ToneDbm, instrument.ReadMakerAmplitude(1));
        Assert.Equal("ON", analyzer.State["CALC:MARK1:STAT"]);
        instrument.SetMakerXValue(2, 1.0001e9);
        Assert.Equal(1.0001e9, instrument.ReadMakerFreq(2));
        Assert.Equal(AnalyzerStandIn.NoiseFloor, instrument.ReadMakerAmplitude(2));
        instrument.SetMakerXPosition(2, 700);
        Assert.Equal(ToneHz, instrument.ReadMakerFreq(2));
    }

    [Fact]
    public void ReadMarkerReadsMarker1InTheIQAnalyzer()
    {
        instrument.IQAnalyzerModeSetUp();
        instrument.MakerPeakSearch(1);
        Assert.Equal(ToneDbm, instrument.ReadMarker());
    }

    [Fact]
    public void ADCOverloadFollowsBit4OfTheQuestionableIntegrityCondition()
    {
        Assert.False(instrument.ReadADCOverload());
        instrument.RefLevel = -30;
        Assert.True(instrument.ReadADCOverload());
    }

    [Fact]
    public void ReadTraceDataReturnsTheWholeTrace()
    {
        double[] values = new double[AnalyzerStandIn.Points];
        Assert.Equal(AnalyzerStandIn.Points, instrument.ReadTraceData(ref values));
        Assert.Equal(ToneDbm, values[700]);
        Assert.Equal(AnalyzerStandIn.NoiseFloor, values[0]);
    }

    [Fact]
    public void ClearDropsRepliesNotYetRead()
    {
        instrument.mPXA.DirectIOCommands.WriteDevice("*IDN?");
        Thread.Sleep(200);
        instrument.Clear();
        Assert.Equal(100, instrument.AvgNum);
    }
}
