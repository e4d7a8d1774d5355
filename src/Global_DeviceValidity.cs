namespace BraraTra
{
    /// <summary>
    /// Values of Dep_Device.device_valid.
    /// </summary>
    enum Global_DeviceValidity
    {
        VALID = 1,
    }
}
