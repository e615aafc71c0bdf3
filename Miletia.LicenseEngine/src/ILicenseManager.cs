/*
 * Declares the contract for reading and changing the manager's license. Most calls run inside a
 * DaoTransaction supplied by the caller. The two settable properties record whether the last
 * license request to WebManager succeeded and when it was made, and callers update them after each
 * attempt. License state is read through GetLicenseInfo, GetAvailableSeatsQuantity and
 * GetRegistrationInfo; the second GetLicenseInfo overload takes legacy and hashed license records
 * the caller has already loaded. ExtractUploadedLicense and ApplyLicenseFile take no file
 * argument, so they act on license data the implementation already holds, and SetUploadedLicense
 * is the member shown here that supplies it. Both report extra results through out parameters:
 * whether the license is applicable and its identifier hash, or whether a restart is needed.
 */
#region

using System;
using Miletia.Dao;
using Miletia.LicenseEngine.Models;
using Miletia.Manager.Common.Domain.WebManager;

#endregion

namespace Miletia.LicenseEngine
{
    /// <summary>
    ///     Gives access to License Manager functionalities
    /// </summary>
    public interface ILicenseManager
    {
        /// <summary>
        /// Read-only text form of this manager's identity. No setter is exposed, so only the
        /// implementation decides its value, and callers cannot replace it.
        /// </summary>
        string ManagerIdentifier { get; }

        /// <summary>
        ///     Gets or sets a boolean value indicating if last license request succeed.
        /// </summary>
        bool? LastLicenseRequestSucceed { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating when the license was last asked to WebManager.
        /// </summary>
        DateTime LastLicenseRequestDate { get; set; }

        /// <summary>
        ///     Creates a string containing the Manager informations and compyte it with a cryptograpic operation.
        /// </summary>
        /// <param name="daoTransaction">the used sql trasaction</param>
        /// <returns>the cryptograpic operation</returns>
        string GetManagerInfo(DaoTransaction daoTransaction);

        /// <summary>
        ///     Gets the license info currently applied.
        /// </summary>
        /// <param name="daoTransaction">the used sql trasaction</param>
        /// <returns>the type, the expiration date and the number of seats of the license</returns>
        LicenseInfo GetLicenseInfo(DaoTransaction daoTransaction);

        /// <summary>
        ///     same of GetLicenseInfo. Need the legacy license and the hashed one as parameters.
        /// </summary>
        /// <param name="daoTransaction">the used sql trasaction</param>
        /// <param name="legacyLicenses">the legacy licenses</param>
        /// <param name="hashedLicenses">the hashed licenses</param>
        /// <returns>the type, the expiration date and the number of seats of the license</returns>
        LicenseInfo GetLicenseInfo(DaoTransaction daoTransaction, LicensePoco[] legacyLicenses, LicensePoco[] hashedLicenses);

        /// <summary>
        ///     Count the available seats from the license. (number of seats of the license - number of added agents)
        /// </summary>
        /// <param name="daoTransaction">the used sql trasaction</param>
        /// <returns>the number of available seats</returns>
        int GetAvailableSeatsQuantity(DaoTransaction daoTransaction);

        /// <summary>
        ///     Create a registration informations object
        /// </summary>
        /// <param name="daoTransaction">the used sql trasaction</param>
        /// <param name="userPoco">the manager local admin poco</param>
        /// <param name="excludeAndroidAgents">if a android device must be count</param>
        /// <returns>the registration object created</returns>
        RegistrationInfo GetRegistrationInfo(DaoTransaction daoTransaction, UserPoco userPoco, bool excludeAndroidAgents);

        /// <summary>
        ///     Apply a license file to the manager
        /// </summary>
        /// <param name="daoTransaction">the used sql trasaction</param>
        /// <param name="needLogoff">if a manager restart is needed</param>
        /// <returns>a boolean if the apply succeed</returns>
        bool ApplyLicenseFile(DaoTransaction daoTransaction, out bool needLogoff);

        /// <summary>
        ///     Sets the uploaded license.
        /// </summary>
        /// <param name="filename">The uploaded filename</param>
        /// <param name="licenseFileBytes">The uploaded byte content</param>
        void SetUploadedLicense(string filename, byte[] licenseFileBytes);

        /// <summary>
        ///     Get the license info from a license file
        /// </summary>
        /// <param name="isApplicable">tells if the license can be applied</param>
        /// <param name="md5Hash">the license identifier</param>
        /// <returns>the read license info</returns>
        LicenseInfo ExtractUploadedLicense(out bool isApplicable, out string md5Hash);
    }
}
