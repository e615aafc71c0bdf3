/*
 * Provides static helpers used across the web manager. They copy task commands from templates,
 * decide how far a user's granted groups cover a group or grantable item, and walk group parent
 * chains for access and membership checks. They also judge agent liveness from the last pulse,
 * classify why an agent's identity hash changed, and decide whether that counts as a conflict.
 * Others convert strings to typed values, build property-path expressions, and render trigger
 * results and command messages as localized HTML. Two flags read once from app settings in the
 * static constructor steer AgentConflictResolver, and the grant overloads funnel into the
 * group-list IsGranted.
 */
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Common.Domain.WebManager;
using Miletia.Manager.Common.Domain.Groups;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Mail;
using System.Reflection;
using System.Security.Cryptography;
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.DeviceSecurity;
using Miletia.Common.Monitoring.Triggers;
using Miletia.Common.Utils;
using Miletia.Manager.Common.Domain.Config;
using System.Text;
using System.Threading.Tasks;
using Miletia.Manager.Common.Domain.Common;

namespace Miletia.Manager.Common.Utils
{
    /// <summary>
    /// Classe statique mettant à disposition les méthodes utiles à la web manager.
    /// </summary>
    public static class ManagerCommon
    {
        /// <summary>
        /// Nom d'utilisateur admin
        /// </summary>
        public const string USER_ADMIN = "admin";
        /// <summary>
        /// Mot de passe par défaut du compte admin sera admin à l'installation.
        /// Utiliser uniquement pour l'E2E testt de la RC lorsque le param false
        /// </summary>
        public const string USER_PASSWORD = "admin";
        /// <summary>
        /// Profile superadmin.
        /// </summary>
        public const string PROFILE_ADMIN = "superadmin";
        /// <summary>
        /// Basic profil id.
        /// </summary>
        public const string PROFILE_BASIC = "c1568b8c-ed8a-427b-93a5-6616607754ec";
        /// <summary>
        /// Licence using by Basic profile.
        /// </summary>
        public const string BASIC_LICENCEKEY = "9999999999";
        /// <summary>
        /// groupe by defaut
        /// </summary>
        public const string ROOT_GROUP = "4a7645c6-e766-4390-90b8-e0d107ea2155";

        /// <summary>
        /// Backing fields for the two conflict-handling flags; the static constructor fills them
        /// from app settings and the internal setters can change them later at run time.
        /// </summary>
        private static bool _resolveConflictsWithHostname;
        private static bool _enforceGeneralize;

        /// <summary>
        /// Determine si les conflit sur les macs doivent être résolu en prenant en compte le hostname.
        /// !!! Ne peut être true que quand EnforceGeneralize est true
        /// </summary>
        public static bool ResolveConflictsWithHostname
        {
            get
            {
                return _resolveConflictsWithHostname;
            }
            internal set
            {
                // Each change is echoed to the console, while the constructor writes the field
                // directly and so logs nothing at start-up.
                Console.WriteLine($"Set ResolveConflictsWithHostname to {value}");
                _resolveConflictsWithHostname = value;
            }
        }

        public static bool EnforceGeneralize
        {
            get
            {
                return _enforceGeneralize;
            }
            // Unlike ResolveConflictsWithHostname, this setter writes the field silently.
            internal set
            {
                _enforceGeneralize = value;
            }
        }

        static ManagerCommon()
        {
            // Runs once before first use of the class, so later edits to the config file are not
            // seen until the process restarts.
            var resolveConflictsWithHostnameValue = ConfigurationManager.AppSettings["ResolveConflictsWithHostname"];

            // A missing, blank or unparsable value gives false; bool.TryParse is case-insensitive,
            // so "True" and "true" both enable the flag, while "yes" or "1" leave it off.
            _resolveConflictsWithHostname = !string.IsNullOrWhiteSpace(resolveConflictsWithHostnameValue) && bool.TryParse(resolveConflictsWithHostnameValue, out var tempResolveConflictsWithHostname) && tempResolveConflictsWithHostname;

            var enforceGeneralizeValue = ConfigurationManager.AppSettings["EnforceGeneralize"];
            // Same rule as above: only a value that parses as true turns EnforceGeneralize on,
            // everything else leaves it false.
            _enforceGeneralize = !string.IsNullOrWhiteSpace(enforceGeneralizeValue) &&
                                 bool.TryParse(enforceGeneralizeValue, out var enforceGeneralize) && enforceGeneralize;
        }

        /// <summary>
        /// Charge le source des commands dans la target.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="target"></param>
        public static void LoadCommands(TaskPoco source, TaskPoco target)
        {
            // Does nothing unless both tasks and both command lists exist; the target list is
            // emptied first, so any commands it already held are replaced, not merged.
            if (source != null && source.Commands != null && target != null && target.Commands != null)
            {
                //on nettoie la liste precedente
                target.Commands.Clear();
                // Each copy gets one fresh Guid, written both into the cloned command's WebGuid
                // and into the new CommandPoco's Guid, so the two ids stay equal and differ from
                // the source's; CommandType records the clone's runtime type name and Task points
                // back at the target.
                foreach (var command in source.Commands)
                {
                    //on génere un nouvel id
                    Guid newCommandGuid = Guid.NewGuid();
                    //on clone la commande
                    var commandClone = Miletia.Common.Utils.Utils.Clone(command.BinaryCommand);
                    //on met à jour le chps webguid
                    commandClone.WebGuid = newCommandGuid;

                    //on contruit une Poco avec cet objet
                    CommandPoco commandPoco = new CommandPoco
                    {
                        Guid = newCommandGuid,
                        BinaryCommand = commandClone,
                        CommandType = commandClone.GetType().ToString(),
                        Task = target
                    };
                    //on ajoute à la liste
                    target.Commands.Add(commandPoco);
                }

            }
        }

        /// <summary>
        /// Récupère la valeur correspondant a champ dans un objet dont le type est T
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj"></param>
        /// <param name="property"></param>
        /// <returns></returns>
        public static object GetPropertyValue<T>(this T obj, string property)
        {
            // Looks the property up on the runtime type of obj, not on T, so properties of a
            // derived class are found; an unknown name gives null instead of throwing, but a null
            // obj throws on GetType.
            return obj.GetType().GetProperty(property)?.GetValue(obj, null);
        }
        
        /// <summary>
        /// Crée une Task a partir d'un template.
        /// </summary>
        /// <param name="template"></param>
        /// <returns></returns>
        public static TaskPoco GetTaskFromTemplate(this TemplatePoco template)
        {
            // The template is used directly as the command source of LoadCommands, which copies
            // only when task.Commands is already non-null, so whether commands arrive depends on
            // TaskPoco initialising that list.
            var task = new TaskPoco();
            task.Name = template.Name;
            task.TemplateSource = template;
            LoadCommands(template, task);
            return task;
        }

