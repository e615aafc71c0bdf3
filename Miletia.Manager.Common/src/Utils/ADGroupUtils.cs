/*
 * Maps a comma-separated directory path made of OU= and DC= parts onto an agent's fixed group
 * levels, and builds group-move commands. GetAdGroupsForAgent walks down from a root group,
 * following the OU= names of the path, and fills a level array that MoveAgentIntoADGroup then
 * copies into the agent. GetRootADname picks the DC= parts of the path, and getAllGroupString
 * picks the OU= parts. CreateMoveInGroupCommand wraps a MoveGroupCommand in a CommandPoco that
 * shares its Guid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Miletia.Common.Commands;
using Miletia.Common.Models;
using Miletia.Manager.Commands;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Tasks;

namespace Miletia.Manager.Common.Utils
{
    public class ADGroupUtils
    {

        /// <summary>
        /// Met à jour l'agent avec les infos de ses groupes Actives Directory
        /// </summary>
        /// <param name="agent">Agent concernées</param>
        /// <param name="groupsForAgent">Liste des groupes AD de 1 à 7 topologiquement</param>
        public static void MoveAgentIntoADGroup(AgentPoco agent, GroupActiveDirectory[] groupsForAgent)
        {
            //Si on en trouve moins de 7 on sort.
            var count = groupsForAgent?.Where(x => x != null).Count() ?? 0;
            // The agent is changed only when the array has exactly MaxStaticGroupLevel slots and
            // at least one non-null entry; otherwise it is left as it was.
            if (agent != null
                && groupsForAgent != null
                && groupsForAgent.Count() == GroupManual.MaxStaticGroupLevel
                && count >= 1)
            {
                // Group takes the entry at index count-1, which is the deepest level when the
                // non-null entries run unbroken from index 0, as GetAdGroupsForAgent produces
                // them; for example, three found levels give count 3 and Group =
                // groupsForAgent[2].
                agent.Group = groupsForAgent[count - 1];
                agent.GroupLevel1 = groupsForAgent[0];
                agent.GroupLevel2 = groupsForAgent[1];
                agent.GroupLevel3 = groupsForAgent[2];
                agent.GroupLevel4 = groupsForAgent[3];
                agent.GroupLevel5 = groupsForAgent[4];
                agent.GroupLevel6 = groupsForAgent[5];
                agent.GroupLevel7 = groupsForAgent[6];
            }
        }

        public static string GetRootADname(string path)
        {
            var domainName = string.Empty;
            // Joins the DC= parts with dots in path order: "OU=Sales,DC=corp,DC=example,DC=com"
            // gives "corp.example.com". A path with no DC= part gives an empty string, and a part
            // with a space after its comma does not match.
            foreach (var result in path.Split(',').Where(x => x.StartsWith("DC=")))
            {
                domainName += result.Replace("DC=", string.Empty) + ".";
            }

            domainName = domainName.TrimEnd('.');

            return domainName;
        }

        public static GroupActiveDirectory[] GetAdGroupsForAgent(string path, GroupActiveDirectory ADGroup)
        {
            // Every slot starts null. With a null ADGroup the all-null array is returned, and
            // MoveAgentIntoADGroup then ignores it.
            var result = new GroupActiveDirectory[GroupManual.MaxStaticGroupLevel];

            if (ADGroup != null)
            {
                result[0] = ADGroup;

                // getAllGroupString returns OU names leaf first, as they appear in the path; the
                // in-place reverse puts the outermost OU first, so index i-1 names the child to
                // look for under level i-1.
                var ADGroupFullName = getAllGroupString(path);
                ADGroupFullName.Reverse();

                // Fills at most MaxStaticGroupLevel-1 deeper slots and ignores OU names beyond
                // that; slots past the last OU name stay null. With root R and path
                // "OU=B,OU=A,...", result[1] is R's child named A and result[2] is that child's
                // child named B.
                for (int i = 1; i <= ADGroupFullName.Count && i < GroupManual.MaxStaticGroupLevel; i++)
                {
                    if (result[i - 1] != null)
                    {
                        // A child that is not a GroupActiveDirectory counts as not found. Once one
                        // level is not found, every deeper slot stays null.
                        result[i] =
                            result[i - 1].Childs.Where(x => x.Name == ADGroupFullName[i - 1]).
                                FirstOrDefault() as GroupActiveDirectory;
                    }
                    else
                    {
                        result[i] = null;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns OU names in path order, from the leaf outward; a path with no OU= part gives an
        /// empty list.
        /// </summary>
        public static List<string> getAllGroupString(string path)
        {
            List<string> result = new List<string>();
            //Recupèrer les éléments par ouName
            foreach (var e in path.Split(',').Where(x => x.StartsWith("OU=")))
            {
                result.Add(e.Replace("OU=", string.Empty));
            }

            return result;
        }

        /// <summary>
        /// Projects each agent to its AgentIdentifier, so a null array or a null entry throws.
        /// </summary>
        public static CommandPoco CreateMoveInGroupCommand(int groupId, params AgentPoco[] agents)
        {
            return CreateMoveInGroupCommand(groupId, agents.Select(x=>x.AgentIdentifier).ToList());
        }

        public static CommandPoco CreateMoveInGroupCommand(int groupId, List<Guid> agentsGuid)
        {
            // The CommandPoco Guid is generated first so that the inner command's WebGuid can
            // carry the same value.
            CommandPoco cPoco = new CommandPoco()
            {
                CommandType = typeof(MoveGroupCommand).ToString(),
                Guid = Guid.NewGuid()
            };
            MoveGroupCommand cmd = new MoveGroupCommand
            {
                Model = new MoveGroupModel
                {
                    GroupId = groupId,
                    To = agentsGuid
                },
                WebGuid = cPoco.Guid
            };
            cPoco.BinaryCommand = cmd;

            return cPoco;
        }

    }
}
