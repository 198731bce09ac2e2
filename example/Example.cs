// The short program a caller writes: Example <licence key> <receive mode> [correct answers]
// The receive mode is the recv* flags OR-ed, such as 1 for recvKeyData; answers are such as ABCD.
using System.Collections;
using HID_Library;

var device = new HIDDevice();
// Initialize's result is only printed; the program goes on whatever it returns.
Console.WriteLine($"Initialize: {device.Initialize(args[0])}");

var serials = new ArrayList();
string serial;
// Indexes are asked for in turn until AvailableDevices returns an empty string, which is the
// loop's only stop.
for (int i = 0; (serial = device.AvailableDevices(i)) != ""; i++)
{
    serials.Add(serial);
    Console.WriteLine($"{device.GetSerialNumber(serial)}: version {device.GetVersion(serial)}, type {device.GetType(serial)}, " +
        $"user area {device.GetUserArea(serial)}, RF channel {device.GetRFChannel(serial)}");
}
device.EnumerateReceiversArrayList(serials);

// int.Parse throws on text that is not a whole number, so no mode is set in that case; a value of
// 1 means recvKeyData only.
int mode = int.Parse(args[1]);
foreach (string s in serials)
{
    device.SetReceiveMode(s, mode);
    Console.WriteLine($"{s}: receive mode {device.GetReceiveMode(s)}");
}

// Only the question kinds, including both test-data kinds, carry a question number, so only they
// print one.
void Show(string kind, HIDResponseEventArgs e) =>
    Console.WriteLine($"{kind}: receiver {e.SerialNumber}, keypad {e.KeypadID}, " +
        (e is HIDQuestionsEventArgs q ? $"question {q.Question}, " : "") + $"data {e.Data}");
device.Response += (sender, e) => Show("Response", e);
device.UserData += (sender, e) => Show("UserData", e);
device.AlphaData += (sender, e) => Show("AlphaData", e);
device.MultiDigitData += (sender, e) => Show("MultiDigitData", e);
device.PresentationData += (sender, e) => Show("PresentationData", e);
device.QuestionData += (sender, e) => Show("QuestionData", e);
device.SingleDigitTestData += (sender, e) => Show("SingleDigitTestData", e);
device.MultiDigitTestData += (sender, e) => Show("MultiDigitTestData", e);
device.HeartBeat += (code, s) => Console.WriteLine($"HeartBeat: receiver {s}, error code {code}");

// Letter n answers question n: with ABCD, a question-2 report makes the receiver show B on that
// keypad.
char[] answers = args.Length > 2 ? args[2].ToCharArray() : null;
foreach (string s in serials)
    Console.WriteLine($"{s}: polling {(answers == null ? device.StartPolling(s) : device.StartCorrectPolling(answers, s))}");
Console.WriteLine("polling until input ends");
// Events arrive on the receivers' reading threads while this loop waits for standard input to end.
while (Console.ReadLine() != null) { }
// Each receiver is stopped with the call that matches how its polling began.
foreach (string s in serials)
    Console.WriteLine($"{s}: stopped {(answers == null ? device.StopPolling(s) : device.EndCorrectPolling(s))}");
