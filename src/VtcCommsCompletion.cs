namespace VdnTray
{
    /// <summary>
    /// Called when a VtcComms exchange ends, with the reply; an empty reply means the service did not answer.
    /// </summary>
    public delegate void VtcCommsCompletion(VtcComms sender, string sMsg);
}
