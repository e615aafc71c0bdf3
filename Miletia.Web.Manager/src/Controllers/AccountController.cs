using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using System.Web.Security;
using Newtonsoft.Json;
using Miletia.AccountEngine;
using Miletia.BaseConfiguration;
using Miletia.Common.AutomaticPolicies;
using Miletia.Common.Logging;
using Miletia.Common.Manager.Authentication;
using Miletia.Common.Manager.Token;
using Miletia.Common.Utils;
using Miletia.Controllers.Web.Common;
using Miletia.Dao;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.Groups;
using Miletia.Dao.Repository.WebManager;
using Miletia.Manager.Common;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.WebApi;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Manager.Common.Utils;
using Miletia.Web.Manager.Engine;
using Miletia.Web.Manager.Models;
using Miletia.Web.Manager.Models.Account;
using Newtonsoft.Json.Linq;

namespace Miletia.Web.Manager.Controllers
{
    /// <summary>
    /// This controller is used to manage the user who connects to the web site
    /// </summary>
    public class AccountController : WebController
    {
        #region Consts

        private const string LoginActionName = "Login";

        #endregion

        #region Members

        private static readonly object _locker = new object();

        private static readonly IDictionary<string, System.Threading.Timer> _usersLocked = new Dictionary<string, System.Threading.Timer>();

        private class ForcedLogoffData
        {
            public string Browser { get; set; }

            public string Address { get; set; }

        }

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor.<br />
        /// Build a new controller of this class
        /// </summary>
        public AccountController()
            : this(WebControllerConfiguration.Default)
        {
        }

        /// <summary>
        /// Constructor.<br />
        /// Build a new controller of this class
        /// </summary>
        /// <param name="configuration">the configuration to be used</param>
        public AccountController(WebControllerConfiguration configuration)
            : base(configuration)
        {
        }

        #endregion       

        #region Users lock managment

        /// <summary>
        /// Check if a user is locked
        /// </summary>
        /// <param name="username">Username</param>
        /// <param name="makeLockUser">true to make a locking</param>
        private bool IsUserLocked(string username, bool makeLockUser = false)
        {
            lock (_locker)
            {
                if (string.IsNullOrWhiteSpace(username)) return false;

                if (_usersLocked.ContainsKey(username) && string.IsNullOrWhiteSpace(SessionManager.Instance.GetSessionId(username)))
                    UnlockUser(username);

                var result = _usersLocked.ContainsKey(username);
                if (!result && makeLockUser)
                {
                    var timer = new System.Threading.Timer(state => ForceLogout(username), null, TimeSpan.FromMinutes(5), TimeSpan.Zero);
                    _usersLocked.Add(username, timer);
                }
                return (result && !IsCurrentLoginSession(username));
            }
        }

        /// <summary>
        /// Check if current session cookie correspond with user session
        /// </summary>
        private bool IsCurrentLoginSession(string username)
        {
            var cookie = HttpContext?.GetSessionCookie();
            return cookie != null && SessionManager.Instance.GetSessionId(username) == cookie.Value;
        }

        /// <summary>
        /// Unlock the user with the username given in parameter (must be called in the locker to ensure safety)
        /// </summary>
        /// <param name="username">the username</param>
        private void UnlockUser(string username)
        {
            lock (_locker)
            {
                if (!string.IsNullOrWhiteSpace(username) && _usersLocked.ContainsKey(username))
                {
                    _usersLocked[username].Dispose();
                    _usersLocked.Remove(username);
                }
            }
        }

        #endregion

        #region AccountController methods

        #region Login/Logout actions

        /// <summary>
        /// Login page to access the web site.
        /// </summary>
        /// <param name="returnUrl">Return URL to reroute</param>
        /// <param name="token">Token for post-Login confirmation</param>
        /// <returns>the Login view</returns>
        [AllowAnonymous]
        [AllowNotRegistered]
        [AcceptVerbs(HttpVerbs.Get)]
        public ActionResult Login(string returnUrl, string token = null)
        {
            ActionResult result = null;

            // Retrieve and store information on the current version
            ViewBagModel viewInfo = GetViewInformation();
            ViewData["Manager_Version"] = viewInfo.ManagerVersion;
            ViewData["Copyright"] = viewInfo.Copyright;
            ViewBag.ManagerVersion = viewInfo.ManagerVersion;

            var model = new LoginModel();

            //after a deletion or affectation, the user is forced to log out with token corresponding to the action done
            if (string.IsNullOrWhiteSpace(token))
            {
                var identity = User?.Identity;
                if (identity != null)
                {
                    if (IsUserLocked(identity.Name))
                    {
                        model.MessageKey = "Account_UserAdministrativeLock";
                        result = View(model);
                    }
                    else if (identity.IsAuthenticated)
                    {
                        if (!string.IsNullOrWhiteSpace(returnUrl) && Url.IsLocalUrl(returnUrl))
                        {
                            result = Redirect(returnUrl);
                        }
                        else
                        {
                            //redirection on the site
                            result = RedirectToAction("Index", "Manager");
                        }
                    }
                }
            }

            if (result == null)
            {
                returnUrl = Utils.EscapeUrl(Request.Url, returnUrl);

                // Try to get URL
                if (!string.IsNullOrWhiteSpace(returnUrl))
                {
                    // Update URL
                    model.ReturnUrl = returnUrl;
                }

                PopulateLoginModelFromToken(token, model);
                result = View(LoginActionName, model);
            }

            // Clear session and cookies
            if (result is ViewResult)
                ResetLoginSession();

            return result;
        }

        private static void PopulateLoginModelFromToken(string token, LoginModel uiModel)
        {
            Guid tokenGuid;
            if (!Guid.TryParse(token, out tokenGuid))
                return;

            var tokenData = TokenManager.GetAnonymousData(tokenGuid);

            // This token was generated by the server in other action due to do a forced logout
            if (tokenData is ForcedLogoffData data)
            {
                // A forced logout may be due to a second login from another source. We indicate the existing session information.
                uiModel.DisplayForcedLogoff = true;
                uiModel.Browser = data.Browser;
                var locator = new Locator(data.Address);
                uiModel.Location = locator.RetrieveLocation();
            }

            // This token was generated by the server to uniquely identify the msg provided by the server.
            if (tokenData is string localizationKey)
            {
                uiModel.MessageKey = localizationKey;
            }
        }