        /// <summary>
        /// Récupère les datas dans l'assembly en cours.
        /// <seealso cref="https://stackoverflow.com/questions/2164545/retrieving-custom-attribute-information-from-an-already-loaded-assembly-in-net"/>
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="assembly"></param>
        /// <param name="inherit"></param>
        /// <returns></returns>
        public static T GetCustomAttribute<T>(this System.Reflection.Assembly assembly, bool inherit = false) where T : Attribute
        {
            // Returns the first attribute of type T found on the assembly, or null when there is
            // none.
            return assembly.GetCustomAttributes(typeof(T), inherit).OfType<T>().FirstOrDefault();
        }

        /// <summary>
        /// Determine si l'agent à envoyé sont statut dans le delais
        /// temps du dernier pulse + delais + delayPulse*10/100 + 10 secondes
        /// inférieur à DateTime.Now
        /// </summary>
        /// <param name="lastPulse">dernier date pulse</param>
        /// <param name="pulseDelay">delayPulse en secondes</param>
        /// <param name="agentVersion"></param>
        /// <returns></returns>
        public static bool IsAgentOnline(DateTime lastPulse, int pulseDelay, string agentVersion)
        {
            // Starts from offline; a null or empty agentVersion always yields false, whatever the
            // pulse time.
            bool isOnline = false;

            if (!string.IsNullOrEmpty(agentVersion))
            {
                Version version = null;

                if (Version.TryParse(agentVersion, out version) &&
                    version != null &&
                    version.CompareTo(new Version(2, 6, 1, 0)) >= 0)
                {
                    // Integer arithmetic: pulseDelay 60 gives 60 + 6 + 10 = 76 seconds, pulseDelay
                    // 15 gives 15 + 1 + 10 = 26, since 150 / 100 truncates to 1. Compared with
                    // DateTime.Now, so lastPulse is expected in local time.
                    isOnline = DateTime.Now < lastPulse.Add(new TimeSpan(0, 0, pulseDelay + ((pulseDelay * 10) / 100) + 10));
                }
                else
                {
                    // Older agents only get a fixed 10 seconds of slack: pulseDelay 60 means
                    // offline once 70 seconds have passed since the last pulse.
                    isOnline = DateTime.Now < lastPulse.Add(new TimeSpan(0, 0, pulseDelay + 10));
                }
            }

            return isOnline;
        }
        
        /// <summary>
        /// Returns groupManual if user is granted (or partially granted) to view groupManual
        /// </summary>
        /// <param name="user">user</param>
        /// <param name="group">group to test</param>
        /// <returns>groupManual</returns>
        public static GroupManual IfGrantedKeepGroup(this UserPoco user, GroupManual group)
        {
            // Returns the group only for full access (1); partial access (0), no access (-1) or a
            // null group all give null.
            var isGranted = -1;

            if (group != null)
            {
                isGranted = user.IsGranted(group);
            }

            return (isGranted == 1) ? group : null;
        }

        /// <summary>
        /// Is <see cref="IGrantable"/> group granted ?
        /// </summary>
        /// <param name="user">user</param>
        /// <param name="grantable">thing to grant</param>
        /// <returns>-1 : no, 0 : partially, 1 : totally</returns>
        public static int IsGranted(this UserPoco user, IGrantable grantable, bool hasPartialRightIfUserGroupIsChildOfGrantableGroup = true)
        {
            // A null grantable is reported as no access (-1); otherwise the item's GroupsGranted
            // set is evaluated through the group-list IsGranted.
            int granted = -1;

            if (grantable != null)
            {
                granted = user.IsGranted(grantable.GroupsGranted, hasPartialRightIfUserGroupIsChildOfGrantableGroup);
            }

            return granted;
        }

        /// <summary>
        /// Does user have partial rights or full rights to group ?
        /// </summary>
        /// <param name="user">User concerned.</param>
        /// <param name="group">group that needs to be checked.</param>
        /// <param name="hasPartialRightIfUserGroupIsChildOfGrantableGroup"></param>
        /// <returns>-1 : no, 0 : partially, 1 : totally</returns>
        public static int IsGranted(this UserPoco user, GroupManual group, bool hasPartialRightIfUserGroupIsChildOfGrantableGroup = true)
        {
            // Wraps the single group in a one-item list; a null group becomes a list holding null,
            // which the list overload never counts, so only superadmins or root-group holders get
            // anything but -1 for it.
            return user.IsGranted(new List<GroupManual>() { group }, hasPartialRightIfUserGroupIsChildOfGrantableGroup);
        }

        /// <summary>
        /// Convert an <see cref="IGrantable"/> list to a string with an separator
        /// </summary>
        /// <param name="grantable">Grantable</param>
        /// <param name="separator">separator</param>
        public static string ConvertGroupsGrantedListToString(this IGrantable grantable, char separator)
        {
            // Joins the Ids of the granted groups with the separator, e.g. Ids 3 and 7 with '-'
            // give "3-7"; getGroupsGrantedArray splits such a string on '-'.
            return string.Join(char.ConvertFromUtf32(separator), grantable.GroupsGranted.Select(x => x.Id));
        }

        /// <summary>
        /// Verifie si l'utilisateur est admin ou a pas les droit sur tous les groupe
        /// </summary>
        /// <param name="user">user</param>
        /// <returns></returns>
        public static bool IsNotSuperAdminAndNotAllGroupAssigned(this UserPoco user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }

            // True only for users who are neither superadmin nor holders of the root group; most
            // group filters below use this as their entry test.
            return !user.IsSuperAdmin() && !user.hasAllGroupRights();
        }

        /// <summary>
        /// Does <see cref="UserPoco"/> is an admin ?
        /// </summary>
        /// <param name="user"><see cref="UserPoco"/></param>
        public static bool IsSuperAdmin(this UserPoco user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }

