using System.Globalization;
using System.Threading;
using Agilent.Instrument;
using Stubs;
using Xunit;

public class InstrumentOperateTests
{
    // The stand-in's tone: -20.5 dBm at 1.0002 GHz, point 700 of a sweep of 1 GHz ± 500 kHz.
    private const double ToneHz = 1.0002e9, ToneDbm = -20.5;
    private readonly AnalyzerStandIn analyzer = new AnalyzerStandIn(ToneHz, ToneDbm);
    private readonly InstrumentOperate instrument = new InstrumentOperate();
    private readonly string address, identity;

    public InstrumentOperateTests()
    {
        // Numbers must go out and come back in the instrument's form on a comma-decimal system too.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        address = "TCPIP0::localhost::" + analyzer.Port + "::SOCKET";
        identity = instrument.OpenInstrument(address, 2000);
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
        var first = instrument.directIO;
        // Opening again must return the identity and disconnect the earlier session, which the
        // next line checks.
        Assert.Equal(identity, instrument.OpenInstrument(address, 2000));
        Assert.False(first.Connected);
        instrument.CloseInstrument();
        Assert.False(instrument.directIO.Connected);
        // An instance that was never opened has no session, and closing it must not throw.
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
        // The extra half hertz must come back unchanged, so a value sent with a comma decimal or
        // rounded on the way would fail the comparisons. Point 0 is center - 500 kHz and point
        // 1000 is center + 500 kHz.
        instrument.CenterFrq(1e9 + 0.5);
        instrument.SetMakerXPosition(1, 0);
        Assert.Equal(1e9 + 0.5 - 5e5, instrument.ReadMakerFreq(1));
        instrument.SetMakerXPosition(1, AnalyzerStandIn.Points - 1);
        Assert.Equal(1e9 + 0.5 + 5e5, instrument.ReadMakerFreq(1));
    }

    [Fact]
    public void LevelAndAveragingReadBackWhatIsSet()
    {
        instrument.RefLevel = -10.5;
        instrument.Attenuation = 20;
        instrument.AvgNum = 50;
        Assert.Equal(-10.5, instrument.RefLevel);
        Assert.Equal("-10.5", analyzer.State["DISP:WIND:TRAC:Y:RLEV"]);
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
        // (1.0001e9 + 0.5 - 0.9995e9) / 1e6 * 1000 = 600.0005, which rounds to point 600, 1.0001e9
        // Hz. The tone sits at point 700, so this point reads the noise floor.
        instrument.SetMakerXValue(2, 1.0001e9 + 0.5);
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
        // This gives the identity reply time to arrive unread.
        Thread.Sleep(200);
        instrument.Clear();
        Assert.Equal(100, instrument.AvgNum);
    }
}
