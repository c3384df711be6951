using System;

namespace Gartelix.Common
{
    /// <summary>
    /// The values are timeouts in seconds, for example 180 is three minutes and 18000 is five
    /// hours. Never uses -1 so it cannot collide with a real timeout.
    /// </summary>
    [Serializable]
    public enum DiskPowerState
    {
        /// <summary>
        /// Never shares its text resource with the reminder enum instead of having a disk-specific
        /// one.
        /// </summary>
        [LocalizableDescription("ReminderEnumNeverText")]  
        Never = -1,
        [LocalizableDescription("DiskPowerStateEnumThreeMinutesText")]        
        ThreeMinutes = 180,
        [LocalizableDescription("DiskPowerStateEnumFourMinutesText")]        
        FourMinutes = 240,
        [LocalizableDescription("DiskPowerStateEnumFiveMinutesText")]        
        FiveMinutes = 300,
        [LocalizableDescription("DiskPowerStateEnumTenMinutesText")]        
        TenMinutes = 600,
        [LocalizableDescription("DiskPowerStateEnumFifteenMinutesText")]        
        FifteenMinutes = 900,
        [LocalizableDescription("DiskPowerStateEnumThirtyMinutesText")]        
        ThirtyMinutes = 1800,
        [LocalizableDescription("DiskPowerStateEnumOneHourText")]        
        OneHour = 3600,
        [LocalizableDescription("DiskPowerStateEnumTwoHoursText")]        
        TwoHours = 7200,
        [LocalizableDescription("DiskPowerStateEnumThreeHoursText")]        
        ThreeHours = 10800,
        [LocalizableDescription("DiskPowerStateEnumFourHoursText")]        
        FourHours = 14400,        
        [LocalizableDescription("DiskPowerStateEnumFiveHoursText")]        
        FiveHours = 18000
    }

    /// <summary>
    /// Each member is one bit, so filters can be ORed together, for example Key | Value gives 0x5.
    /// </summary>
    [Flags]
    public enum RegChangeNotifyFilter
    {
        Key = 0x00000001,
        Attribute = 0x00000002,
        Value = 0x00000004,
        Security = 0x00000008
    }
}

/// <summary>
/// This is a bit set, so several states can be active at once. The 0x1 bit is not defined here.
/// </summary>
[Flags]
public enum AxOsStatus
{
    STATUS_EULA_ACCEPTED = 0x00000002, // eula accepted
    REGISTERED = 0x00000004,           // This system has been registered to a user, not used.
    /// <summary>
    /// By the comment's rule, HASADMIN is only valid when REGISTERED is also set.
    /// </summary>
    HASADMIN = 0x00000008,             // This system has been registered to an admin user, impled: REGISTERED must be set
    CONFIGDONE = 0x00000010            // The accounts have been registered and the device is active.
}
