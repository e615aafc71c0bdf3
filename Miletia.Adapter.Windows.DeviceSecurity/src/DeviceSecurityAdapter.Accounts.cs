using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using Microsoft.Win32;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.DeviceSecurity;
using Miletia.Common.Windows;

namespace Miletia.Adapter.Windows.DeviceSecurity
{
    /// <summary>
    /// The automatic logon and the device's local accounts: a user is restricted when it is not in
    /// the local Administrators group.
    /// </summary>
    public partial class DeviceSecurityAdapter
    {
        private const string WINLOGON_KEY = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";
        private const string ADMINISTRATORS_SID = "S-1-5-32-544";
        private const string USERS_SID = "S-1-5-32-545";

        /// <summary>
        /// The Winlogon values of the automatic logon; the password is written only when it is
        /// updated.
        /// </summary>
        private static IList<(string Key, string Name, object Value)> AutoLogonValues(Autologon model)
        {
            var values = new List<(string Key, string Name, object Value)>
                         {
                             (WINLOGON_KEY, "AutoAdminLogon", model.AutoAdminLogon ? "1" : "0"),
                             (WINLOGON_KEY, "DefaultDomainName", model.DefaultDomain ?? string.Empty),
                             (WINLOGON_KEY, "DefaultUserName", model.DefaultUserName ?? string.Empty)
                         };
            if (model.UpdatePassword)
            {
                values.Add((WINLOGON_KEY, "DefaultPassword", model.DefaultPassword ?? string.Empty));
            }
            return values;
        }

        /// <summary>
        /// The shell (Winlogon's Shell) is changed only when one is given.
        /// </summary>
        private IModel SetAutoLogon(Autologon model)
        {
            SetValues(AutoLogonValues(model), model);
            if (!string.IsNullOrWhiteSpace(model.DefaultShell) && !UtilsShell.SetShellValue(model.DefaultShell))
            {
                return new ModelError { MessageNumber = 8392710, Message = "Unable to set the shell", MessageParams = new[] { model.DefaultShell } };
            }
            return model;
        }

        /// <summary>
        /// Creates the local account, or changes it (its password only when ChangePassword is set).
        /// </summary>
        private IModel SetDeviceAccount(DeviceAccountModel model)
        {
            using (var context = new PrincipalContext(ContextType.Machine))
            {
                var user = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, model.UserAccount);
                if (user == null)
                {
                    user = new UserPrincipal(context) { SamAccountName = model.UserAccount };
                    user.SetPassword(model.Password ?? string.Empty);
                    user.Save();
                    Logger.GetLogger(this).Info("Account {0} created", model.UserAccount);
                }
                else if (model.ChangePassword)
                {
                    user.SetPassword(model.Password ?? string.Empty);
                }
                using (user)
                {
                    user.Enabled = !model.AccountDisabled;
                    user.PasswordNeverExpires = model.PasswordNeverExpires;
                    user.UserCannotChangePassword = model.CannotChangePassword;
                    user.Save();
                    if (model.ChangePasswordAtLogon)
                    {
                        user.ExpirePasswordNow();
                    }
                }
            }
            return model;
        }

        /// <summary>
        /// Reads back the state of the given account, or of the automatic logon account.
        /// </summary>
        private IModel GetAutoLogonAccount(DeviceAccountModel model)
        {
            var name = string.IsNullOrEmpty(model?.UserAccount) ? Registry.GetValue(WINLOGON_KEY, "DefaultUserName", null) as string : model.UserAccount;
            using (var context = new PrincipalContext(ContextType.Machine))
            using (var user = string.IsNullOrEmpty(name) ? null : UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, name))
            {
                if (user == null)
                {
                    return new ModelError { MessageNumber = 8392711, Message = "The account is not a local account of the device", MessageParams = new[] { name } };
                }
                return new DeviceAccountModel
                       {
                           UserAccount = user.SamAccountName,
                           AccountDisabled = user.Enabled == false,
                           PasswordNeverExpires = user.PasswordNeverExpires,
                           CannotChangePassword = user.UserCannotChangePassword,
                           ChangePasswordAtLogon = user.LastPasswordSet == null
                       };
            }
        }

        private IModel ListDeviceUsers()
        {
            var administrators = new UtilsWin().GetAdministrators();
            var users = new DeviceUsersModel();
            users.AddRange(LocalUserNames().Select(x => new DeviceUserModel { Name = x, IsAdministrator = administrators.Contains(x, StringComparer.OrdinalIgnoreCase) }));
            return users;
        }

        /// <summary>
        /// Takes a restricted user out of the Administrators group (into Users) and puts an
        /// unrestricted one in it, then answers every local user's restriction.
        /// </summary>
        private IModel SetUsersRestrictions(UsersRestrictionsModel model)
        {
            using (var context = new PrincipalContext(ContextType.Machine))
            using (var administrators = GroupPrincipal.FindByIdentity(context, IdentityType.Sid, ADMINISTRATORS_SID))
            using (var users = GroupPrincipal.FindByIdentity(context, IdentityType.Sid, USERS_SID))
            {
                foreach (var restriction in model ?? new UsersRestrictionsModel())
                {
                    using (var user = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, restriction.User))
                    {
                        if (user == null)
                        {
                            Logger.GetLogger(this).Warn("The user {0} is not a local account", restriction.User);
                            continue;
                        }
                        var isAdministrator = administrators.Members.Contains(user);
                        if (restriction.IsRestricted && isAdministrator)
                        {
                            administrators.Members.Remove(user);
                            if (!users.Members.Contains(user))
                            {
                                users.Members.Add(user);
                            }
                        }
                        else if (!restriction.IsRestricted && !isAdministrator)
                        {
                            administrators.Members.Add(user);
                        }
                    }
                }
                administrators.Save();
                users.Save();
            }
            var administratorNames = new UtilsWin().GetAdministrators();
            var result = new UsersRestrictionsModel();
            result.AddRange(LocalUserNames().Select(x => new UserRestrictionModel { User = x, IsRestricted = !administratorNames.Contains(x, StringComparer.OrdinalIgnoreCase) }));
            return result;
        }

        private static List<string> LocalUserNames()
        {
            using (var context = new PrincipalContext(ContextType.Machine))
            using (var searcher = new PrincipalSearcher(new UserPrincipal(context)))
            {
                return searcher.FindAll().Select(x => x.SamAccountName).ToList();
            }
        }
    }
}
