/*
 * Names the status and capability properties a device can report, such as auto-trial day counts,
 * therapy-hour flags and mode capabilities. Members have implicit values 0 to 26 in declaration
 * order, and look-alike names such as IsAutoTrialCapable and AutoTrialCapable are separate members
 * with different values, not aliases.
 */
namespace CalveLin.TherapyDataContainers.Base
{
    /// <summary>
    /// Names of device status properties.
    /// </summary>
    public enum DevicePropertyNames
    {
        NumAutoTrialDays,
        NumAutoTrialDaysIssued,
        NumAutoTrialDaysUsed,
        IsInAutoCheckMode,
        IsInAutoTrialMode,
        IsContinuousTherapyHoursAchieved,
        IsMinimumTherapyHoursAchieved,
        BiLevelTrialExpiration,
        IsAutoBiLevelCapable,
        IsBiLevelCapable,
        IsAutoTrialCapable,
        IsAutoCheckCapable,
        AutoTrialTotalDays,
        AutoTrialRxDaysIssued,
        AutoTrialRxDaysUsed,
        ContinuousTherapyHoursAchieved,
        MinimumTherapyHoursAchieved,
        GPAPCapable,
        AutoBiLevelTrialCapable,
        BiLevelTrialCapable,
        AutoTrialCapable,
        AutoCheckCapable,
        Gpap_Capable,
        CpapCheckCapable,
        AutoModeCapable,
        SuperComplianceCapable,
        TotalAutoTrialDays
    }
}
