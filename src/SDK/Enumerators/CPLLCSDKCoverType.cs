namespace SOLNOTEC.SDK.Enumerators
{
    /// <summary>
    /// The kind of cover a list is shown for; nothing here reads it beyond passing it on.
    /// </summary>
    public enum CPLLCSDKCoverType
    {
    }
}
