/*
 * Runs a HIDDevice against three pseudo-terminal receivers that the Receivers fixture creates once
 * for the whole test class, so receive modes and polling state carry from one test to the next.
 * Every event handler turns its event into a string in one blocking queue. Tests send reports from
 * the receiver side and then compare the strings that come out, in order. Each test's constructor
 * empties the queue first.
 */
using System.Collections.Concurrent;
using HID_Library;
using Xunit;

//three stand-in receivers, found once per process by a HIDDevice given a wrong key
public class Receivers : IDisposable
{
    public string Folder = Directory.CreateTempSubdirectory().FullName;
    public Receiver One, Two, Gone;
    public HIDDevice Device = new HIDDevice();
    public int Key;
    //each event Device raises, as "<event> <serial> <keypad> <question> <data>"
    public BlockingCollection<string> Events = new();

    public Receivers()
    {
        One = new Receiver(Folder, "RX100", "2.1", "USB", "AB12", "7", false);
        Two = new Receiver(Folder, "RX200", "1.0", "RF", "00FF", "3", true);
        // RX300 is kept apart so one test can end it while RX100 and RX200 stay open.
        Gone = new Receiver(Folder, "RX300", "1.0", "RF", "0000", "5", false);
        // Set before Initialize; HIDReceiver.FindReceivers reads this variable and otherwise falls
        // back to /dev/hidreceivers.
        Environment.SetEnvironmentVariable("HID_RECEIVERS", Folder);
        Key = Device.Initialize("not the licence key");
        Device.Response += (s, e) => Add(s, "Response", e);
        Device.UserData += (s, e) => Add(s, "UserData", e);
        Device.AlphaData += (s, e) => Add(s, "AlphaData", e);
        Device.MultiDigitData += (s, e) => Add(s, "MultiDigitData", e);
        Device.PresentationData += (s, e) => Add(s, "PresentationData", e);
        Device.QuestionData += (s, e) => Add(s, "QuestionData", e);
        Device.SingleDigitTestData += (s, e) => Add(s, "SingleDigitTestData", e);
        Device.MultiDigitTestData += (s, e) => Add(s, "MultiDigitTestData", e);
        Device.HeartBeat += (code, serial) => Events.Add($"HeartBeat {serial} {code}");
    }

    /// <summary>
    /// Non-question events leave the question blank, which gives two spaces, as in "Response RX100
    /// 12  A"; a sender other than Device is marked at the end.
    /// </summary>
    void Add(object sender, string kind, HIDResponseEventArgs e) =>
        Events.Add($"{kind} {e.SerialNumber} {e.KeypadID} {(e as HIDQuestionsEventArgs)?.Question} {e.Data}" +
            (sender == Device ? "" : " from another sender"));

    public void Dispose() => Directory.Delete(Folder, true);
}

public class HIDDeviceTests : IClassFixture<Receivers>
{
    readonly Receivers f;
    readonly HIDDevice d;

    public HIDDeviceTests(Receivers f)
    {
        this.f = f;
        d = f.Device;
        while (f.Events.TryTake(out _)) { }
    }

    /// <summary>
    /// Each of the n events is awaited for up to 5 seconds; a missing one becomes "nothing", so the
    /// assertion fails at that position instead of hanging.
    /// </summary>
    string[] Take(int n) => Enumerable.Range(0, n).Select(_ => f.Events.TryTake(out string e, 5000) ? e : "nothing").ToArray();

    string[] Info(string s) => new[] { d.GetSerialNumber(s), d.GetVersion(s), d.GetType(s), d.GetUserArea(s), d.GetRFChannel(s) };

    [Fact]
    public void InitializeRefusesAWrongKey()
    {
        Assert.Equal(0, f.Key);
        Assert.False(d.initialized);
    }

    [Fact]
    public void AvailableDevicesListsTheReceiversInOrder()
    {
        Assert.Equal(new[] { "RX100", "RX200", "RX300", "" }, Enumerable.Range(0, 4).Select(d.AvailableDevices));
    }

