namespace MelbeMex.Transport.GenericProtocol
{
    using System;

    /// <summary>
    /// Interface to handle encryption of data being sent by the device through the device layer
    /// </summary>
    /// <remarks>
    /// The data sent to the encrypter will be in the final byte format that will be sent. The 
    /// encrypter should return the final byte format to be sent.
    /// </remarks>
    public interface IDeviceLayerEncrypter
    {
        /// <summary>
        /// Encrypts the data
        /// </summary>
        /// <param name="unitId"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        byte[] EncryptData(int unitId, byte[] data);

        /// <summary>
        /// Decrypts the data
        /// </summary>
        /// <param name="unitId"></param>
        /// <param name="encrytedData"></param>
        /// <returns></returns>
        byte[] UnencryptData(int unitId, byte[] encrytedData);
    }

    /// <summary>
    /// Each value is a separate bit so flags can be combined; Standard is 0x01, so a value of zero
    /// has no name.
    /// </summary>
    [Flags]
    public enum DeviceFlags
    {
        Standard = 0x01,
        Md5Hash = 0x02,
        EncryptedDataWithImeiKey = 0x04
    }

    /// <summary>
    /// Segments types.
    /// </summary>
    /// <remarks>
    /// Devices use segments to communicate with the server. The segment types are split into groups
    /// of 50, and each group of 50 represents one part of the system communication, eg segments 0-49
    /// are the driver points segments, 50-99 are the fatigue segments etc.
    /// </remarks>
    public enum SegmentTypes
    {
        /// <summary>
        /// Each group spans 50 type values, and a segment type is its group base plus an offset;
        /// for example, Ping is 550 + 1 = 551.
        /// </summary>
        DriverPointsSegments = 0,
        FatigueSegments = 50,
        DownloadsSegments = 100,
        LogisticsSegments = 150,
        /// <summary>
        /// The groups need not be contiguous: no base is named for 200 to 299 or for 350 to 399.
        /// </summary>
        LogisticsLiveUpdateSegments = 300,
        ReleaseManagerSegments = 400,
        ReleaseManagerLiveUpdatesSegments = 450,
        APISegmentTypes = 500,
        PingSegments = 550,
        ListenerSegments = 600,
    }
}