        private void ResetLoginSession()
        {
            // Get cookie
            var cookie = HttpContext.GetSessionCookie();
            if (cookie != null && !string.IsNullOrWhiteSpace(cookie.Value))
            {
                // Remove user
                var username = SessionManager.Instance.GetUser(cookie.Value);
                if (username != null)
                {
                    SessionManager.Instance.Remove(username, cookie.Value);

                    UnlockUser(username);
                }
            }

            // Get and reset cookie
            var formsCookie = Request.Cookies[FormsAuthentication.FormsCookieName];
            if (formsCookie != null)
            {
                formsCookie.Value = null;
                formsCookie.Expires = DateTime.Now.AddYears(-1);
                formsCookie.Domain = "";
                formsCookie.HttpOnly = true;
                formsCookie.Secure = true;
                // Mono's System.Web has no HttpCookie.SameSite: the attribute rides on the path.
                formsCookie.Path = "/; SameSite=Strict";
                Response.SetCookie(formsCookie);
            }
        }

        /// <summary>
        /// 2-Factors Authentication configuration page.
        /// </summary>
        /// <returns>the Configure2Fa view</returns>        
        [HttpGet]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public ActionResult Configure2Fa()
        {
            //redirection on the site
            var user = LoggedUser;
            if (user == null)
                return RedirectToAction(LoginActionName);

            //already connected authenticatd user is redirect to default page (is user still locked for security?)
            if (user.TwoFAEnabled && !string.IsNullOrWhiteSpace(user.SecretKey))
                return RedirectToAction("Index", "Manager");

            ActionResult result;
            if (!IsUserLocked(user.Login, true))
            {
                // Retrieve and store information on the current version
                ViewBagModel viewInfo = GetViewInformation();
                ViewData["Manager_Version"] = viewInfo.ManagerVersion;
                ViewData["Copyright"] = viewInfo.Copyright;
                ViewBag.ManagerVersion = viewInfo.ManagerVersion;

                result = View();
            }
            else
                result = RedirectToAction("Logout");

            return result;
        }

        /// <summary>
        /// Method ajax to save 2Fa during the initial setup.
        /// </summary>
        /// <param name="pinCode">The pin code provided by the user.</param>
        /// <returns>A JSON result indicating success or failure.</returns>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public JsonResult Configure2Fa(string pinCode)
        {
            var user = LoggedUser;

            if (user == null || user.TwoFAEnabled)
                throw new HttpException((int)HttpStatusCode.Forbidden, "Two-factor enrollment is not available for this account.");

            if (BruteForceEngine.Instance.IsLockedUser(user.Login))
                throw new LocalizedException("Account_LoginLocked");

            if (string.IsNullOrWhiteSpace(pinCode) || !AccountManager.CheckPinCode(user, pinCode))
            {
                CountdownBruteForce(new AuthenticationUser
                {
                    Username = user.Login,
                    PinCodeError = true
                }, "Account_Bad_PinCode");
            }

            user.TwoFAEnabled = true;
            _daoUser.Update(user);

            UnlockUser(user.Login);
            BruteForceEngine.Instance.ResetCounterAfterLogin(user.Login); //reinit the user counter in bruteforce because the user has logged with succes

            var result = new LoginResult("/#/Dashboard") { Success = true };

            Transaction.TransactionCommitted += () =>
            {
                UpdateUserLastLogin(user.Login); //Update user last login date
            };

            return Json(result, JsonRequestBehavior.DenyGet);
        }

        /// <summary>
        /// Update a user last login date
        /// </summary>
        /// <param name="username">the user name</param>
        private void UpdateUserLastLogin(string username)
        {
            var dao = daoFactory.CreateDaoTransaction();
            dao.Begin(false);

            try
            {
                var userDao = daoFactory.CreateDaoUser(dao);

                var user = userDao.GetByName(username);
                user.LastLogin = DateTime.UtcNow;
                userDao.Update(user);

                dao.Commit();
            }
            catch (Exception ex)
            {
                _logger.Error($@"Unable to update the {username} user last login date", ex);
            }
            finally
            {
                dao.CloseSession();
            }
        }

        /// <summary>
        /// Change default password for user "admin"
        /// </summary>
        /// <returns>the ChangeDefaultPassword view</returns>
        [AuthorizeAttribute(Users = "admin")]
        [HttpGet]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public ActionResult ChangeDefaultPassword()
        {
            ActionResult result;
            if (!IsUserLocked(LoggedUser.Login, true))
            {
                // Retrieve and store information on the current version
                ViewBagModel viewInfo = GetViewInformation();
                ViewData["Manager_Version"] = viewInfo.ManagerVersion;
                ViewData["Copyright"] = viewInfo.Copyright;
                ViewBag.ManagerVersion = viewInfo.ManagerVersion;
                ViewBag.AuthorizedSpecialChars = AuthorizedSpecialChars;

                result = View();
            }
            else
                result = RedirectToAction("Logout");

            return result;
        }

