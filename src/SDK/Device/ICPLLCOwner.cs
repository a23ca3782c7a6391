namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// The device that manages a device of the SDK layer, such as a button list.
    /// </summary>
    public interface ICPLLCOwner
    {
        string Name { get; }
    }
}
