/*
 * Exposes a set of wireless receivers, tracked by serial number, through one facade object. The
 * facade gates use on a license key, which is hashed with MD5 and compared against a stored
 * digest. Every per-receiver call looks the serial number up in the static HIDReceivers list and
 * forwards to the matching HIDReceiver. When nothing matches, the lookup returns a shared sentinel
 * and the call returns an empty or false-like value instead of throwing. Data arriving from
 * receivers is re-raised through this class's events, with this object as the sender, so callers
 * subscribe in one place rather than per receiver.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections;
using System.Security.Cryptography;
using HID_Library;


/// <summary>
/// These top-level delegates have the same signatures as the lowercase ones in the namespace, but
/// the events below use only the namespace types. A method group can be attached to either, but a
/// delegate instance of one type cannot be added directly to an event typed with the other.
/// </summary>
public delegate void AlphaDataEventHandler(object sender, HIDAlphaDataEventArgs e);
public delegate void HIDEventHandler(string ErrorCode, string SerialNumber);
public delegate void MultiDigitEventHandler(object sender, HIDMultiDigitEventArgs e);
public delegate void MultiDigitTestDataEventHandler(object sender, HIDMultiDigitTestDataEventArgs e);
public delegate void PresentationEventHandler(object sender, HIDPresentationEventArgs e);
public delegate void QuestionEventHandler(object sender, HIDQuestionsEventArgs e);
public delegate void ResponseEventHandler(object sender, HIDResponseEventArgs e);
public delegate void SingleDigitTestDataEventHandler(object sender, HIDSingleDigitTestDataEventArgs e);
public delegate void UserDataEventHandler(object sender, HIDUserDataEventArgs e);

namespace HID_Library
{
    public delegate void HIDHeartBeatEventHandler(string ErrorCode, string SerialNumber);
    public delegate void StdResponseEventHandler(object sender, HIDResponseEventArgs e);
    public delegate void alphaDataEventHandler(object sender, HIDAlphaDataEventArgs e);
    public delegate void multiDigitEventHandler(object sender, HIDMultiDigitEventArgs e);
    public delegate void multiDigitTestDataEventHandler(object sender, HIDMultiDigitTestDataEventArgs e);
    public delegate void presentationEventHandler(object sender, HIDPresentationEventArgs e);
    public delegate void questionEventHandler(object sender, HIDQuestionsEventArgs e);
    public delegate void singleDigitTestDataEventHandler(object sender, HIDSingleDigitTestDataEventArgs e);
    public delegate void userDataEventHandler(object sender, HIDUserDataEventArgs e);

    /// <summary>
    /// Class that defines an HID device for communications
    /// </summary>
    public class HIDDevice
    {
        /// <summary>
        /// Holds a serial number with raw read and write handles; the void* fields make this an
        /// unsafe type, so the assembly must be compiled with unsafe code enabled.
        /// </summary>
        public class DeviceInfo
        {
            //define deviceInfo structure
            public string SerialNum;
            public unsafe void* ReadHandle;
            public unsafe void* WriteHandle;

            //constructor
            public DeviceInfo() { }
        }

        //define the receive mode constants
        public static int recvDisabled = 0;
        /// <summary>
        /// ReceiveMode stores whatever int it is given, and these values are not checked against
        /// it; passing an unlisted number is accepted as is.
        /// </summary>
        public static int recvKeyData = 1;
        public static int recvUserData = 2;
        public static int recvAlphaData = 4;
        public static int recvMultiDigitData = 8;
        public static int recvQuestionData = 16;
        public static int recvPresenterData = 32;
        public static int recvStreamData = 16842752;
        public static int recvTestData = 33554432;
        public static int recvMultiDigitTestData = 128;
        public static int recvSingleDigitTestData = 256;
        public static int recvSpecialUserDataAck = 512;

        //define events for receiving responses

        public event StdResponseEventHandler Response;  //standard response
        public event userDataEventHandler UserData;  //user data response
        public event presentationEventHandler PresentationData; //Presentation response
        public event questionEventHandler QuestionData; //Question response
        public event multiDigitEventHandler MultiDigitData; //multidigit response
        public event alphaDataEventHandler AlphaData; //alpha.numeric data response
        public event singleDigitTestDataEventHandler SingleDigitTestData; // single digit test data response
        public event multiDigitTestDataEventHandler MultiDigitTestData; //multidigit test response
        public event HIDHeartBeatEventHandler HeartBeat; //heartbeat response

        protected void raise_Response(object value0, HIDResponseEventArgs value1)
        {
            // Copying the event into a local before the null check means a handler removed on
            // another thread between the check and the call cannot cause a null invocation; every
            // raise and forward method below follows the same pattern.
            StdResponseEventHandler stdResponseEvent = this.Response;
            if (stdResponseEvent != null)
            {
                // The caller's sender is passed through unchanged here, unlike the public
                // forwarding handlers further down, which substitute this.
                stdResponseEvent(value0, value1);
            }
        }

        protected void raise_UserData(object value0, HIDUserDataEventArgs value1)
        {
            userDataEventHandler userDataEvent = this.UserData;
            if (userDataEvent != null)
            {
                userDataEvent(value0, value1);
            }
        }

        protected void raise_PresentationData(object value0, HIDPresentationEventArgs value1)
        {
            presentationEventHandler presentationEvent = this.PresentationData;
            if (presentationEvent != null)
            {
                presentationEvent(value0, value1);
            }
        }

        protected void raise_QuestionData(object value0, HIDQuestionsEventArgs value1)
        {
            questionEventHandler questionEvent = this.QuestionData;
            if (questionEvent != null)
            {
                questionEvent(value0, value1);
            }
        }

        protected void raise_MultiDigitData(object value0, HIDMultiDigitEventArgs value1)
        {
            multiDigitEventHandler multiDigitEvent = this.MultiDigitData;
            if (multiDigitEvent != null)
            {
                multiDigitEvent(value0, value1);
            }
        }

        protected void raise_AlphaData(object value0, HIDAlphaDataEventArgs value1)
        {
            alphaDataEventHandler alphaDataEvent = this.AlphaData;
            if (alphaDataEvent != null)
            {
                alphaDataEvent(value0, value1);
            }
        }

        protected void raise_SingleDigitTestData(object value0, HIDSingleDigitTestDataEventArgs value1)
        {
            singleDigitTestDataEventHandler singleDigitTestDataEvent = this.SingleDigitTestData;
            if (singleDigitTestDataEvent != null)
            {
                singleDigitTestDataEvent(value0, value1);
            }
        }

        protected void raise_MultiDigitTestData(object value0, HIDMultiDigitTestDataEventArgs value1)
        {
            multiDigitTestDataEventHandler multiDigitTestDataEvent = this.MultiDigitTestData;
            if (multiDigitTestDataEvent != null)
            {
                multiDigitTestDataEvent(value0, value1);
            }
        }

        protected void raise_HeartBeat(string value0, string value1)
        {
            HIDHeartBeatEventHandler hIDHeartBeatEventHandler = this.HeartBeat;
            if (hIDHeartBeatEventHandler != null)
            {
                // Heartbeat handlers take an error code and a serial number instead of a sender
                // and event args, so no sender is supplied.
                hIDHeartBeatEventHandler(value0, value1);
            }
        }


        //initialize receiver array and hash
        public static ArrayList HIDReceivers = new ArrayList();
        public static string debug;

        /// <summary>
        /// Stored 16-byte digest that CheckHash compares the MD5 of the license key against; its
        /// length matches MD5's 16-byte output, so every byte position is checked.
        /// </summary>
        public static byte[] hash = new byte[] { 206, 155, 23, 0, 125, 80, 186, 211, 151, 56, 212, 112, 81, 134, 208, 14 };

        //internal properties
        public int index = 0;
        /// <summary>
        /// Set only by Initialize; it is reset to false before the key check, so a failed check
        /// leaves it false.
        /// </summary>
        public bool initialized = false;
        public int Count;
        public static string ActiveSerialNumber = "";
        public static bool DeviceLocked = false;
        public static byte[] ActiveSeriaNumBuf;
        public static bool PasskeySent = false;

        //Defines a variable that represents the "not found" condition.
        static HIDReceiver NullReceiver;

        // Methods

        // Constructor
        public HIDDevice()
        {
            // NullReceiver is static, so each new HIDDevice replaces the sentinel that every
            // instance compares lookups against.
            NullReceiver = new HIDReceiver(true);
        }

        public void DeviceResponseHandler(object sender, HIDResponseEventArgs e)
        {
            StdResponseEventHandler hIDDeviceStdResponseEvent = this.Response;
            if (hIDDeviceStdResponseEvent != null)
            {
                // Subscribers see this HIDDevice as the sender, not the object that raised the
                // original event, which hides the individual receiver from them.
                hIDDeviceStdResponseEvent(this, e);
            }
        }

        public virtual void OnDeviceUserData(object sender, HIDUserDataEventArgs e)
        {
            userDataEventHandler hIDDeviceUserDataEvent = this.UserData;
            if (hIDDeviceUserDataEvent != null)
            {
                hIDDeviceUserDataEvent(this, e);
            }
        }

        public virtual void OnPresentation(HIDPresentationEventArgs e)
        {
            presentationEventHandler hIDDevicePresentationEvent = this.PresentationData;
            if (hIDDevicePresentationEvent != null)
            {
                hIDDevicePresentationEvent(this, e);
            }
        }

        //Question response handler
        public virtual void OnQuestion(object sender, HIDQuestionsEventArgs e)
        {
            questionEventHandler hIDDeviceQuestionEvent = this.QuestionData;
            if (hIDDeviceQuestionEvent != null)
            {
                hIDDeviceQuestionEvent(this, e);
            }
        }

        //Multi-digit data response handler
        public virtual void MultiDigitResponseHandler(object sender, HIDMultiDigitEventArgs e)
        {
            multiDigitEventHandler hIDDeviceMultiDigitEvent = this.MultiDigitData;
            if (hIDDeviceMultiDigitEvent != null)
            {
                hIDDeviceMultiDigitEvent(this, e);
            }
        }

        // alpha and numeric data event handler
        public virtual void AlphaDataResponseHandler(object sender, HIDAlphaDataEventArgs e)
        {
            alphaDataEventHandler hIDDeviceAlphaDataEvent = this.AlphaData;
            if (hIDDeviceAlphaDataEvent != null)
            {
                hIDDeviceAlphaDataEvent(this, e);
            }
        }

        //single-digit test data event handler
        public virtual void OnSingleDigitTestData(object sender, HIDSingleDigitTestDataEventArgs e)
        {
            singleDigitTestDataEventHandler hIDDeviceSingleDigitTestDataEvent = this.SingleDigitTestData;
            if (hIDDeviceSingleDigitTestDataEvent != null)
            {
                hIDDeviceSingleDigitTestDataEvent(this, e);
            }
        }

        //Multidigit test data event handler
        public virtual void OnMultiDigitTestData(object sender, HIDMultiDigitTestDataEventArgs e)
        {
            multiDigitTestDataEventHandler hIDDeviceMultiDigitTestDataEvent = this.MultiDigitTestData;
            if (hIDDeviceMultiDigitTestDataEvent != null)
            {
                hIDDeviceMultiDigitTestDataEvent(this, e);
            }
        }

        //heartbeat event handler
        public virtual void HIDHeartBeat(string HIDError, string SerialNumber)
        {
            HIDHeartBeatEventHandler hIDHeartBeatEvent = this.HeartBeat;
            if (hIDHeartBeatEvent != null)
            {
                // Arguments are forwarded in the same order they arrive: error code first, then
                // serial number.
                hIDHeartBeatEvent(HIDError, SerialNumber);
            }
        }

        // initialization function - checks the license key
        public unsafe int Initialize(string str_ptr)
        {
            byte ret = 1;

            //set up initialization
            if ( !Module1.startupDone )
            {
                // The startup block runs only while Module1.startupDone is false, so later
                // Initialize calls, from this or any other instance, skip FindReceivers.
                Module1.startupCount = 0;
                Module1.startupDone = true;
                HIDReceiver.FindReceivers(this);
            }

            // Passes the current thread handle and 256 to Module1.SetThreadPriority on every call,
            // including calls where the key check fails.
            Module1.SetThreadPriority(Module1.GetCurrentThread(), 256);
            initialized = false;

            // check the license key against the stored hash
            ret = CheckHash(ConvertStringToByteArray(str_ptr)) ? (byte)1 : (byte)0;

            //return whether or not the check passed
            initialized = ret != 0;
            // Returns 1 when the key's digest equals the stored hash, and 0 otherwise.
            return ret;
        }

        //Gets the available HID serial numbers
        public string AvailableDevices(int EnumeratedDevice)
        {
            // Indexes straight into HIDReceivers; with 2 receivers, index 1 returns the second
            // serial number, while index 2 or -1 returns "".
            if ((EnumeratedDevice >= 0) && (EnumeratedDevice < HIDReceivers.Count))
            {
                return ((HIDReceiver)HIDReceivers[EnumeratedDevice]).serialNumber;
            }
            else return "";
        }

        //Starts polling
        [return: MarshalAs(UnmanagedType.U1)]
        public bool StartPolling(string SerialNumber)
        {
            // FindHIDReceiver returns the shared sentinel when no serial number matches, so
            // comparing against NullReceiver detects an unknown device.
            HIDReceiver receiver = FindHIDReceiver(SerialNumber);
            if (receiver == NullReceiver)
            {
                return false;
            }
            return receiver.StartPolling();
        }

        //Ends polling
        public int StopPolling(string SerialNumber)
        {
            HIDReceiver receiver = FindHIDReceiver(SerialNumber);
            if (receiver == NullReceiver)
            {
                return 0;
            }
            // StopPolling reports success as an int, 1 or 0, while StartPolling returns a bool
            // marshalled as a single byte for unmanaged callers.
            return receiver.EndPolling() ? 1 : 0;
        }

        //Gets the firmware version
        public string GetVersion(string SerialNumber)
        {
            HIDReceiver receiver = FindHIDReceiver(SerialNumber);
            if (receiver == NullReceiver)
            {
                return "";
            }
            return receiver.Version;
        }

        //Gets the device type
        public string GetType(string SerialNumber)
        {
            // This overloads object.GetType() with a string parameter, so the parameterless
            // GetType() still returns the runtime Type.
            HIDReceiver receiver = FindHIDReceiver(SerialNumber);
            if (receiver == NullReceiver)
            {
                return "";
            }
            return receiver.Type;
        }

        //Gets the serial number
        public string GetSerialNumber(string SerialNumber)
        {
            HIDReceiver receiver = FindHIDReceiver(SerialNumber);
            if (receiver == NullReceiver)
            {
                return "";
            }
            return receiver.serialNumber;
        }

        //Gets the User Area bytes
        public string GetUserArea(string SerialNumber)
        {
            HIDReceiver receiver = FindHIDReceiver(SerialNumber);
            if (receiver == NullReceiver)
            {
                return "";
            }
            return receiver.UserArea;
        }

        //Gets the operating RF channel
        public string GetRFChannel(string SerialNumber)
        {
            HIDReceiver receiver = FindHIDReceiver(SerialNumber);
            if (receiver == NullReceiver)
            {
                return "";
            }
            // A legacy receiver reports "" here, the same as an unknown serial number, so callers
            // cannot tell the two cases apart from the result.
            if (receiver.Legacy)
            {
                return "";
            }
            return receiver.Channel;
        }

        //Starts matching data -- not implemented in v2.0
        [return: MarshalAs(UnmanagedType.U1)]
        public bool StartMatching(string SerialNumber)
        {
            return true;
        }

        //Ends matching data -- not implemented in v2.0
        public int EndMatching(string SerialNumber)
        {
            return 0;
        }

        //Starts correct polling so that correct answers are shown for each question response
        [return: MarshalAs(UnmanagedType.U1)]
        public bool StartCorrectPolling(char[] answers, string SerialNumber)
        {
            HIDReceiver receiver = FindHIDReceiver(SerialNumber);
            if (receiver == NullReceiver)
            {
                return false;
            }
            // The answers array is passed through unchecked; an empty or null array is left for
            // the receiver to handle.
            return receiver.StartCorrectPolling(answers);
        }

        //Ends correct polling
        [return: MarshalAs(UnmanagedType.U1)]
        public bool EndCorrectPolling(string SerialNumber)
        {
            HIDReceiver receiver = FindHIDReceiver(SerialNumber);
            if (receiver == NullReceiver)
            {
                return false;
            }
            // Ends correct polling through the same EndPolling call that StopPolling uses, but
            // reports the result as a bool.
            return receiver.EndPolling();
        }

        //Enumerates the receivers -- used for debug only
        public void EnumerateReceiversArrayList(IEnumerable myList)
        {
            // Writes each element's ToString() to the console, each preceded by three spaces, then
            // ends the line; an empty list prints only the newline.
            IEnumerator myEnumerator = myList.GetEnumerator();
            if (myEnumerator.MoveNext())
            {
                do
                {
                    Console.Write("   {0}", myEnumerator.Current);
                }
                while (myEnumerator.MoveNext());
            }
            Console.WriteLine();
        }

        //Sets the receiver mode
        public void SetReceiveMode(string SerialNumber, int ReceiveMode)
        {
            HIDReceiver receiver = FindHIDReceiver(SerialNumber);
            if (receiver != NullReceiver)
            {
                // An unknown serial number is ignored silently, so the caller gets no sign that
                // the mode was not applied.
                receiver.ReceiveMode = ReceiveMode;
            }
        }

        //Gets the receiver mode
        public int GetReceiveMode(string SerialNumber)
        {
            HIDReceiver receiver = FindHIDReceiver(SerialNumber);
            if (receiver == NullReceiver)
            {
                // An unknown serial number yields recvDisabled (0), the same value a found
                // receiver set to 0 returns.
                return recvDisabled;
            }
            return receiver.ReceiveMode;
        }

        //Convert a string to a byte array
        public static byte[] ConvertStringToByteArray(string s)
        {
            // Each UTF-16 char is cast to a byte, keeping its low 8 bits: "A" (65) becomes 65,
            // while a char with code 256 becomes 0. A null string throws, since ToCharArray is
            // called on it.
            char[] values = s.ToCharArray();
            byte[] retVal = new byte[values.Length];
            for (int i = 0; i < retVal.Length; i++)
                retVal[i] = (byte)values[i];
            return retVal;
        }

        //Check a license key using an MD5 hash
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool CheckHash(byte[] value)
        {
            // hash the key
            MD5CryptoServiceProvider x = new MD5CryptoServiceProvider();
            // MD5 always yields 16 bytes, so the loop below compares at most 16 positions against
            // the stored hash.
            byte[] data = x.ComputeHash(value);

            int i = 0;                          //default value is true
            bool retVal = true;
            // The loop stops at the first differing byte. For example, if the digest's first byte
            // differs, retVal turns false after one comparison with i still 0. Only a full 16-byte
            // match leaves retVal true.
            while(retVal && (i < data.Length))  //hash check
            {
                //as soon as we find differences, we can skip the rest
                if (hash[i] != data[i])
                    retVal = false;
                else
                    i++;
            }
            
            return retVal;
        }

        //Finds a receiver based on a serial number
        HIDReceiver FindHIDReceiver(string SerialNumber)
        {
            // A linear scan returns the first receiver whose serial number matches under ordinal,
            // case-sensitive string equality, so with duplicate serial numbers the earlier list
            // entry wins.
            foreach (HIDReceiver tempReceiver in HIDReceivers)
            {
                if (tempReceiver.serialNumber == SerialNumber)
                    return tempReceiver;
            }
            return NullReceiver;
        }

        //Finds a receiver based on a device path
        HIDReceiver FindHIDReceiver_ByDevicePath(string Path)
        {
            return NullReceiver;
        }
    }
}