        /// <summary>
        /// Change default password for user "admin"
        /// </summary>
        [AuthorizeAttribute(Users = "admin")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public JsonResult ChangeDefaultPassword(string password, string confirm)
        {
            if (string.IsNullOrWhiteSpace(password))
                throw new ArgumentNullException(nameof(password));

            if (string.IsNullOrWhiteSpace(confirm))
                throw new ArgumentNullException(nameof(confirm));

            // Remove spaces before and after
            password = password.Trim();
            confirm = confirm.Trim();

            if (!password.Equals(confirm))
                throw new LocalizedException("ChangePassword_NotSame");

            ValidatePasswordCharacters(password);

            // Check entropy
            // See http://security.stackexchange.com/a/18522
            if (Math.Round(password.Length * Math.Log(90, 2)) <= 100d)
                throw new LocalizedException("ChangePassword_TooLowSecurity");

            var user = _daoUser.GetByName(User.Identity.Name);

            //keep the new password
            user.Password = AccountManager.HashPassword(password);
            _daoUser.Update(user);

            //recompute the bruteForceEngine state and remove user from users locked
            UnlockUser(user.Login);

            return Json("/#/Dashboard", JsonRequestBehavior.DenyGet);
        }

        /// <summary>
        /// Countdown the bruteForceEngine counter if the connexion is on error and throw LocalizedException if counter=0
        /// </summary>
        /// <param name="user">the user in error</param>
        /// <param name="messageKey">the error message to throw in LocalizedException</param>
        private void CountdownBruteForce(AuthenticationUser user, string messageKey)
        {
            if (user.PasswordError || user.PinCodeError)
                BruteForceEngine.Instance.Countdown(user.Username);

            // Check if 'user' is blocked, acknowledging the possibly incremented counter
            if (BruteForceEngine.Instance.IsLockedUser(user.Username))
                throw new LocalizedException("Account_LoginLocked");

            // throw exception to stay on the login page with the error message
            throw new LocalizedException(messageKey);
        }

        /// <summary>
        /// Method ajax to validate a login
        /// </summary>
        /// <param name="username">Username to connect</param>
        /// <param name="password">Password</param>
        /// <param name="kickUser">whether to kick the user if already connected</param>
        /// <param name="returnUrl">return url after login</param>
        /// <param name="pincode">The pin code provided by the user.</param>
        /// <returns>the redirection URL to the site</returns>        
        [ValidateAntiForgeryToken]
        [AllowAnonymous]
        [AllowNotRegistered]
        [AcceptVerbs(HttpVerbs.Post)]
        public JsonResult Login(string username, string password, string returnUrl, string pincode = null, bool kickUser = false)
        {
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
                throw new LocalizedException("Authentication_Sql_NotValid");

            if (BruteForceEngine.Instance.IsLockedUser(username))
                throw new LocalizedException("Account_LoginLocked");

            returnUrl = Utils.UnescapeUrl(Request.Url, returnUrl);
            var result = new LoginResult(returnUrl);
            var user = new AuthenticationUser
            {
                Username = username.Trim(),
                Password = password.Trim()
            };

            user = Authenticator.Authenticate(user);

            // If authentication fails, decrease the counter and inform user
            if (!user.IsAuthenticated)
                CountdownBruteForce(user, user.Message);
            else if (IsUserLocked(user.Username)) // Check if user is locked due to administrative administration
                throw new LocalizedException("Account_UserAdministrativeLock");

            var userPoco = _daoUser.GetByName(username);
            result.NeedPinCode = userPoco.TwoFAEnabled && !string.IsNullOrWhiteSpace(userPoco.SecretKey);
            VerifyLoginPinCode(result, userPoco, user, pincode);

            if (!result.NeedPinCode)
            {
                //collect user session informations
                var sessionCookie = HttpContext.GetSessionCookie(); // In some rare case (when admin has let the admin/admin credentials, the session is not set when accessing to the controller routing "account/logout")
                var sessionManager = SessionManager.Instance;
                HandleExistingLoginSession(result, user, sessionCookie, sessionManager, kickUser);
                CompleteLogin(result, user, userPoco, sessionCookie, sessionManager);
            }

            return Json(result, JsonRequestBehavior.DenyGet);
        }

        private void VerifyLoginPinCode(LoginResult result, UserPoco userPoco, AuthenticationUser user, string pincode)
        {
            if (!result.NeedPinCode || pincode == null)
                return;

            try
            {
                if (AccountManager.CheckPinCode(userPoco, pincode))
                {
                    result.NeedPinCode = false;
                    return;
                }
            }
            catch (Exception exception)
            {
                CountdownBruteForce(user, (exception as LocalizedException)?.LocalizationKey);
            }

            user.PinCodeError = true;
            CountdownBruteForce(user, "Account_Bad_PinCode");
        }

        private void HandleExistingLoginSession(LoginResult result, AuthenticationUser user, HttpCookie sessionCookie,
            SessionManager sessionManager, bool kickUser)
        {
            var sessionId = sessionManager.GetSessionId(user.Username);
            if (string.IsNullOrWhiteSpace(sessionId) || sessionId == sessionCookie?.Value)
                return;

            if (!kickUser)
            {
                result.AlreadyLoggedIn = true;
                return;
            }

            if (sessionManager.Remove(user.Username, sessionId) && sessionManager.IsUserLogged(user.Username))
                throw new LocalizedException("Account_ErrorOnLogin");
            var browser = HttpContext.Request.Browser;
            var data = new ForcedLogoffData
            {
                Browser = browser.Browser + " " + browser.Version + " / " + browser.Platform,
                Address = HttpContext.Request.UserHostAddress ?? ""
            };
            var token = TokenManager.CreateAnonymousToken(data);
            _asyncEngine.ForceLogout(sessionId, $"/Account/Login?token={token}");
        }

        private void CompleteLogin(LoginResult result, AuthenticationUser user, UserPoco userPoco,
            HttpCookie sessionCookie, SessionManager sessionManager)
        {
            if (result.AlreadyLoggedIn)
                return;

            // Get session after kick
            var id = sessionCookie == null ? null : sessionManager.GetUser(sessionCookie.Value);

            if (sessionCookie == null || !sessionManager.Add(user.Username, sessionCookie.Value))
                throw new LocalizedException("Account_ErrorOnLogin");

            if (id != user.Username)
                UnlockUser(id);

            //Add the security cookie to contain the username. This is then utilized by [Authorize] action filters.
            var authenticationCookie = FormsAuthentication.GetAuthCookie(user.Username, false);
            authenticationCookie.Secure = true;
            authenticationCookie.HttpOnly = true;
            HttpContext.Response.AppendCookie(authenticationCookie);

            //reinit the user counter in bruteforce because the user has logged with succes
            BruteForceEngine.Instance.ResetCounterAfterLogin(user.Username);

            if (userPoco.ApiKey == null)
            {
                userPoco.ApiKey = new UserApiKeyPoco
                {
                    Login = userPoco.Login,
                    HashKey = Utils.CreateApiKey(32)
                };
                _daoUser.Update(userPoco);
            }

            //Optimization - add the query devices list view to user session
            if (userPoco.DefaultDevicesListView != null)
                AddQueryToUserSession(userPoco.DefaultDevicesListView, userPoco.Login);

            result.Success = true;

            Transaction.TransactionCommitted += () =>
            {
                UpdateUserLastLogin(userPoco.Login); //Update user last login date
            };
        }

        /// <summary>
        /// Logout from the website (POST method)
        /// </summary>
        /// <param name="url">the previous URL before to redirect to logout page</param>
        /// <returns>the Logout view</returns>
        [ActionName("Logout")]        
        [AllowNotRegistered]
        [AcceptVerbs(HttpVerbs.Post)]
        [ValidateAntiForgeryToken]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public JsonResult Logout_POST(string url = null)
        {
            UnlockUser(User?.Identity?.Name);

            ForceLogout(HttpContext);

            var loginUrl = "/Account/Login";
            if (!string.IsNullOrWhiteSpace(url))
                loginUrl += "?returnUrl=" + Utils.EscapeUrl(Request.Url, url);
            return Json(loginUrl, JsonRequestBehavior.DenyGet);
        }

        /// <summary>
        /// Logout from the website (GET method)
        /// </summary>
        /// <param name="token">the token correspond to the generated token to know what is the cause of the logout</param>
        /// <param name="returnUrl">the url to go after the logout reconnexion</param>
        /// <returns>the Logout view</returns>
        [ActionName("Logout")]
        [AllowNotRegistered]
        [AcceptVerbs(HttpVerbs.Get)]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public ActionResult Logout_GET(string token = null, string returnUrl = null)
        {
            UnlockUser(User?.Identity?.Name);

            ForceLogout(HttpContext);

            return RedirectToAction(LoginActionName, new { token, returnUrl });
        }

        /// <summary>
        /// Logout from the website
        /// </summary>
        /// <param name="username">Username to logout</param>
        private void ForceLogout(string username)
        {
            if(string.IsNullOrWhiteSpace(username))
                return;

            UnlockUser(username);

            var sessionId = SessionManager.Instance.GetSessionId(username);
            if (string.IsNullOrWhiteSpace(sessionId)) return;
            var tokenGuid = TokenManager.CreateAnonymousToken("Account_InactivityLogout");
            _asyncEngine.ForceLogout(sessionId, $"/Account/Login?token={tokenGuid}");
        }

        #endregion

        #region View Action

        /// <summary>
        /// Return the current page to show a window when the user waits to have a authorization to access on a entity
        /// </summary>
        /// <returns>the NotAuthorized view</returns>
        [AcceptVerbs(HttpVerbs.Get)]
        [AllowAnonymous]
        [AllowNotRegistered]
        public ActionResult NotAuthorized()
        {
            return PartialView();
        }

        /// <summary>
        /// Return the page shown when a request was refused as malformed (HTTP 400)
        /// </summary>
        /// <returns>the BadRequest view</returns>
        [AcceptVerbs(HttpVerbs.Get)]
        [AllowAnonymous]
        [AllowNotRegistered]
        public ActionResult BadRequest()
        {
            return PartialView();
        }

        /// <summary>
        /// Return the page shown when the user may not access an entity (HTTP 403)
        /// </summary>
        /// <returns>the Forbidden view</returns>
        [AcceptVerbs(HttpVerbs.Get)]
        [AllowAnonymous]
        [AllowNotRegistered]
        public ActionResult Forbidden()
        {
            return PartialView();
        }

        /// <summary>
        /// Return the page shown when the requested entity does not exist (HTTP 404)
        /// </summary>
        /// <returns>the NotFound view</returns>
        [AcceptVerbs(HttpVerbs.Get)]
        [AllowAnonymous]
        [AllowNotRegistered]
        public ActionResult NotFound()
        {
            return PartialView();
        }

        /// <summary>
        /// Method Ajax to get the data about the users
        /// </summary>
        /// <returns>list of user information associated with everyone users</returns>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = RoleAuthorization.PrivilegeAccounterManage)]
        public JsonResult GetUsers()
        {
            var users = GetUsersList();

            return Json(users, JsonRequestBehavior.DenyGet);
        }

        /// <summary>
        /// Return the list of users
        /// </summary>
        /// <returns>the users</returns>
        private ICollection<Models.Account.User> GetUsersList()
        {
            using (var context = DaoContext.Create(daoFactory, Transaction))
			{
                var result = context.Create<DaoUser>().GetAll();
                return result.Select(CreateUserForUI).ToArray();
            };
        }

        private Models.Account.User CreateUserForUI(UserPoco user)
        {
            var userProfile = (user.Profile != null) ? new Models.Account.UserProfile { Id = user.Profile.Id, Name = user.Profile.Name } : null;
            return new Models.Account.User
            {
                Id = user.Id,
                CreationDate = DateTime.SpecifyKind(user.CreateDate, DateTimeKind.Local),
                MailAddress = user.Email?.ToLowerInvariant(),
                Enabled = user.IsActivate,
                TwoFactorAuthEnabled = user.TwoFAEnabled || ConfigurationManager.Is2FaRequired(),
                TwoFactorConfigured = user.TwoFAEnabled && !string.IsNullOrWhiteSpace(user.SecretKey),
                Fullname = user.Fullname,
                Origin = user.Origin.ToString(),
                UserProfile = userProfile,
                Username = user.Login,
                SensitiveActionAllowed = user.Login != "admin" && user.Login != User.Identity.Name && AccountManager.IsInRole(User, Constants.VisualisationRole.ACCOUNTER_MANAGE)
            };
        }

        /// <summary>
        /// Method Ajax to get the search data about the users
        /// </summary>
        /// <returns>list of user information associated with everyone users with localized text</returns>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = RoleAuthorization.PrivilegeAccounterManage)]
        public JsonResult GetUsersSearchList()
        {
            var users = GetUsersList();
            IList<SearchItem> searchItems = new List<SearchItem>();
            foreach (var user in users.OrderBy(x => x.UserProfile?.Name))
                searchItems.Add(new SearchItem { id = user.Id, label = user.Fullname, value = user.Fullname, group = user.UserProfile?.Name ?? Localization.Instance[@"User_NoProfile"] });

            return Json(searchItems, JsonRequestBehavior.DenyGet);
        }

        /// <summary>
        /// Method Ajax to get the data about the user profiles
        /// </summary>
        /// <returns>list of user profiles information</returns>
        [AuthorizeAttribute(Roles = RoleAuthorization.PrivilegeAccounterManage)]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpPost]
        [ValidateAntiForgeryToken]        
        public JsonResult GetUserProfiles()
        {
            var profiles = GetAllUserProfiles();

            return Json(profiles, JsonRequestBehavior.DenyGet);
        }

