/*
 * Fills a device's automatic tags by running configured commands through the agent and storing
 * their output. RefreshTagsAuto reloads the tags and, only when the agent is enrolled, runs the
 * five TagAuto commands, keeps each result and saves the tags back into the configuration. It then
 * returns the tags, or an empty CustomTags when none exist.
 */
using System.Text;
using Miletia.Common;
using Miletia.Common.Commands.ApplicationConfiguration;
using Miletia.Common.Logging;
using Miletia.Common.Models.ApplicationConfiguration;
using Miletia.Common.Plugin;
using Miletia.Common.Agent;
using Miletia.Common.Agent.Groups;

namespace Miletia.Adapter.Common.Utils
{
    public class TagUtils
    {
        public static string ExecuteTagAutoCommand(string cmd, IExecutor agentService)
        {
            string tagAutoResult = string.Empty;

            if (!string.IsNullOrEmpty(cmd) && agentService != null)
            {
                LaunchCmdModel model = new LaunchCmdModel()
                {
                    Path = cmd,
                    Timeout = 300000
                };

                LaunchCmdCommand command = new LaunchCmdCommand
                {
                    Model = model
                };

                LaunchCmdModel modelResult = agentService.ExecuteCommand(command).ResponseValue as LaunchCmdModel;

                // A non-zero exit code or a response that is not a LaunchCmdModel leaves the
                // result empty.
                if (modelResult != null
                    && modelResult.ExitCode == 0)
                {
                    // Output lines arrive as bytes and are decoded with the code page that the
                    // command result reports.
                    Encoding encoding = Encoding.GetEncoding(modelResult.EncodingCodePage);

                    StringBuilder stringBuilder = new StringBuilder();
                    foreach (byte[] oneLine in modelResult.Output)
                    {
                        string resultLine = encoding.GetString(oneLine);
                        stringBuilder.AppendLine(resultLine);
                    }

                    // Results are capped at 254 characters, including the line breaks that
                    // AppendLine adds; a single line "abc" comes back as "abc" followed by a
                    // newline.
                    tagAutoResult = (stringBuilder.Length > 254)
                        ? stringBuilder.ToString(0, 254)
                        : stringBuilder.ToString();
                }
            }

            return tagAutoResult;
        }

        public static CustomTags RefreshTagsAuto(IAgentService agentService)
        {
            CustomTags tags = agentService.AgentConfiguration.RefreshTags(true);
            if (agentService.AgentConfiguration.IsEnrolled)
            {
                if (tags != null)
                {
                    // An empty command yields an empty string, so a tag without a command is
                    // cleared.
                    tags.TagAuto1 = ExecuteTagAutoCommand(tags.TagAuto1Cmd, agentService);
                    tags.TagAuto2 = ExecuteTagAutoCommand(tags.TagAuto2Cmd, agentService);
                    tags.TagAuto3 = ExecuteTagAutoCommand(tags.TagAuto3Cmd, agentService);
                    tags.TagAuto4 = ExecuteTagAutoCommand(tags.TagAuto4Cmd, agentService);
                    tags.TagAuto5 = ExecuteTagAutoCommand(tags.TagAuto5Cmd, agentService);
                    // Configuration is written back only when the agent is enrolled and tags
                    // exist.
                    agentService.AgentConfiguration.UpdateConfiguration(AgentConfigurationKey.Tags, tags);
                }
            }

            if (tags != null)
            {
                return tags;
            }

            // Callers never receive null.
            return new CustomTags();
        }
    }
}
