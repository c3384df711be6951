namespace Gartelix.Common
{
    /// <summary>
    /// Unknown is the first member, so it is the default value.
    /// </summary>
    public enum AccountTypes
    {
        Unknown,
        StandardAccount,
        PremiumAccount
    }
}
