/*
 * Event data for receiver reports: HIDReceiver fills in the serial, the keypad ID and the report's
 * last field as Data, and the subclasses only mark which report kind raised the event.
 */
using System;

namespace HID_Library
{
    //keypad data from a receiver
    public class HIDResponseEventArgs : EventArgs
    {
        public string SerialNumber; //the receiver's serial number
        public string KeypadID;
        public string Data;
    }

    public class HIDUserDataEventArgs : HIDResponseEventArgs { }
    public class HIDAlphaDataEventArgs : HIDResponseEventArgs { }
    public class HIDMultiDigitEventArgs : HIDResponseEventArgs { }
    public class HIDPresentationEventArgs : HIDResponseEventArgs { }

    //an answer to a question
    public class HIDQuestionsEventArgs : HIDResponseEventArgs
    {
        /// <summary>
        /// Parsed from the report's third field; question 1 maps to the first correct answer.
        /// </summary>
        public int Question;
    }

    public class HIDSingleDigitTestDataEventArgs : HIDQuestionsEventArgs { }
    public class HIDMultiDigitTestDataEventArgs : HIDQuestionsEventArgs { }
}