    [Fact]
    public void EachReceiverGivesItsInfo()
    {
        Assert.Equal(new[] { "RX100", "2.1", "USB", "AB12", "7" }, Info("RX100"));
        Assert.Equal(new[] { "RX200", "1.0", "RF", "00FF", "" }, Info("RX200")); //legacy: no RF channel
        Assert.Equal(new[] { "", "", "", "", "" }, Info("RX999"));
    }

    [Fact]
    public void AReceiveModeBelongsToItsReceiver()
    {
        d.SetReceiveMode("RX100", HIDDevice.recvKeyData | HIDDevice.recvUserData);
        Assert.Equal(HIDDevice.recvKeyData | HIDDevice.recvUserData, d.GetReceiveMode("RX100"));
        // RX200 is never given a mode in these tests, so it still reads recvDisabled.
        Assert.Equal(HIDDevice.recvDisabled, d.GetReceiveMode("RX200"));
    }

    [Fact]
    public void PollingRaisesTheEventsThatTheModeHolds()
    {
        // recvUserData and recvMultiDigitData are left out, so the U and M reports raise nothing;
        // H is passed on whatever the mode, which gives 7 events from 9 reports.
        d.SetReceiveMode("RX100", HIDDevice.recvKeyData | HIDDevice.recvAlphaData | HIDDevice.recvPresenterData |
            HIDDevice.recvQuestionData | HIDDevice.recvSingleDigitTestData | HIDDevice.recvMultiDigitTestData);
        Assert.True(d.StartPolling("RX100"));
        Assert.False(d.StartPolling("RX100"));
        foreach (string report in new[] { "K,12,A", "U,12,hi", "A,12,HELLO", "M,12,123", "P,12,NEXT", "Q,12,2,B", "S,12,3,4", "T,12,4,56", "H,7" })
            f.One.Send(report.Split(','));
        Assert.Equal(new[] {
            "Response RX100 12  A", "AlphaData RX100 12  HELLO", "PresentationData RX100 12  NEXT", "QuestionData RX100 12 2 B",
            "SingleDigitTestData RX100 12 3 4", "MultiDigitTestData RX100 12 4 56", "HeartBeat RX100 7" }, Take(7));
        Assert.Equal(1, d.StopPolling("RX100"));
        Assert.Equal(0, d.StopPolling("RX100"));
        f.One.Send("K", "12", "A");
        // Once polling has stopped, the reading thread still reads the report but does not
        // dispatch it.
        Assert.False(f.Events.TryTake(out _, 300));
    }

    [Fact]
    public void AReceiverThatIsGoneEndsPollingWithAHeartBeat()
    {
        Assert.True(d.StartPolling("RX300"));
        // Ending the receiver closes its pseudo-terminal, so the host's read fails; Poll then
        // clears polling and reports the IOException's HResult, which may be negative, as a
        // heartbeat.
        f.Gone.End();
        Assert.Matches("^HeartBeat RX300 -?[0-9]+$", Take(1)[0]);
        Assert.Equal(0, d.StopPolling("RX300"));
    }

    [Fact]
    public void CorrectPollingShowsEachQuestionsCorrectAnswer()
    {
        d.SetReceiveMode("RX100", HIDDevice.recvQuestionData);
        Assert.True(d.StartCorrectPolling("ABCD".ToCharArray(), "RX100"));
        f.One.Send("Q", "12", "2", "C");
        Assert.Equal("QuestionData RX100 12 2 C", Take(1)[0]);
        Assert.True(f.One.Shown.TryTake(out string shown, 5000));
        // Question 2 picks answers[1], so the keypad is shown B although it answered C.
        Assert.Equal("12 B", shown);
        f.One.Send("Q", "12", "9", "A"); //no answer for question 9
        Assert.Equal("QuestionData RX100 12 9 A", Take(1)[0]);
        Assert.True(d.EndCorrectPolling("RX100"));
        // EndCorrectPolling cleared the answers, so polling restarted this way shows no correct
        // answers.
        Assert.True(d.StartPolling("RX100"));
        f.One.Send("Q", "12", "1", "D");
        Assert.Equal("QuestionData RX100 12 1 D", Take(1)[0]);
        Assert.False(f.One.Shown.TryTake(out _, 300));
        // Leaves RX100 stopped for the tests that share the fixture.
        d.StopPolling("RX100");
    }
}
