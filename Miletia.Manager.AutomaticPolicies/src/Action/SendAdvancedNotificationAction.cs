/*
 * Handles only opened-incident triggers. It first asks SendNotificationTools.RetrieveFile for a
 * command that fetches the first configured file. If that throws InvalidOperationException, it
 * falls back to mailing an incident notice with a localized agent-version error text. Any other
 * trigger type, and any other exception, ends in the outer catch, which logs a warning and returns
 * null.
 */
namespace Miletia.Manager.AutomaticPolicies.Action
{
	using Manager.AutomaticPolicies.TriggersData;
	using Manager.AutomaticPolicies.Tools;
	using Manager.Common.Domain.AutomaticPolicies;
	using Manager.Common.Domain.Tasks;
	using System;
	using System.Linq;
	using Miletia.Common.AutomaticPolicies;
	using Miletia.Common.Utils;
	using Miletia.Dao;

	/// <summary>
	/// Without the error flag, references still compile and only raise a warning.
	/// </summary>
	[Serializable, Obsolete("Use " + nameof(SendMailWithAttachmentAction) + " instead")]
	public class SendAdvancedNotificationAction : IActionSettings, IUpdatedAction
	{
		#region Properties
		public string[] Files { get; set;}

		public bool CompressFiles { get; set; }

		public bool GetLastModifiedFile { get; set; }

		public string[] MailGroupIds { get; set; }

		public string[] Mails { get; set; }
		#endregion

		#region Methods
		public CommandPoco RunAction(RecipePoco recipe, ITriggerData triggerData, DaoTransaction transaction)
		{
			try
			{
				var incidentTriggerData = triggerData as IncidentOpenedTriggerData;

				if (incidentTriggerData != null)
				{
					try
					{
						// Only the first entry of Files is used; an empty array passes null, while
						// a null array throws ArgumentNullException, which skips the fallback and
						// lands in the outer catch.
						return SendNotificationTools.RetrieveFile(recipe, incidentTriggerData, Files.FirstOrDefault(), CompressFiles, GetLastModifiedFile);
					}
					catch (InvalidOperationException)
					{
						// Group ids are stored as strings; entries that do not parse as int are
						// dropped, so ["3", "x", "7"] gives [3, 7].
						var mailGroupIds = MailGroupIds.Select(x =>
											   {
												   int groupId;
												   if (!int.TryParse(x, out groupId))
												   {
													   return null;
												   }
												   return new int?(groupId);
											   })
											   .Where(x => x.HasValue)
											   .Select(x => x.Value)
											   .ToArray();

						return SendNotificationTools.CreateCommand(SendNotificationTools.PrepareMailNotificationForOpenedIncident(incidentTriggerData.Incident, incidentTriggerData.Alert, null, 
						    Localization.Instance["Mail_Incident_ErrorAgentVersion"]), mailGroupIds, Mails);
					}
				}
				else
				{
					// Caught by the outer catch below, so callers see a logged warning and null
					// instead of this exception.
					throw new ArgumentOutOfRangeException("triggerData", "Unsupported trigger data type for sending advanced notification.");
				}
			}
			catch (Exception ex)
			{
				Miletia.Common.Logging.Logger.GetLogger(this).Warn("AutomaticPolicies - SendAdvancedNotificationAction failed!", ex);
				return null;
			}
		}
		#endregion
	}
}