        /// <summary>
        /// Method Ajax to get list of origins
        /// </summary>
        /// <returns>list of origins</returns>
        [AuthorizeAttribute(Roles = RoleAuthorization.PrivilegeAccounterManage)]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult GetOrigins()
        {
            var origins = Enum.GetValues(typeof(UserPoco.UserOrigin)).OfType<UserPoco.UserOrigin>().Select(x => x.ToString()).ToArray();

            return Json(origins, JsonRequestBehavior.DenyGet);
        }

        /// <summary>
        /// Sort provided profiles and localize the name of Super Admin profile if need
        /// </summary>
        /// <returns>profiles localized</returns>
        private Models.Account.UserProfile[] GetAllUserProfiles()
        {
            using (var context = DaoContext.Create(daoFactory, Transaction))
            {
                var profiles = context.Create<DaoUserProfile>().GetAll();
                var pocos = profiles.Select(x => new Models.Account.UserProfile { Id = x.Id, Name = x.Name }).ToArray();
                if (pocos.All(x => x.Id != 0))
                    pocos = new[] { new Models.Account.UserProfile() }.Concat(pocos).ToArray();
                return pocos;
            }
        }

        #endregion

        #region Methods Ajax

        /// <summary>
        /// Enable one user in the database.
        /// </summary>
        /// <param name="id">id user entity</param>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = RoleAuthorization.PrivilegeAccounterManage)]
        public void EnableUser(int id)
        {
            using (var daoContext = DaoContext.Create(daoFactory, Transaction))
            {
                // Check the user exists
                var user = daoContext.Create<DaoUser>().Get(id);
                if (user == null)
                    throw new LocalizedException("UsersAccount_EnableNoUser");

                // Change the user to enabled
                user.IsActivate = true;
            }
        }

