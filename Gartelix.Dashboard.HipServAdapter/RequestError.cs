namespace Gartelix.Dashboard.HipServAdapter
{
    /// <summary>
    /// NAS Request error codes.
    /// </summary>
    public enum RequestError
    {
        /// <summary>
        /// Bad xml
        /// </summary>
        BadXml = 3,

        /// <summary>
        /// Unrecoverable error.
        /// </summary>
        UnrecoverableError = 4,

        /// <summary>
        /// Invalid param.
        /// </summary>
        InvalidParam = 5,

        /// <summary>
        /// Invalid login.
        /// </summary>
        InvalidLoginCombination = 13,

        /// <summary>
        /// USB device disabled.
        /// </summary>
        USBDevicesDisabled = 29,

        /// <summary>
        /// Max users reached.
        /// </summary>
        MaxUsersReached = 48,

        /// <summary>
        /// No response.
        /// </summary>
        NoResponseFromCS = -10002,

        /// <summary>
        /// No space on device.
        /// </summary>
        NoSpaceOnDevice = -10005,

        /// <summary>
        /// Invalid user name.
        /// </summary>
        InvalidUsername = -10007,

        /// <summary>
        /// Account already exists.
        /// </summary>
        AccountExists = -10009,

        /// <summary>
        /// Failed registration.
        /// </summary>
        RegWithCSFail = -10019,

        /// <summary>
        /// Drive name already exists.
        /// </summary>
        DrvNameExists = -10021,

        /// <summary>
        /// Invalid drive name.
        /// </summary>
        DrvNameInvalid = -10022,

        /// <summary>
        /// Invalid password.
        /// </summary>
        InvalidPassword = -10034,

        /// <summary>
        /// Product key used by another product.
        /// </summary>
        ProdKeyInUse = -10035,

        /// <summary>
        /// Lan only not supported.
        /// </summary>
        LanOnlyNotSupported = -10036,

        /// <summary>
        /// Drive name can not be changed in lan.
        /// </summary>
        DrvNameCantChangeInLanOnly = -10037
    }
}
