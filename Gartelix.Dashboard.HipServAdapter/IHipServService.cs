namespace Gartelix.Dashboard.HipServAdapter
{
    using System.Collections.Generic;

    /// <summary>
    /// Client to communicate with HIP Server REST API. 
    /// </summary>
    public interface IHipServService
    {
        /// <summary>
        /// Gets the NAS product key.
        /// </summary>
        /// <returns>Product key from the server.</returns>
        string GetProductKey();

        /// <summary>
        /// Gets the NAS serial number.
        /// </summary>
        /// <returns>Serial Number.</returns>
        string GetSerialNumber();

        /// <summary>
        /// Gets all NAS users.
        /// </summary>
        /// <returns>List of all NAS users.</returns>
        List<UserData> GetAllUsers();

        /// <summary>
        /// Sets default language.
        /// </summary>
        /// <param name="LCID">Language code id,</param>
        void SetDefaultLanguage(int LCID);

        /// <summary>
        /// Sets new NAS drive name.
        /// </summary>
        /// <param name="driveName">Name to set on NAS.</param>
        void SetNasName(string driveName);

        /// <summary>
        /// Sets new product key.
        /// </summary>
        /// <param name="productKey">Product key value.</param>
        void SetProductKey(string productKey);

        /// <summary>
        /// Sets the NAS date time and region to that of the machine.
        /// </summary>
        void SetDateTimeRegion();

        /// <summary>
        /// Sets new admin account.
        /// </summary>
        /// <param name="userName">Account user name.</param>
        /// <param name="pass">Account password.</param>
        void SetAdminAccount(string userName, string pass);

        /// <summary>
        /// Sets new email for notification.
        /// </summary>
        /// <param name="email">New notification email.</param>
        void SetNotificationsEmail(string email);

        /// <summary>
        /// Gets NAS session id.
        /// </summary>
        /// <param name="user">Admin user name.</param>
        /// <param name="pass">Admin password.</param>
        /// <returns>Session id.</returns>
        string RequestSession(string user, string pass);

        /// <summary>
        /// Adds a new NAS user.
        /// </summary>
        /// <param name="user">User data.</param>
        /// <param name="sessionID">NAS session id.</param>
        void AddUser(UserData user, string sessionID);

        /// <summary>
        /// Registers nad product.
        /// </summary>
        /// <param name="parameters">Paremters collection.</param>
        void RegisterDalvetiaProduct(Dictionary<string, string> parameters);

        /// <summary>
        /// Gets space available/capacity for the NAS drive.
        /// </summary>
        /// <param name="freeSpace">Available space.</param>
        /// <param name="capacity">Maximum space.</param>
        void GetDriveSpace(out long freeSpace, out long capacity);

        /// <summary>
        /// Gets server configuration.
        /// </summary>
        /// <returns>True if the NAS is premium, otherwise false.</returns>
        bool GetServerConfiguration();

        /// <summary>
        /// Gets configured NAS portal server.
        /// </summary>
        /// <returns>NAS portal server.</returns>
        string GetPortalServer();
    }
}