        /// <summary>
        /// Method Ajax to disable 2FA for an user
        /// </summary>
        /// <param name="id">id user entity</param>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = RoleAuthorization.PrivilegeAccounterManage)]
        public void Reset2FA(int id)
        {
            UserPoco user;

            using (var daoContext = DaoContext.Create(daoFactory, Transaction))
            {
                // Check the user exists
                var daoUser = daoContext.Create<DaoUser>();
                user = daoUser.Get(id);

                if(user == null)
                    throw new NHibernate.ObjectNotFoundException(id, typeof(UserPoco));

                Reset2FA(daoUser, user);

                daoContext.TransactionCommitted += () =>
                {
                    Logger.GetLogger(this)?.Info($"Reset2FA: user '{LoggedUser?.Login}' (id={LoggedUser?.Id}) reset 2FA for user '{user.Login}' (id={user.Id})");
                };
            }
        }

        /// <summary>
        /// Method Ajax to authenticated user to self reset 2FA
        /// </summary>
        /// <returns>JsonNetResult to redirect to Login or Configure2FA</returns>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult SelfReset2FA()
        {
            if (LoggedUser == null)
                throw new UnauthorizedAccessException();

            using (var daoContext = DaoContext.Create(daoFactory, Transaction))
            {
                var daoUser = daoContext.Create<DaoUser>();

                Reset2FA(daoUser, LoggedUser);

                daoContext.TransactionCommitted += () =>
                {
                    Logger.GetLogger(this)?.Info($"Reset2FA: user '{LoggedUser?.Login}' (id={LoggedUser?.Id}) reset 2FA for themself");
                };
            }

            return new JsonNetResult(new { IsRequired2FA = ConfigurationManager.Is2FaRequired(), Configure2FAPageURL = "/Account/Configure2Fa"});
        }

        /// <summary>
        /// Reset 2FA database setup for a user
        /// </summary>
        private void Reset2FA(DaoUser daoUser, UserPoco user)
        {
            if (user == null)
                throw new ArgumentNullException(nameof(user));

            user.TwoFAEnabled = false;
            user.SecretKey = null;
            daoUser.Update(user);
        }

        /// <summary>
        /// Method Ajax to disable a user in the database.
        /// </summary>
        /// <param name="id">id user entity</param>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = RoleAuthorization.PrivilegeAccounterManage)]
        public void DisableUser(int id)
        {
            using (var daoContext = DaoContext.Create(daoFactory, Transaction))
            {
                // Check the user exists
                var user = daoContext.Create<DaoUser>().Get(id);
                if (user == null)
                    throw new LocalizedException("UsersAccount_DisableNoUser");

                // Check if current user is the target
                if (user.Login == User.Identity.Name)
                    throw new LocalizedException("UsersAccount_DisableCurrentUser");

                // Check if target user is the super admin   
                if (user.Login == "admin")
                    throw new LocalizedException("UsersAccount_DisableProtectedUser");

                // Change the user to enabled  
                user.IsActivate = false;
            }
        }