            // Superadmin is decided solely by an exact, case-sensitive match of the profile name
            // against PROFILE_ADMIN; a user without a profile is not superadmin.
            return user.Profile != null && user.Profile.Name == PROFILE_ADMIN;
        }



        /// <summary>
        /// Check if user can see all devices ( even if not assigned to a group )
        /// </summary>
        /// <param name="user">user</param>
        /// <returns></returns>
        public static bool CanSeeAllDevicesIncludingNotAssigned(this UserPoco user)
        {
            // Superadmins always qualify; other users need both the root group and the
            // HasUnassigned flag. A null user throws through IsSuperAdmin.
            return user.IsSuperAdmin() || (user.hasAllGroupRights() && user.HasUnassigned);
        }

        /// <summary>
        /// Check if user is profile is basic or not
        /// </summary>
        /// <param name="user">user</param>
        /// <returns></returns>
        public static bool IsUserBasic(this UserPoco user)
        {
            // Unlike the checks around it, a null user or profile simply returns false instead of
            // throwing; the profile name is compared with PROFILE_BASIC.
            return user != null && user.Profile != null && user.Profile.Name == PROFILE_BASIC;
        }

        /// <summary>
        /// Check if user has all group ( root group )
        /// </summary>
        /// <param name="user">user</param>
        /// <returns></returns>
        public static bool hasAllGroupRights(this UserPoco user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }

            var groupsGranted = user.GroupsGranted;
            if (groupsGranted == null)
            {
                return false;
            }

            // The root group is recognised by its Name being ROOT_GROUP, not by Id, so this
            // matches how IsGranted and IsAllGroups detect it.
            return groupsGranted.Any(x => x.Name == ROOT_GROUP);
        }

        /// <summary>
        /// Vérifie si l'utilisateur fait parti des groupes qu'il peut voir.
        /// </summary>
        /// <param name="groupGranted"></param>
        /// <param name="user"></param>
        /// <param name="rootGroup"></param>
        /// <returns></returns>
        public static string[] getGroupsGrantedArray(this string groupGranted, UserPoco user, GroupManual rootGroup)
        {
            // Splits a '-' joined id string; for restricted users the root group's id is dropped,
            // e.g. "1-4-9" with root Id 1 gives ["4","9"]. rootGroup is only read in that case,
            // but must then be non-null.
            var groupGrantedTab = groupGranted.Split('-');
            if (user.IsNotSuperAdminAndNotAllGroupAssigned()) {
                groupGrantedTab = groupGrantedTab.Where(x => x != rootGroup.Id.ToString()).ToArray();
            }
            return groupGrantedTab;
        }

        /// <summary>
        /// Merge of multiple topic
        /// </summary>
        /// <param name="user"></param>
        /// <param name="groups"></param>
        /// <param name="hasPartialRightIfUserGroupIsChildOfGrantableGroup"></param>
        public static int IsGranted(this UserPoco user, IList<GroupManual> groups, bool hasPartialRightIfUserGroupIsChildOfGrantableGroup = true)
        {
            // Core grant rule: superadmins and root-group holders get 1 for any input, even null
            // or empty. Other users get -1 unless some checked group matches; an empty list or a
            // user without granted groups stays -1.
            var granted = -1;

            if (user.IsNotSuperAdminAndNotAllGroupAssigned()) 
            {
                // A list holding only the root group gives restricted users partial access (0)
                // straight away, so they can see the top of the tree without owning all of it.
                if (groups != null && groups.Count == 1)
                {
                    //Exception - superadmin determine all groups
                    if (groups.FirstOrDefault(x => x != null && x.Name == ROOT_GROUP) != null)
                    {
                        granted = 0;
                        return granted;
                    }
                }

                //User grant
                if (user != null && user.GroupsGranted != null && 
                    user.GroupsGranted.Count > 0 && groups != null && 
                    groups.Count > 0)
                {
                    int grantedCount = 0;
                    // Full access means every listed group is held directly or through
                    // x.GroupIsParentOf(group); the partial-only branch uses the reverse call,
                    // group.GroupIsParentOf(x), and never raises grantedCount.
                    foreach (var group in groups)
                    {
                        // Null entries are skipped but still counted in groups.Count, so a list
                        // containing null can never reach full access.
                        if (group != null)
                        {
                            if (user.GroupsGranted.Any(x => x.Id == group.Id || x.GroupIsParentOf(group)))
                            {
                                //Grant
                                granted = 0;
                                grantedCount++;
                            }
                            else if (hasPartialRightIfUserGroupIsChildOfGrantableGroup && user.GroupsGranted.Any(x => group.GroupIsParentOf(x)))
                            {
                                //Grant
                                granted = 0;
                            }     
                        }
                    }

                    // Example: user holds A only, groups are [A, B] with no parent link between A
                    // and B, so grantedCount is 1 of 2 and the result stays 0.
                    if (grantedCount == groups.Count)
                    {
                        granted = 1;
                    }
                }
            }
            else
            {
                granted = 1;
            }
            
            return granted;
        }

        /// <summary>
        /// Returns toplevel groups from user (parent group of all granted groups).
        /// </summary>
        /// <param name="user">User</param>
        /// <returns>toplevel groups</returns>
        public static IList<int> GetTopLevelGroups(this UserPoco user)
        {
            // Maps each granted group to its top-level group's Id and removes duplicates, so two
            // groups under the same top give one entry; a null GroupsGranted throws.
            return user.GroupsGranted.Select(x => x.GetTopLevelGroup().Id).Distinct().ToList();
        }

        public static bool IsGranted(this IList<GroupManual> groups, GroupManual group, GroupManual groupToMoved = null)
        {
            // Plain list check without user context: false for a null or empty list or a null
            // group.
            var isGranted = false;

            if (groups != null && groups.Count > 0 && group != null)
            {
                // A list entry grants access when it has the group's Id, is the root group, is
                // parent via GroupIsParentOf, or, during a move, is groupToMoved itself or one of
                // its direct Childs; deeper descendants of groupToMoved are not looked at.
                isGranted = groups.Any(x => x.Id == group.Id || (groupToMoved != null && (x.Id == groupToMoved.Id || groupToMoved.Childs.Any(y => y.Id == x.Id))) || x.Name == ROOT_GROUP || x.GroupIsParentOf(group));
            }

            return isGranted;
        }

        public static bool IsAllGroups(this IList<GroupManual> groups)
        {
            // True only when the list has exactly one element and it is the root group; a list
            // with the root group plus others returns false, and a null list throws.
            if (groups.Count == 1)
            {
                var group = groups.FirstOrDefault(x => x.Name == ROOT_GROUP);
                if (group != null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// With root group,  return all grantable groups with no subgroups and no parentgroups
        /// </summary>
        /// <param name="groups">groups</param>
        /// <param name="user">user</param>
        /// <returns>specific group list</returns>
        public static IList<GroupManual> GetGrantedGroups(this IList<GroupManual> groups, UserPoco user)
        {
            if (groups == null)
            {
                throw new ArgumentNullException("groups");
            }

            if (user == null)
            {
                throw new ArgumentNullException("user");
            }

            // Null entries are removed first, so every path below works on non-null groups only.
            IList<GroupManual> newGroups = new List<GroupManual>();
            groups = groups.Where(x => x != null).ToList();

            // Superadmins and root-group holders get the filtered list back unchanged.
            if (!user.IsNotSuperAdminAndNotAllGroupAssigned())
            {
                newGroups = groups;
            }
            else
            {
                // A restricted user asking for exactly the root group also gets it back unchanged,
                // mirroring the partial access IsGranted gives in that case.
                if (groups.IsAllGroups())
                {
                    newGroups = groups;
                }
                else if (user.GroupsGranted != null &&
                         user.GroupsGranted.Count > 0 &&
                         groups.Count > 0)
                {
                    // First pass keeps requested groups the user holds directly or through one of
                    // its granted groups being parent of them.
                    foreach (var group in groups)
                    {
                        // Contains uses GroupManual's equality, so it prevents adding the same
                        // instance twice across both passes.
                        if (!newGroups.Contains(group) && user.GroupsGranted.Any(x => x.Id == group.Id || x.GroupIsParentOf(group)))
                        {
                            newGroups.Add(group);
                        }
                    }

                    // Second pass adds the user's own granted groups that sit inside a requested
                    // group. Example: requested [P], user granted [C]; the first pass skips P, and
                    // if P.GroupIsParentOf(C) holds, C is added, giving [C]. Results may therefore
                    // contain groups not in the input.
                    foreach (var group in user.GroupsGranted)
                    {
                        if (!newGroups.Contains(group) &&
                            groups.Any(x => x.Id == group.Id || x.GroupIsParentOf(group)))
                        {
                            //Grant
                            newGroups.Add(group);
                        }
                    }
                }
            }

            return newGroups;
        }

        /// <summary>
        /// Check if the <see cref="GroupManual"/> is used by a monitoring or auto policy group manual.
        /// </summary>
        /// <param name="monitoringOrAutoPolicyGroupManuals">List of <see cref="GroupManual"/> allowed</param>
        /// <param name="groupManual"><see cref="GroupManual"/> to check</param>
        /// <returns>True if used, False if not</returns>
        public static bool GroupIsUsed(IList<GroupManual> monitoringOrAutoPolicyGroupManuals, GroupManual groupManual)
        {
            // False when either argument is null; otherwise true on the first listed group that
            // has the same Id or lies below groupManual per GroupIsParentOf, and the loop stops
            // there.
            var isUsed = false;
            if (monitoringOrAutoPolicyGroupManuals != null && groupManual != null)
            {
                foreach (var group in monitoringOrAutoPolicyGroupManuals)
                {
                    if (group.Id == groupManual.Id || groupManual.GroupIsParentOf(group))
                    {
                        isUsed = true;
                        break;
                    }
                }
            }

            return isUsed;
        }

        public static bool IsEnumerable(this Type type)
        {
            var isEnumerable = false;
            // Only generic types can qualify, so arrays and string return false; List<int> returns
            // true because its generic definition implements IEnumerable`1, matched by interface
            // name.
            if (type.IsGenericType)
            {
                var genericType = type.GetGenericTypeDefinition();
                if (genericType != null)
                {
                    isEnumerable = (genericType.GetInterface(typeof(IEnumerable<>).Name) != null);
                }
            }
            return isEnumerable;
        }

        /// <summary>
        /// Try to return expression for a Type
        /// </summary>
        /// <param name="root"></param>
        /// <param name="property"></param>
        /// <param name="outValue"></param>
        /// <returns></returns>
        public static bool TryGetExpression(Type root, string property, out object outValue)
        {
            // Builds a member-access expression for a dotted path, returning true with the
            // Expression in outValue, or false with the caught exception there, e.g. for an
            // unknown property or a null path.
            bool result = true;

            Expression propertyToFilterExpression = null;
            string parameter = "o";
            // The parameter name starts as "o" and afterwards takes the previous segment's name;
            // it only labels the parameter expressions created below.
            Type currentType = null;

            try
            {
                string[] split = property.Split('.');
                for (int i = 0; i < split.Length; i++)
                {
                    string propertySegment = split[i];
                    currentType = propertyToFilterExpression == null ? root : propertyToFilterExpression.Type;

                    // The first segment and the second-to-last segment start from a new parameter
                    // of the current type instead of chaining. For "A.B" the result is o.A.B; for
                    // "A.B.C", segment B starts again from a parameter named "A" of A's type,
                    // giving A.B.C rooted there.
                    if ((i == split.Length - 2) || i == 0)
                    {
                        propertyToFilterExpression = Expression.Property(Expression.Parameter(currentType, parameter), propertySegment);
                        // For a generic enumerable inside a longer path, element 0 is taken
                        // through the non-generic IList indexer and converted to the element type.
                        if (propertyToFilterExpression.Type.IsEnumerable() && split.Length != 1)
                        {
                            Type listType = typeof(System.Collections.IList);
                            // The index 0 is a constant in the tree, so an empty list only fails
                            // when the built expression is run, not while it is being built.
                            MethodCallExpression firstItemExpression = Expression.Call((Expression.Convert(propertyToFilterExpression, listType)), listType.GetMethod("get_Item"), Expression.Constant(0));
                            Type elementType = (propertyToFilterExpression.Type.GetGenericArguments())[0];
                            propertyToFilterExpression = Expression.Convert(firstItemExpression, elementType);
                        }
                    }
                    else if (propertyToFilterExpression != null)
                    {
                        // Middle and last segments extend the chain; GetProperty failures here
                        // throw and are turned into a false result.
                        propertyToFilterExpression = Expression.Property(propertyToFilterExpression, propertySegment);
                    }

                    parameter = propertySegment;
                }
                outValue = propertyToFilterExpression;
            }
            catch (Exception ex)
            {
                result = false;
                outValue = ex;
            }

            return result;
        }

        /// <summary>
        /// Try to cast value to propertyType
        /// </summary>
        public static bool TryCast(Type propertyType, object value, out object outValue, CultureInfo culture = null)
        {
            // Converts value to propertyType; on failure it returns false and puts the caught
            // exception in outValue instead of the converted value.
            var castable = true;

            try
            {
                bool isNullable = false;
                // Nullable<T> is unwrapped so the branches below work on T; isNullable remembers
                // it so a null input is not replaced by default(T).
                if (propertyType.IsGenericType && propertyType.GetGenericTypeDefinition() == typeof(Nullable<>))
                {
                    propertyType = propertyType.GetGenericArguments()[0];
                    isNullable = true;
                }

                // With no culture given, dates are parsed with the invariant culture.
                if (culture == null) culture = CultureInfo.InvariantCulture;
                // For any non-string target an empty string becomes null; other values go on as given.
                if (propertyType != typeof(string) && (value as string) == string.Empty) value = null;

                if (value == null && propertyType == typeof(DateTime))
                {
                    value = string.Empty;
                }

                // A null for a non-nullable value type yields its default, e.g. 0 for int or false
                // for bool, instead of failing.
                if (value == null && propertyType.IsValueType && !isNullable)
                {
                    // Enum names are matched case-insensitively, and Enum.Parse also accepts
                    // numeric strings such as "2".
                    outValue = Activator.CreateInstance(propertyType);
                }
                else if (value != null && propertyType.IsEnum)
                {
                    // Exception : string type and namespace
                    outValue = Enum.Parse(propertyType, value.ToString(), true);
                }
                else if (value is string && propertyType == typeof(Guid))
                {
                    // Guid.Parse throws on a badly formed string, which turns into a false result.
                    outValue = Guid.Parse(value as string);
                }
                else if (value is string && propertyType == typeof(TimeSpan))
                {
                    string valueString = value as string;
                    // Unit form: parts must come in the order d, h, mn, s, each number before its
                    // letter. "1d 2h 30mn 15s" gives 1 day, "2h 30mn 15s" gives 2 hours, "30mn
                    // 15s" gives 30 minutes, "15s" gives 15 seconds.
                    if (valueString.Contains("d") || valueString.Contains("h") || valueString.Contains("mn") || valueString.Contains("s"))
                    {
                        int days = 0, hours = 0, minutes = 0, seconds = 0;
                        if (valueString.Contains("d"))
                        {
                            days = int.Parse(valueString.Substring(0, valueString.IndexOf('d')));
                            valueString = valueString.Remove(0, valueString.IndexOf('d') + 1).Trim();
                        }
                        if (valueString.Contains("h"))
                        {
                            hours = int.Parse(valueString.Substring(0, valueString.IndexOf('h')));
                            valueString = valueString.Remove(0, valueString.IndexOf('h') + 1).Trim();
                        }
                        if (valueString.Contains("mn"))
                        {
                            minutes = int.Parse(valueString.Substring(0, valueString.IndexOf('m')));
                            // The minutes number ends at the 'm' but two characters are removed,
                            // skipping the whole "mn" suffix.
                            valueString = valueString.Remove(0, valueString.IndexOf('m') + 2).Trim();
                        }
                        if (valueString.Contains("s"))
                        {
                            seconds = int.Parse(valueString.Substring(0, valueString.IndexOf('s')));
                        }
                        outValue = new TimeSpan(days, hours, minutes, seconds);
                    }
                    else
                    {
                        // A plain number is read as milliseconds, so "5" gives 5 ms.
                        long valueLong = long.Parse(valueString);
                        outValue = new TimeSpan(valueLong * TimeSpan.TicksPerMillisecond);
                    }
                }
                else if (value is string && propertyType == typeof(DateTime))
                {
                    // Parsed with the given or invariant culture; a result equal to
                    // DateTime.MinValue is swapped for the current local time.
                    DateTime time = DateTime.Parse(value as string, culture);
                    if (time == DateTime.MinValue)
                    {
                        time = DateTime.Now;
                    }
                    outValue = time;
                }
                else
                {
                    Type valueType = value != null ? value.GetType() : typeof(Object);
                    // Looks for a public static Parse taking exactly the value's runtime type,
                    // e.g. int.Parse(string) for a string value; that one-argument form uses the
                    // current culture, not the culture parameter.
                    var parseMethod = propertyType.GetMethod("Parse", BindingFlags.Public | BindingFlags.Static, null, new Type[] { valueType }, null);
                    if (parseMethod != null)
                    {
                        outValue = parseMethod.Invoke(null, new object[] { value });
                    }
                    else
                    {
                        // Without such a Parse, Convert.ChangeType does the conversion, e.g. a
                        // long 5 to int gives 5.
                        outValue = Convert.ChangeType(value, propertyType);
                    }
                }
            }
            catch (Exception ex)
            {
                outValue = ex;
                castable = false;
            }

            return castable;
        }

        private static string GetOperatorExpression(OperatorTrigger operatorTrigger)
        {
            // Builds a localized phrase: "is", the translated operator, then a connector chosen
            // per operator group ("to", "than" or "from"). Finds and NotFinds use only the
            // operator text, and any other operator yields an empty string.
            string operatorExpression = string.Empty;

            switch (operatorTrigger)
            {
                case OperatorTrigger.Equals:
                    operatorExpression = $"{Localization.Instance["Common_Is"]} {ConditionTrigger.GetTranslationFromOperator(operatorTrigger)} {Localization.Instance["Common_To"]}";
                    break;
                case OperatorTrigger.Upper:
                case OperatorTrigger.Under:
                case OperatorTrigger.UpperEquals:
                case OperatorTrigger.UnderEquals:
                    operatorExpression = $"{Localization.Instance["Common_Is"]} {ConditionTrigger.GetTranslationFromOperator(operatorTrigger)} {Localization.Instance["Common_Than"]}";
                    break;
                case OperatorTrigger.StringContains:
                    operatorExpression = $"{Localization.Instance["Common_Is"]} {ConditionTrigger.GetTranslationFromOperator(operatorTrigger)} {Localization.Instance["Common_From"]}";
                    break;
                case OperatorTrigger.NotFinds:
                case OperatorTrigger.Finds:
                    operatorExpression = ConditionTrigger.GetTranslationFromOperator(operatorTrigger);
                    break;
            }

            return operatorExpression;
        }

        /// <summary>
        /// Format trigger return value
        /// </summary>
        /// <param name="triggerProperty"></param>
        /// <param name="value"></param>
        /// <param name="operatorTrigger"></param>
        /// <param name="formatValueOnly"></param>
        /// <returns></returns>
        public static string FormatConditionTriggerResult(string triggerProperty, object value, OperatorTrigger operatorTrigger, bool formatValueOnly = false)
        {
            string result = null;
            // With formatValueOnly the operator phrase is left out, so the numeric cases give just
            // the bold value.
            string operatorExpression = formatValueOnly ? string.Empty : GetOperatorExpression(operatorTrigger);

            // Returns an HTML fragment for known trigger property keys and an empty string for
            // unknown keys; raw values are HTML-encoded, localized texts are inserted as they are.
            switch (triggerProperty)
            {
                case "sys.log.event":
                    {
                        var sb = new StringBuilder();
                        //value = Id + (si pas null)(" - " + source) + (si pas null)(" - " + itemtype (error, warning)) + (si pas null)(" - "+eventtype(error,critical,warning,info,success,debug,verbose))
                        // soit id|source|error|error
                        string[] values = value.ToString().Split('|');
                        // The value must be non-null here, since value.ToString() is called. Only
                        // exactly four '|' separated fields produce text; any other count gives an
                        // empty string. "12|App||" gives the event id 12 and source App, skipping
                        // log and level.
                        if (values.Length == 4)
                        {
                            //EventId
                            var eventId = values[0];
                            sb.AppendFormat("{0} <b>{1}</b>", Localization.Instance["Monitoring_cdt_eventId"], WebUtility.HtmlEncode(eventId));
                            //Source
                            var valueSource = values[1];
                            if (!string.IsNullOrWhiteSpace(valueSource))
                            {
                                sb.Append(" - ");
                                sb.AppendFormat("{0} <b>{1}</b>", Localization.Instance["Monitoring_cdt_eventSrc"], WebUtility.HtmlEncode(valueSource));
                            }
                            //Event Log
                            if (!string.IsNullOrWhiteSpace(values[2]))
                            {
                                sb.Append(" - ");
                                // The localization key is built from the raw field, so a log field
                                // "Error" looks up "Monitoring_cdt_eventError"; the translated
                                // text is encoded before output.
                                var logName = Localization.Instance["Monitoring_cdt_event" + values[2]];
                                sb.AppendFormat("{0} <b>{1}</b>", Localization.Instance["Monitoring_cdt_eventLog"], WebUtility.HtmlEncode(logName));
                            }
                            //EventLvl
                            if (!string.IsNullOrWhiteSpace(values[3]))
                            {
                                sb.Append(" - ");
                                var levelName = Localization.Instance["Common_" + values[3]];
                                sb.AppendFormat("{0} <b>{1}</b>", Localization.Instance["Monitoring_cdt_eventLvl"], WebUtility.HtmlEncode(levelName));
                            }
                        }

                        result = sb.ToString();
                        break;
                    }
                case "sys.regexist":
                case "file.exist":
                    // bool.Parse accepts only "true" or "false" in any case; anything else throws
                    // out of this method.
                    result = bool.Parse(value.ToString()) ? Localization.Instance["Common_Exist"] : Localization.Instance["Common_Unexist"];
                    break;
                case "sys.proc.exited":
                case "sys.serv.started":
                    // Both keys share one mapping: true renders the started phrase, false the
                    // not-started phrase.
                    result = bool.Parse(value.ToString())
                        ? $"{Localization.Instance["Monitoring_trigger_is"]} <b>{Localization.Instance["Monitoring_trigger_started"]}</b>"
                        : $"{Localization.Instance["Monitoring_trigger_not_is"]} <b>{Localization.Instance["Monitoring_trigger_notstarted"]}</b>";
                    break;
                case "sys.gen.result": //pour le result generic : garde le comportement précédant
                case "sys.partition.freespace":
                case "file.size":
                case "writefilter.cachesize.current":
                case "perfcpu":
                case "perfram":
                case "sys.reg.value":
                case "sys.temperature":
                case "sys.diskdrive.health":
                    // A null value renders as empty bold tags, because HtmlEncode of null gives
                    // null and interpolation turns that into an empty string.
                    result = $"{operatorExpression} <b>{WebUtility.HtmlEncode(value?.ToString())}</b>";
                    break;
                case "sys.dev.security":
                    // Accepts an enum name or numeric text; health values other than the three
                    // handled below leave result null, and that null is returned.
                    var securityEnum = (WSC_SECURITY_PROVIDER_HEALTH)Enum.Parse(typeof(WSC_SECURITY_PROVIDER_HEALTH), value.ToString());
                    switch (securityEnum)
                    {
                        case WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_GOOD:
                            result = $"{operatorExpression} <b>{Localization.Instance["Common_Enable"]}</b>";
                            break;
                        case WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_NOTMONITORED:
                            result = $"{operatorExpression} <b>{Localization.Instance["Monitoring_trigger_sys.dev.security_NotMonitored"]}</b>";
                            break;
                        case WSC_SECURITY_PROVIDER_HEALTH.WSC_SECURITY_PROVIDER_HEALTH_POOR:
                            result = $"{operatorExpression} <b>{Localization.Instance["Common_Disable"]}</b>";
                            break;
                    }

                    break;
                case "writefilter.enabled":
                    // The localized enabled/disabled word is lowercased and wrapped in bold, with
                    // no operator phrase.
                    result = "<b>"
                        + (bool.Parse(value.ToString())
                            ? Localization.Instance["Common_Enabled"].ToLower()
                            : Localization.Instance["Common_Disabled"].ToLower())
                        + "</b>";
                    break;
                default:
                    result = string.Empty;
                    break;
            }

            return result;
        }

        public static DuplicationReason GuessDuplicationReason(AgentIdentity identity, bool allowOneMacDiff)
        {
            // A null identity throws; equal generated and saved hashes, including both null, give
            // Undefined without calling the string overload.
            if (identity == null)
            {
                throw new ArgumentNullException(nameof(identity));
            }

            var reason = DuplicationReason.Undefined;

            if (identity.GeneratedHash != identity.SavedHash)
            {
                // Reached only when the hashes differ; the string overload throws if either hash
                // is null or blank.
                reason = GuessDuplicationReason(identity.GeneratedHash, identity.SavedHash, allowOneMacDiff);
            }

            return reason;
        }

        public static DuplicationReason GuessDuplicationReason(string generatedHash, string savedHash, bool allowOneMacDiff)
        {
            // Both hashes are '&' separated: the first field is compared as the host name, the
            // remaining fields as MAC addresses.
            if (string.IsNullOrWhiteSpace(generatedHash))
            {
                throw new ArgumentNullException(nameof(generatedHash));
            }

            if (string.IsNullOrWhiteSpace(savedHash))
            {
                throw new ArgumentNullException(nameof(savedHash));
            }

            var reason = DuplicationReason.Undefined;

            var savedHashSplitted = savedHash.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries);
            var generatedHashSplitted = generatedHash.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries);

            // A hash holding only a host name leaves its MAC array empty, which sends the
            // comparison to the Failed branch.
            var savedMacAddresses = savedHashSplitted.Skip(1).ToArray();
            var generatedMacAddresses = generatedHashSplitted.Skip(1).ToArray();

            if (savedMacAddresses.Length > 0 && generatedMacAddresses.Length > 0)
            {
                // On a détecté une duplication par aide au diagnostic (adresse mac vs hostname vs user)
                // On va déterminer la raison

                bool generatedHasDouble = generatedMacAddresses.Distinct().Count() != generatedMacAddresses.Count();
                // Duplicates within one hash are spotted by comparing distinct and total counts;
                // they matter below only when the set difference alone cannot show a change.
                bool savedHasDouble = savedMacAddresses.Distinct().Count() != savedMacAddresses.Count();

                // Except yields distinct set differences, so order and repetition are ignored:
                // [AA,BB] against [BB,AA] has no difference in either direction.
                var generateNotSaved = generatedMacAddresses.Except(savedMacAddresses).ToArray();
                var savedNotGenerated = savedMacAddresses.Except(generatedMacAddresses).ToArray();

                // Equal lengths and no difference either way; since Except ignores order, a
                // reordered list also lands here as MacAddress.
                if (generatedMacAddresses.Length == savedMacAddresses.Length && generateNotSaved.Length == 0 && savedNotGenerated.Length == 0)
                {
                    // Toutes les mac identique dans le même ordre
                    reason = DuplicationReason.MacAddress;
                }
                else if (generatedMacAddresses.Length == generateNotSaved.Length && savedMacAddresses.Length == savedNotGenerated.Length)
                {
                    // Toutes les mac différentes
                    reason = DuplicationReason.MacAddresses;
                }
                else
                {
                    // Cas particulier quand l'agent a exactement 2 cartes avec une mac différente de l'autre. Non dû au cologiciel
                    // On accepte 
                    if (allowOneMacDiff && ((generateNotSaved.Length == 1 && savedNotGenerated.Length == 0) || (generateNotSaved.Length == 0 && savedNotGenerated.Length == 1)))
                    {
                        // Exactly one MAC added or removed on one side only, e.g. saved [AA,BB]
                        // and generated [AA,BB,CC], is treated as the same MAC identity when
                        // allowOneMacDiff is set.
                        reason |= DuplicationReason.MacAddress;
                    }
                    else
                    {
                        //1 ou plusieurs mac differente
                        //Le nombre de mac est différent ou celle-ci sont dans le désordre
                        if (generateNotSaved.Length > 0 || (generatedHasDouble && !savedHasDouble))
                        {
                            // Example: saved "PC1&AA&BB", generated "PC1&AA&CC": CC is new and BB
                            // missing, the one-MAC rule does not apply since both sides differ, so
                            // both HasMoreMacAddress and HasLessMacAddress are set.
                            reason |= DuplicationReason.HasMoreMacAddress;
                        }
                        if (savedNotGenerated.Length > 0 || (!generatedHasDouble && savedHasDouble))
                        {
                            reason |= DuplicationReason.HasLessMacAddress;
                        }
                    }
                }

                // The host name check is added on top of whatever MAC outcome was chosen above.
                if (savedHashSplitted[0] != generatedHashSplitted[0])
                {
                    reason |= DuplicationReason.HostName;
                }
            }
            else
            {
                var message = "An agent should have at least one network card with mac address to communicate with management server.";

                Logger.GetLogger().Error(message);

                // An empty MAC list on either side ends as Failed after logging an error, with no
                // host name check.
                reason = DuplicationReason.Failed;
            }

            // Logs both hashes and the outcome at debug level on every path that gets past the
            // argument checks.
            Logger.GetLogger().Debug("Guess duplication reason :\r\n+-\r\n| {0}\r\n| {1}\r\n| => {2}\r\n+-", savedHash, generatedHash, reason);

            return reason;
        }

        public static bool IsConflictingReason(DuplicationReason reason)
        {
            // Failed starts as not conflicting, and every branch below can only set false, so
            // Failed and Undefined always give false.
            bool isConflicting = reason != DuplicationReason.Failed;
            if (reason == DuplicationReason.Undefined)
            {
                isConflicting = false;
            }
            else if (reason.HasFlag(DuplicationReason.MacAddresses) && reason.HasFlag(DuplicationReason.HostName))
            {
                //Les deux ont changés
                isConflicting = false;
            }
            else if (reason.HasFlag(DuplicationReason.MacAddress) && !reason.HasFlag(DuplicationReason.HostName))
            {
                //macadress ok, hostname pas ok
                isConflicting = false;
            }
            // True remains only when none of the exempt combinations matched: both MAC addresses
            // and host name changed, or MAC matched with an unchanged host name.
            Logger.GetLogger().Debug("ConflictingReason {0} ? => {1}", reason, isConflicting);
            return isConflicting;
        }

        public static void AgentConflictResolver(DuplicationReason reason, string oldMachineName, string newMachineName, Action onAgentInConflict)
        {
            // Without a callback nothing happens; the method's only effect is calling
            // onAgentInConflict.
            if (onAgentInConflict != null)
            {
                bool smachinenamesidentiques = newMachineName == oldMachineName;
                bool nehostnamepaseffectue = !reason.HasFlag(DuplicationReason.HostName);//pas d'hostname modifier
                
                // Skips the callback when both MacAddress and HostName flags are set while
                // EnforceGeneralize is off.
                if ((reason.HasFlag(DuplicationReason.MacAddress) && reason.HasFlag(DuplicationReason.HostName) && !EnforceGeneralize) == false)
                {
                    // With ResolveConflictsWithHostname on, the callback also needs equal machine
                    // names or the HostName flag; different names and no HostName flag skip it.
                    if ((ResolveConflictsWithHostname == false || smachinenamesidentiques == true || nehostnamepaseffectue == false))
                        onAgentInConflict();
                }
            }
        }

        /// <summary>
        /// Récupère le message correspondant du résultat d'une commande dont le typage est shell;
        /// </summary>
        /// <param name="result"></param>
        /// <param name="newLinePattern"></param>
        /// <returns></returns>
        public static string GetModelMessage(this ShellCommandResponse result, string newLinePattern = "<br/>")
        {
            var truncated = false;
            // Calls the full overload without truncation and discards its truncated flag.
            return GetModelMessage(result, out truncated, false, newLinePattern);
        }

        /// <summary>
        /// Récupère le message correspondant du résultat d'une commande dont le typage est shell;
        /// </summary>
        /// <param name="result"></param>
        /// <param name="truncated"></param>
        /// <param name="truncate"></param>
        /// <param name="newLinePattern"></param>
        /// <returns></returns>
        public static string GetModelMessage(ShellCommandResponse result, out bool truncated, bool truncate = false, string newLinePattern = "<br/>")
        {
            truncated = false;
            // A null response or null Output gives an empty string with truncated left false;
            // otherwise the result of ReadShellOutput, which can be null on a decoding error.
            if (result?.Output != null)
            {
              return ReadShellOutput(result, out truncated, truncate, newLinePattern);
            }
            return string.Empty;
        }

        /// <summary>
        /// Récupère le message correspondant du résultat d'une commande generic;
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        public static string GetModelMessage(CommandResponseResult result)
        {
            if (result == null)
                return string.Empty;
            // In every handled state a message number picks a localized model message: zero or
            // above for Failed, Running and Success, above zero for Pending. Other numbers or
            // states fall back to result.Message.
            switch (result.State)
            {
                case CommandResponseResultState.Failed:
                    if (result.MessageNumber >= 0)
                        return GetModelMessage(result.MessageNumber, result.MessageParams);
                    break;
                case CommandResponseResultState.Pending:
                    if (result.MessageNumber > 0)
                        return GetModelMessage(result.MessageNumber, result.MessageParams);
                    break;
                case CommandResponseResultState.Running:
                    if (result.MessageNumber >= 0)
                        return GetModelMessage(result.MessageNumber, result.MessageParams);
                    break;
                case CommandResponseResultState.Success:
                    if (result.MessageNumber >= 0)
                        return GetModelMessage(result.MessageNumber, result.MessageParams);
                    break;
            }
            return result.Message;
        }

        public static string GetModelMessage(int messageNumber, params string[] messageParameters)
        {
            // The key is "Model_0x" plus the number as eight uppercase hex digits, e.g. 26 gives
            // "Model_0x0000001A".
            var message = Miletia.Common.Utils.Localization.Instance[string.Format("Model_0x{0:X8}", messageNumber)];

            try
            {
                var parameters = messageParameters;
                // Parameters fill the message placeholders; with none, the localized text is
                // returned as it is.
                return (parameters != null && parameters.Length != 0)
                    ? string.Format(message, parameters)
                    : message;
            }
            catch
            {
                // If formatting fails, e.g. more placeholders than parameters, the unformatted
                // localized text is returned instead.
                return message;
            }
        }


        /// <summary>
        /// Lis le message si il est au format utf
        /// </summary>
        /// <param name="shellCommandResponse"></param>
        /// <param name="truncated"></param>
        /// <param name="truncate"></param>
        /// <param name="newLinePattern"></param>
        /// <returns></returns>
        private static string ReadShellOutput(ShellCommandResponse shellCommandResponse, out bool truncated, bool truncate = false, string newLinePattern = "<br/>")
        {
            // Utilise shellCommandResponse.EncodingCodePage
            // Traduction en string doit être faite avec la bonne Encoding.
            truncated = false;
            try
            {
                // Each output line is a byte array decoded with the response's code page; an
                // unknown code page throws into the catch below.
                var encoding = Encoding.GetEncoding(shellCommandResponse.EncodingCodePage);
                StringBuilder sb = new StringBuilder();
                var number = 0;
                // Truncation is only applied when there are more than two lines; one or two lines
                // are always returned in full.
                if (shellCommandResponse.Output.Count <= 2) truncate = false;
                for (int i = 0; i < shellCommandResponse.Output.Count; i++)
                {
                    if (i != 0)
                        sb.Append(newLinePattern);
                    var outputLine = shellCommandResponse.Output[i];
                    string output = outputLine != null && outputLine.Length > 0 ? encoding.GetString(outputLine) : string.Empty;
                    // Lines are trimmed one by one and joined with newLinePattern; null or empty
                    // lines become empty text but still get a separator.
                    sb.Append(output.Trim());
                    // With truncation on, reading stops after the second line, e.g. five lines
                    // give the first two joined and truncated set to true.
                    if(truncate && (++number == 2)) {
                        truncated = true;
                        break;
                    }
                }
                return sb.ToString().Trim();
            }
            catch (Exception ex)
            {
                // Any exception is logged and the method returns null instead of text.
                Logger.GetLogger().Error(ex.Message);
            }
            return null;
        }

        public static string[] GetNotRemovableMacAddresses(this AgentIdentity agentIdentity)
        {
            var macAdresses = new string[0];

            if (agentIdentity.NetworkCards != null)
            {
                // Keeps the MAC addresses of cards not flagged Removable, in card order; a null
                // card list yields an empty array and a null identity throws.
                macAdresses = agentIdentity.NetworkCards.Where(x => !x.Removable).Select(x => x.MacAddress).ToArray();
            }

            return macAdresses;
        }

        public static string ToHexadecimalString(this byte[] bytes)
        {
            StringBuilder builder = new StringBuilder();
            foreach (byte b in bytes)
            {
                // Two uppercase hex digits per byte, e.g. {0x0A, 0xFF} gives "0AFF"; an empty
                // array gives an empty string.
                builder.Append(string.Format("{0:X2}", b));
            }
            return builder.ToString();
        }

        public static bool IsValidEmail(string emailAddress)
        {
            if (string.IsNullOrWhiteSpace(emailAddress))
            {
                return false;
            }

            try
            {
                var address = new MailAddress(emailAddress);

                return address.Address == emailAddress;
            }
            catch
            {
                return false;
            }
        }

        public static string[] SplitEmailAddresses(string emailAddresses)
        {
            if (string.IsNullOrWhiteSpace(emailAddresses))
            {
                return new string[0];
            }

            return emailAddresses
                .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(email => email.Trim())
                .Where(IsValidEmail)
                .ToArray();
        }

        private static bool IsParentOf(this GroupManual group, GroupManual other)
        {
            if (group == null)
            {
                throw new ArgumentNullException("group");
            }

            if (other == null)
            {
                throw new ArgumentNullException("other");
            }

            // Walks up other's Parent chain recursively, returning true when group is any
            // ancestor; a group is not its own parent, and the walk ends at a null Parent.
            return (other.Parent != null && (other.Parent.Id == group.Id || IsParentOf(group, other.Parent)));
        }

        public static bool CanAccessToGroup(this UserPoco user, GroupManual group)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }

            // Anyone whose profile name is exactly PROFILE_ADMIN is allowed; a missing profile
            // goes through the restricted checks.
            if (user.Profile == null || user.Profile.Name != PROFILE_ADMIN)
            {
                // A null group stands for devices without a group and is allowed only with
                // HasUnassigned.
                if (group == null && user.HasUnassigned) //mass moves
                {
                    return true;
                }

                // Access needs the root group, the same group Id, or one of the user's groups
                // being an ancestor via IsParentOf; a null GroupsGranted denies.
                if (group != null && user.GroupsGranted != null && user.GroupsGranted.Any(x => x.Name == ROOT_GROUP || x.Id == group.Id || IsParentOf(x, group)))
                {
                    return true;
                }

                return false;
            }

            return true;
        }

        public static bool CanAccessAllGroups(this UserPoco user)
        {
            if (user == null)
            {
                throw new ArgumentNullException("user");
            }

            if (user.Profile == null || user.Profile.Name != PROFILE_ADMIN)
            {
                // Restricted users need both HasUnassigned and the root group, matched by name, to
                // count as seeing all groups.
                if (user.HasUnassigned && user.GroupsGranted != null)
                {
                    return user.GroupsGranted.Any(x => x.Name == ROOT_GROUP);
                }

                return false;
            }

            return true;
        }

        public static int[] GetGroups(this AgentPoco agent)
        {
            // The list always starts with 1; a device without a group adds 0, otherwise its group
            // and every ancestor are appended, e.g. group 7 under top group 3 gives [1, 7, 3].
            var ids = new List<int> {1 /* always filter by group 1: root all devices*/ };

            if (agent.Group == null)
            {
                ids.Add(0);
            }
            else
            {
                var group = agent.Group;

                do
                {
                    ids.Add(group.Id);
                    group = group.Parent;
                } while (group != null);
            }

            return ids.ToArray();
        }

        public static bool IsInGroup(this AgentPoco agent, int groupId)
        {
            // Mirrors GetGroups: true exactly when groupId would appear in agent.GetGroups(), so 1
            // always matches and 0 matches only ungrouped agents.
            if (groupId == 1)
            {
                return true;
            }

            var group = agent.Group;
            if (group == null)
            {
                return groupId == 0;
            }

            // Walks from the agent's group up through each Parent until a matching Id or the top
            // of the chain.
            do
            {
                if (group.Id == groupId)
                {
                    return true;
                }

                group = group.Parent;
            } while (group != null);

            return false;
        }

        public static bool AllowQfes(this AgentPoco agent)
        {
            // Non-Windows agents are always allowed; Windows agents only when their version parses
            // and is lower than GlobalManagerData.PatchManagementMinimalVersion, so an unparsable
            // version is refused.
            return !agent.IsWindows || (Version.TryParse(agent.DeviceAgentVersion, out var set) && set < GlobalManagerData.PatchManagementMinimalVersion);
        }
    }
}
