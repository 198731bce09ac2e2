// Stand-in for the keypad receiver device, which is not on these machines. It links
// <folder>/<serial> to a pseudo-terminal and speaks the reports described at the top of
// src/HIDReceiver.cs over it.
// Usage: Receiver <folder> <serial> <version> <type> <user area> <channel> <legacy 0|1>
// Each input line, such as "K 12 A" or "Q 12 3 B", is sent as a report; input's end ends it.
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

var receiver = new Receiver(args[0], args[1], args[2], args[3], args[4], args[5], args[6] == "1");
Console.WriteLine($"receiver {args[1]} at {Path.Combine(args[0], args[1])}");
string line;
while ((line = Console.ReadLine()) != null)
    receiver.Send(line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
receiver.End();

public class Receiver
{
    //"<keypad> <answer>" for each correct answer shown
    public BlockingCollection<string> Shown = new();

    string link;
    string[] info;
    int master, slave;
    FileStream input, output;
    Thread answering;
    volatile bool ended;

    public Receiver(string folder, string serial, string version, string type, string userArea, string channel, bool legacy)
    {
        info = new[] { "I", version, type, userArea, channel, legacy ? "1" : "0" };
        master = posix_openpt(O_RDWR | O_NOCTTY);
        grantpt(master);
        unlockpt(master);
        var termios = new byte[64];
        tcgetattr(master, termios);
        cfmakeraw(termios);
        tcsetattr(master, 0, termios);
        string pts = Marshal.PtrToStringAnsi(ptsname(master));
        //held open, so that reading the master waits for a host instead of failing
        slave = open(pts, O_RDWR | O_NOCTTY);
        input = new FileStream(new SafeFileHandle(master, false), FileAccess.Read, 0);
        output = new FileStream(new SafeFileHandle(master, false), FileAccess.Write, 0);
        link = Path.Combine(folder, serial);
        File.CreateSymbolicLink(link, pts);
        answering = new Thread(Answer) { IsBackground = true };
        answering.Start();
    }

    //sends one report
    public void Send(params string[] fields)
    {
        var report = new byte[64];
        Encoding.ASCII.GetBytes(string.Join(',', fields), report);
        lock (output) output.Write(report);
    }

    //unplugs the receiver
    public void End()
    {
        ended = true;
        write(slave, new byte[64], 64); //wakes Answer's read
        answering.Join();
        close(slave);
        close(master);
        File.Delete(link);
    }

    void Answer()
    {
        var report = new byte[64];
        while (true)
        {
            input.ReadExactly(report);
            if (ended)
                return;
            string[] f = Encoding.ASCII.GetString(report).TrimEnd('\0').Split(',');
            if (f[0] == "I")
                Send(info);
            if (f[0] == "C")
            {
                Console.WriteLine($"keypad {f[1]} shows {f[2]}");
                Shown.Add(f[1] + " " + f[2]);
            }
        }
    }

    const int O_RDWR = 2, O_NOCTTY = 0x100;
    [DllImport("libc")] static extern int posix_openpt(int flags);
    [DllImport("libc")] static extern int grantpt(int fd);
    [DllImport("libc")] static extern int unlockpt(int fd);
    [DllImport("libc")] static extern IntPtr ptsname(int fd);
    [DllImport("libc")] static extern int tcgetattr(int fd, byte[] termios);
    [DllImport("libc")] static extern void cfmakeraw(byte[] termios);
    [DllImport("libc")] static extern int tcsetattr(int fd, int when, byte[] termios);
    [DllImport("libc")] static extern int open(string path, int flags);
    [DllImport("libc")] static extern nint write(int fd, byte[] buffer, nint count);
    [DllImport("libc")] static extern int close(int fd);
}
