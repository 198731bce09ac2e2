using HID_Library;

/// <summary>
/// Delegate to handle raised ID data events
/// </summary>
/// <param name="sender">the object that raised the event</param>
/// <param name="e">event arguments</param>
public delegate void IDDataEventHandler(object sender, HIDAlphaDataEventArgs e);

namespace HID_Library
{
    #region delegates
    /// <summary>
    /// Delegate to handle raised ID data events
    /// </summary>
    /// <param name="sender">the object that raised the event</param>
    /// <param name="e">event arguments</param>
    public delegate void idDataEventHandler(object sender, HIDAlphaDataEventArgs e);
    #endregion
}