        /// <summary>
        /// Method Ajax to delete a user in the database.
        /// </summary>       
        /// <param name="id">id user entity</param>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = RoleAuthorization.PrivilegeAccounterManage)]
        public JsonResult DeleteUser(int id)
        {
            using (var daoContext = DaoContext.Create(daoFactory, Transaction))
            {
                daoContext.ReadOnly = true;

                // Check the user exists
                var userTarget = daoContext.Create<DaoUser>().Get(id);
                if (userTarget == null)
                    throw new LocalizedException("UsersAccount_RemoveNoUser");

                // Check if current user is the target
                if (userTarget.Login == User.Identity.Name)
                    throw new LocalizedException("UsersAccount_RemoveCurrentUser");

                // Check if target user is the super admin   
                if (userTarget.Login == "admin")
                    throw new LocalizedException("UsersAccount_RemoveProtectedUser");

                Guid token = TokenManager.CreateToken(LoggedUser, userTarget);

                return Json(token, JsonRequestBehavior.DenyGet);
            }
        }

        /// <summary>
        /// Delete an user.
        /// </summary>
        /// <param name="token">the token containing the entity to delete</param>
        /// <param name="password">the password</param>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = RoleAuthorization.PrivilegeAccounterManage)]
        public void ContinueDeleteUser(Guid token, string password)
        {
            var authenticationUser = new AuthenticationUser { Username = LoggedUser.Login.Trim(), Password = password.Trim() };

            authenticationUser = Authenticator.Authenticate(authenticationUser);

            var userToDelete = TokenManager.GetData<UserPoco>(token, LoggedUser);
            if (!authenticationUser.IsAuthenticated)
                throw new LocalizedException("UsersAccount_DeleteUser_BadAuthentication", new object[] { userToDelete.Fullname});
         
            Logger.GetLogger(this)?.Debug($@"User {authenticationUser.Username} is authenticated, continue remove user {userToDelete.Fullname} ({userToDelete.Login})");
                
            using (var context = DaoContext.Create(daoFactory, Transaction))
            {
                var userDao = context.Create<DaoUser>();
                var reportingDao = context.Create<DaoReporting>();
                var notificationDao = context.Create<DaoUserNotification>();

                // Delete default view from device grid list
                userToDelete = userDao.ClearDefaultDevicesListView(userToDelete.Id);
                //Delete user linked entities
                notificationDao.DeleteAllFromUser(userToDelete.Id);
                reportingDao.DeleteAllFromUser(userToDelete.Id);

                // Remove the element
                userDao.Delete(userToDelete);                
            }
        }

        /// <summary>
        /// Method ajax to check if the email is missing for a local user
        /// </summary>
        /// <returns>JSon result with the update state</returns>
        [HttpGet]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public JsonResult NeedUpdate()
        {
            var user = LoggedUser;
            if (user == null)
                return new JsonNetResult(false, Formatting.None);
            return new JsonNetResult(user.Origin == UserPoco.UserOrigin.Local && string.IsNullOrWhiteSpace(user.Email), Formatting.None);
        }

        /// <summary>
        /// Method Ajax to get a Google Authenticator QRCode
        /// </summary>
        /// <param name="id">id of the user who wants to generate a secret code</param>
        /// <param name="useCurrentUser">whether to generate a qrcode for the current user or the specified one</param>
        /// <returns>a JSON result with the QR code data</returns>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        public JsonResult GetQRCode(int? id, bool useCurrentUser = false)
        {
            var user = GetTwoFactorEnrollmentUser(id, useCurrentUser);

            try
            {
                var code = AccountManager.Generate2FACode(user);

                var encodedLocator = HttpUtility.UrlPathEncode(code.Account);
                var encodedManualKey = code.ManualEntryKey;
                var result = new
                {
                    QRCodePictureURL = $"otpauth://totp/{encodedLocator}?secret={encodedManualKey}",
                    QRCodeToken = $"{TokenManager.CreateToken(LoggedUser, user.SecretKey)}",
                    ManualEntryKey = encodedManualKey
                };

                return Json(result, JsonRequestBehavior.DenyGet);
            }
            catch (Exception ex) when (!(ex is LocalizedException))
            {
                Logger.GetLogger(this)?.Error($"Unable to retrieve or generate QRCode for two factor authentication for user {user.Login}", ex);

                throw new LocalizedException("AccountManager_2FA_QRCodeError", user.Login);
            }
        }

        private UserPoco GetTwoFactorEnrollmentUser(int? id, bool useCurrentUser)
        {
            var loggedUser = LoggedUser;

            if (loggedUser == null)
                throw new HttpException((int)HttpStatusCode.Forbidden, "A valid login session is required.");

            if (!useCurrentUser && (!id.HasValue || id.Value <= 0))
                throw new LocalizedException("Account_NoQRCode");

            var targetsLoggedUser = useCurrentUser || id == loggedUser.Id;

            if (!targetsLoggedUser)
            {
                var mustEnroll = ConfigurationManager.Is2FaRequired() && !loggedUser.TwoFAEnabled;
                var missingProvisionedSecret = loggedUser.TwoFAEnabled && string.IsNullOrWhiteSpace(loggedUser.SecretKey);
                var canManageAccounts = User.IsInRole(Constants.VisualisationRole.ACCOUNTER_MANAGE);

                if (!canManageAccounts || mustEnroll || missingProvisionedSecret)
                {
                    throw new HttpException((int)HttpStatusCode.Forbidden,
                        "Account management rights and completed authentication are required.");
                }
            }

            var user = targetsLoggedUser ? loggedUser : _daoUser.Get(id.Value);

            if (user == null)
                throw new LocalizedException("Account_UserNotFound");

            PrepareUserForTwoFactorEnrollment(user);

            return user;
        }

        private void PrepareUserForTwoFactorEnrollment(UserPoco user)
        {
            if (!user.TwoFAEnabled)
                return;

            if (!string.IsNullOrWhiteSpace(user.SecretKey))
                throw new HttpException((int)HttpStatusCode.Forbidden, "Reset two-factor authentication before requesting a setup code.");

            user.TwoFAEnabled = false;
            _daoUser.Update(user);
        }

