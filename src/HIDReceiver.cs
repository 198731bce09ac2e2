// Reports: a report is 64 bytes of ASCII, fields separated by commas, padded with zero bytes.
// host to receiver:
//   I                          asks for the receiver's info
//   C,<keypad>,<answer>        shows the correct answer on a keypad
// receiver to host:
//   I,<version>,<type>,<user area>,<channel>,<legacy 0 or 1>
//   K,<keypad>,<key>           key data (recvKeyData, Response)
//   U,<keypad>,<data>          user data (recvUserData, UserData)
//   A,<keypad>,<text>          alpha data (recvAlphaData, AlphaData)
//   M,<keypad>,<digits>        multi-digit data (recvMultiDigitData, MultiDigitData)
//   P,<keypad>,<button>        presenter button (recvPresenterData, PresentationData)
//   Q,<keypad>,<question>,<answer>  question answered (recvQuestionData, QuestionData)
//   S,<keypad>,<question>,<answer>  single-digit test data (recvSingleDigitTestData, SingleDigitTestData)
//   T,<keypad>,<question>,<answer>  multi-digit test data (recvMultiDigitTestData, MultiDigitTestData)
//   H,<error code>             heartbeat (HeartBeat, whatever the mode)
using System;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace HID_Library
{
    /// <summary>
    /// One receiver, talking reports over its device node.
    /// </summary>
    public class HIDReceiver
    {
        public string serialNumber = "";
        public string Version = "";
        public string Type = "";
        public string UserArea = "";
        public string Channel = "";
        public bool Legacy;
        public int ReceiveMode;

        HIDDevice device;
        FileStream reader, writer;
        volatile bool polling;
        volatile char[] correctAnswers;

        //the "not found" receiver
        public HIDReceiver(bool nullReceiver) { }

        //opens a receiver, reads its info and starts reading its reports
        public unsafe HIDReceiver(HIDDevice.DeviceInfo info, HIDDevice device)
        {
            this.device = device;
            serialNumber = info.SerialNum;
            reader = new FileStream(new SafeFileHandle((IntPtr)info.ReadHandle, false), FileAccess.Read, 0);
            writer = new FileStream(new SafeFileHandle((IntPtr)info.WriteHandle, false), FileAccess.Write, 0);
            Write("I");
            string[] f;
            do f = Read(); while (f[0] != "I");
            Version = f[1];
            Type = f[2];
            UserArea = f[3];
            Channel = f[4];
            Legacy = f[5] == "1";
            new Thread(Poll) { IsBackground = true }.Start();
        }

        //adds a receiver to HIDDevice.HIDReceivers for each device node in $HID_RECEIVERS
        public static unsafe void FindReceivers(HIDDevice device)
        {
            string folder = Environment.GetEnvironmentVariable("HID_RECEIVERS") ?? "/dev/hidreceivers";
            if (!Directory.Exists(folder))
                return;
            string[] nodes = Directory.GetFileSystemEntries(folder);
            Array.Sort(nodes, StringComparer.Ordinal);
            foreach (string node in nodes)
            {
                HIDDevice.DeviceInfo info = new HIDDevice.DeviceInfo();
                info.SerialNum = Path.GetFileName(node);
                info.ReadHandle = (void*)Module1.open(node, 0);   //O_RDONLY
                info.WriteHandle = (void*)Module1.open(node, 1);  //O_WRONLY
                HIDDevice.HIDReceivers.Add(new HIDReceiver(info, device));
            }
        }

        public bool StartPolling()
        {
            if (polling)
                return false;
            polling = true;
            return true;
        }

        //polls and answers each question with its correct answer
        public bool StartCorrectPolling(char[] answers)
        {
            if (polling)
                return false;
            correctAnswers = answers;
            return StartPolling();
        }

        //ends polling and correct polling
        public bool EndPolling()
        {
            if (!polling)
                return false;
            polling = false;
            correctAnswers = null;
            return true;
        }

        string[] Read()
        {
            byte[] report = new byte[64];
            reader.ReadExactly(report);
            return Encoding.ASCII.GetString(report).TrimEnd('\0').Split(',');
        }

        void Write(params string[] fields)
        {
            byte[] report = new byte[64];
            Encoding.ASCII.GetBytes(string.Join(",", fields), report);
            writer.Write(report);
        }

        bool Wanted(int flag) { return (ReceiveMode & flag) != 0; }

        T Args<T>(string[] f) where T : HIDResponseEventArgs, new()
        {
            T e = new T();
            e.SerialNumber = serialNumber;
            e.KeypadID = f[1];
            e.Data = f[f.Length - 1];
            if (e is HIDQuestionsEventArgs q)
                q.Question = int.Parse(f[2]);
            return e;
        }

        //reads reports for as long as the device answers
        void Poll()
        {
            try
            {
                while (true)
                {
                    string[] f = Read();
                    if (polling)
                        Dispatch(f);
                }
            }
            catch (IOException e)
            {
                //the device is gone
                polling = false;
                device.HIDHeartBeat(e.HResult.ToString(), serialNumber);
            }
        }

        //hands a report to the device's handler of its kind
        void Dispatch(string[] f)
        {
            switch (f[0])
            {
                case "K":
                    if (Wanted(HIDDevice.recvKeyData)) device.DeviceResponseHandler(this, Args<HIDResponseEventArgs>(f));
                    break;
                case "U":
                    if (Wanted(HIDDevice.recvUserData)) device.OnDeviceUserData(this, Args<HIDUserDataEventArgs>(f));
                    break;
                case "A":
                    if (Wanted(HIDDevice.recvAlphaData)) device.AlphaDataResponseHandler(this, Args<HIDAlphaDataEventArgs>(f));
                    break;
                case "M":
                    if (Wanted(HIDDevice.recvMultiDigitData)) device.MultiDigitResponseHandler(this, Args<HIDMultiDigitEventArgs>(f));
                    break;
                case "P":
                    if (Wanted(HIDDevice.recvPresenterData)) device.OnPresentation(Args<HIDPresentationEventArgs>(f));
                    break;
                case "Q":
                    HIDQuestionsEventArgs e = Args<HIDQuestionsEventArgs>(f);
                    char[] answers = correctAnswers;
                    if (answers != null && e.Question >= 1 && e.Question <= answers.Length)
                        Write("C", e.KeypadID, answers[e.Question - 1].ToString());
                    if (Wanted(HIDDevice.recvQuestionData)) device.OnQuestion(this, e);
                    break;
                case "S":
                    if (Wanted(HIDDevice.recvSingleDigitTestData)) device.OnSingleDigitTestData(this, Args<HIDSingleDigitTestDataEventArgs>(f));
                    break;
                case "T":
                    if (Wanted(HIDDevice.recvMultiDigitTestData)) device.OnMultiDigitTestData(this, Args<HIDMultiDigitTestDataEventArgs>(f));
                    break;
                case "H":
                    device.HIDHeartBeat(f[1], serialNumber);
                    break;
            }
        }
    }
}