        /// <summary>
        /// Deserialize user groups granted from json string returned by plugin create user form and update user
        /// </summary>
        private void SetUserGroupsGranted(UserPoco user, string groups)
        {
            if (groups != null)
            {
                string[] val = null;
                try
                {
                    var serializer = new JavaScriptSerializer();
                    val = serializer.Deserialize<string[]>(groups);
                }
                catch (Exception ex)
                {
                    Logger.GetLogger(this)?.Error("Error while deserializing user groups granted", ex);
                }

                if (val != null)
                {
                    user.GroupsGranted = new List<GroupManual>();
                    user.HasUnassigned = val.Contains("tvOtherAgents");
                    daoFactory.CreateDaoGroupManual(Transaction).GetGroupsGranted(val, user.GroupsGranted);
                }
            }
        }

        /// <summary>
        /// Method Ajax to create a user in the database
        /// </summary>
        /// <param name="login">the new login</param>
        /// <param name="firstname">new user firstname</param>
        /// <param name="lastname">new user lastname</param>
        /// <param name="email">new user email</param>
        /// <param name="password">new user password</param>
        /// <param name="profileId">id of the profile linked to the user</param>        
        /// <param name="tfa">whether 2 factors authentication is used (in case it is forced, it is disabled here, and will be required later via Login). Pincode is forced to false if role forces 2FA</param> 
        /// <param name="token">token to retrieve the user 2FA secret key</param>
        /// <param name="active">whether the user is enable or not</param>
        /// <param name="groups">user groups or null</param>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = RoleAuthorization.PrivilegeAccounterManage)]
        public void CreateUser(string login, string firstname, string lastname, string email, string password, int profileId, bool tfa, string token, bool active = false, string groups = null)
        {
            var authValue = DaoManagerConfiguration.GetConfig(@"authentication_mode");
            if (Enum.TryParse(authValue, true, out AuthenticationMode authMode) && authMode == AuthenticationMode.AD)
                throw new LocalizedException("UsersAccount_CreateUser_LdapEnabledError");

            if (string.IsNullOrWhiteSpace(login) || string.IsNullOrWhiteSpace(firstname) || string.IsNullOrWhiteSpace(lastname) || string.IsNullOrWhiteSpace(password) || string.IsNullOrWhiteSpace(email))
                throw new LocalizedException("UsersAccount_CreateUser_EmptyFieldError");

            password = password.Trim();

            ValidatePasswordCharacters(password);

            if(_daoUser.GetByName(login) != null)
                throw new LocalizedException("UsersAccount_CreateUser_ExistingLoginError");

            var secretKey = string.Empty;
            if (Guid.TryParse(token,out var tokenGuid))
                secretKey = TokenManager.GetData<string>(tokenGuid, LoggedUser);

            var profile = daoFactory.CreateDaoUserProfile(Transaction).Get(profileId);
            
            var user = new UserPoco { Login = @"" + login.Trim(), 
                                      Firstname = @"" + firstname.Trim(), 
                                      Lastname = @"" + lastname.Trim(), 
                                      Email = email.Trim(), CreateDate = DateTime.Now, 
                                      Password = AccountManager.HashPassword(password),
                                      Profile = profile, Roles = new List<RolePoco>(profile.Roles),
                                      IsActivate = active,
                                      Origin = UserPoco.UserOrigin.Local,
                                      TwoFAEnabled = tfa && !ConfigurationManager.Is2FaRequired(),
                                      SecretKey = secretKey
            };
            if (!user.IsSuperAdmin())
            {               
                SetUserGroupsGranted(user, groups);
            }
            else
            {
                var daoGroupManual = daoFactory.CreateDaoGroupManual(Transaction);
                user.GroupsGranted = new List<GroupManual>{daoGroupManual.GetRootGroup()};
                user.HasUnassigned = true;
            }
            try
            {
                _daoUser.SaveOrUpdate(user);

                //now try to set user notification selected -> if Notification_PolicyPassword
                var daoUserNotification = daoFactory.CreateDaoUserNotification(Transaction);
                var notification = daoFactory.CreateDaoNotification(Transaction).GetByType(TriggerType.PasswordChanged).FirstOrDefault();
                if (notification != null)
                {
                    var userNotification = new UserNotificationPoco { Notification = notification, User = user };
                    daoUserNotification.SaveOrUpdate(userNotification);
                }
            }
            catch (Exception)
            {
                Transaction.Rollback();
                throw new LocalizedException("UsersAccount_CreateUser_UnexpectedError");
            }
        }

        /// <summary>
        /// Method Ajax to save (without user creation) user informations in the database
        /// </summary>        
        /// <param name="userId">user id of the user to save</param>
        /// <param name="login">the login for user</param>
        /// <param name="firstname">the new user firstname</param>
        /// <param name="lastname">the new user lastname</param>
        /// <param name="email">the new user email</param>
        /// <param name="profileId">the new user profile id</param>        
        /// <param name="tfa">whether 2 factors authentication is used (false to disable if not forced, nothing in case it is forced or already enabled). Pincode is forced to false if role forces 2FA</param>
        /// <param name="pinCode">the user PinCode to validate 2 factors authentication enabling</param>
        /// <param name="token">token to retrieve the user 2FA secret key</param>
        /// <param name="active">whether the user account is active</param>
        /// <param name="groups">user groups or null</param>
        /// <exception cref="HttpException">Denied without role 'accounter_manage'</exception>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        [AcceptVerbs(HttpVerbs.Post)]
        [ValidateAntiForgeryToken]
        public void SaveUser(int userId, string login, string firstname, string lastname, string email, int profileId, bool tfa, string pinCode, string token, bool active = false, string groups = null)
        {
            string secretKey = null;
            if (Guid.TryParse(token, out var tokenGuid))
            {
                try
                {
                    secretKey = TokenManager.GetData<string>(tokenGuid, LoggedUser);
                }
                catch (Exception ex)
                {
                    var exLocalized = new LocalizedException("UsersAccount_SecretKeyNotFound", login);
                    Logger.GetLogger(this)?.Error(exLocalized.Message, ex);
                    throw exLocalized;
                }                
            }

            var canManageAccounts = AccountManager.IsInRole(User, Constants.VisualisationRole.ACCOUNTER_MANAGE);
            var isTargetSelf = LoggedUser.Id == userId;
            var user = canManageAccounts ? _daoUser.Get(userId) : (isTargetSelf ? LoggedUser : null);

            // Ask Pin Code before enabling 2FA
            if (user != null && !user.TwoFAEnabled && !ConfigurationManager.Is2FaRequired() && tfa)
            {
                if (!AccountManager.CheckPinCode(user, pinCode))
                    throw new LocalizedException("Account_Bad_PinCode");
            }

            if (user != null && user.TwoFAEnabled && !tfa && ConfigurationManager.Is2FaRequired())
            {
                throw new LocalizedException("Account_2FACantBeDisabled");
            }

            if (canManageAccounts)
            {
                UpdateUserSettings(user, login, firstname, lastname, email, tfa, secretKey);
                UpdateUserProfile(user, profileId);
                UpdateUserGroups(user, groups);
                UpdateUserAccountStatus(user, active);
            }
            else if (isTargetSelf)
            {
                UpdateUserSettings(user, login, firstname, lastname, email, tfa, secretKey);
            }

            _daoUser.Update(user);
        }

        private void UpdateUserSettings(UserPoco user, string login, string firstname, string lastname, string email, bool tfa, string secretKey)
        {
            if (user == null)
                throw new ArgumentNullException(nameof(user));

            if (user.Origin == UserPoco.UserOrigin.Local)
            {
                if (string.IsNullOrWhiteSpace(firstname))
                    throw new ArgumentNullException(nameof(firstname));
                if (string.IsNullOrWhiteSpace(lastname))
                    throw new ArgumentNullException(nameof(lastname));
                if (string.IsNullOrWhiteSpace(email))
                    throw new ArgumentNullException(nameof(email));

                if (!string.IsNullOrWhiteSpace(login))
                    user.Login = login.Trim();
                user.Firstname = firstname.Trim();
                user.Lastname = lastname.Trim();
                user.Email = email.Trim();
            }

            if (user.TwoFAEnabled == true && !tfa)
            {
                user.TwoFAEnabled = false;
                user.SecretKey = null;
            }
            else if (user.TwoFAEnabled == false && tfa && !ConfigurationManager.Is2FaRequired())
            {
                user.TwoFAEnabled = true;
                user.SecretKey = secretKey;
            }

        }

        private void UpdateUserProfile(UserPoco user, int profileId)
        {
            if (user == null)
                throw new ArgumentNullException(nameof(user));

            if (profileId <= 0)
                throw new ArgumentException(@"The profile ID must be greater than 0.", nameof(profileId));

            if (profileId != user.Profile.Id)
            {
                if (user.Login == "admin")
                    throw new LocalizedException("UsersAccount_ChangeAdminProfileForbidden");

                if (user == LoggedUser)
                    throw new LocalizedException("UsersAccount_ChangeOwnProfileForbidden");

                var profile = daoFactory.CreateDaoUserProfile(Transaction).Get(profileId);
                user.Profile = profile;
                user.Roles = new List<RolePoco>(profile.Roles);
            }
        }

        private void UpdateUserGroups(UserPoco user, string groups = null)
        {
            if (user == null)
                throw new ArgumentNullException(nameof(user));

            if (!user.IsSuperAdmin() && !user.IsUserBasic())
                SetUserGroupsGranted(user, groups);
            else user.GroupsGranted = null;
        }

        private void UpdateUserAccountStatus(UserPoco user, bool active)
        {
            if (user == null)
                throw new ArgumentNullException(nameof(user));

            user.IsActivate = active;
        }

        /// <summary>
        /// Method Ajax to save user password change in the database.
        /// </summary>        
        /// <param name="userId">user id of the user to change password</param>
        /// <param name="password">the new password of the user</param>
        /// <exception cref="HttpException">Denied without role 'accounter_manage'</exception>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public void ChangePassword(int userId, string password)
        {
            if (string.IsNullOrWhiteSpace(password))
                throw new ArgumentNullException(nameof(password));

            UserPoco user = null;
            if (AccountManager.IsInRole(User, Constants.VisualisationRole.ACCOUNTER_MANAGE))
            {
                user = _daoUser.Get(userId);
            }
            else if (LoggedUser.Id == userId)
            {
                user = LoggedUser;
            }
            if (!ChangePassword(user, password))
                throw new LocalizedException("ChangePassword_Unauthorized");
        }

        private bool ChangePassword(UserPoco user, string password)
        {
            if (user == null)
                throw new ArgumentNullException(nameof(user));

            if (string.IsNullOrWhiteSpace(password))
                throw new ArgumentNullException(nameof(password));

            password = password.Trim();

            ValidatePasswordCharacters(password);

            user.Password = AccountManager.HashPassword(password);

            _daoUser.Update(user);

            return true;
        }

        private static readonly System.Text.RegularExpressions.Regex AuthorizedPasswordCharsRegex = new System.Text.RegularExpressions.Regex(
            @"^[a-zA-Z0-9" + AuthorizedSpecialCharsRegex + "]*$", System.Text.RegularExpressions.RegexOptions.None, TimeSpan.FromSeconds(1));

        private static void ValidatePasswordCharacters(string password)
        {
            if (!AuthorizedPasswordCharsRegex.IsMatch(password))
                throw new LocalizedException("ChangePassword_InvalidChars");
        }

        #endregion

        #endregion

        #region Prividge on action

        protected override bool IsAnonymousAllowedAction(ActionDescriptor action)
        {
            return action.ControllerDescriptor.ControllerType == GetType() &&
                   action.ActionName == LoginActionName;
        }
        #endregion Prividge on action

        #region Authorized password special chars.
        // IMPORTANT :
        // All new special chars must have their escaped version added into az_clientmanager.User.Edit.js if they need to be inserted into a regex

        private const string AuthorizedSpecialChars = "&(-_)=$\\\\*<,;:!+%?\\./>~#{[\\^@\\]}"; // Add new allowed char so that it reaches the UI
        private const string AuthorizedSpecialCharsRegex = "&(-_)=$\\\\*<,;:!+%?\\.\\/>~#{[\\^@\\]}"; // May be used inside a regex
        #endregion Authorized password special chars.
    }
}
