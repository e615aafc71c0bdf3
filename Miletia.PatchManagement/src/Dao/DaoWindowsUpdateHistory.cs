/*
 * Stores Windows Update history entries in a LiteDB-backed store through DaoBase. FindPredicate
 * matches a stored entry to a model by thumbprint, and Load copies the model's fields into an
 * UpdateHistoryEntryPoco.
 */
using Miletia.Common.Dao;
using Miletia.Web.Api.Models.PatchManagement.WindowsUpdate;
using LiteDB;

namespace Miletia.PatchManagement.Dao
{
    public class DaoWindowsUpdateHistory : DaoBase<UpdateHistoryEntryPoco, UpdateHistoryEntry>
    {
        public DaoWindowsUpdateHistory(ILiteDatabase database) : base(database)
        {
        }

        protected override ILiteQueryable<UpdateHistoryEntryPoco> FindPredicate(ILiteQueryable<UpdateHistoryEntryPoco> query, UpdateHistoryEntry model)
        {
            // Entries are matched by Thumbprint, not by update identifier, so one update can have
            // several history records as long as their thumbprints differ.
            return query.Where(x => x.Thumbprint == model.Thumbprint);
        }

        protected override void Load(UpdateHistoryEntry model, ref UpdateHistoryEntryPoco poco)
        {
            // The poco's Identifier holds the identifier of the update this entry refers to.
            poco.Identifier = model.UpdateIdentifier;
            poco.Thumbprint = model.Thumbprint;
            // Stored in UTC so entries from different time zones sort and compare consistently.
            poco.Date = model.Date.ToUniversalTime();
            poco.Description = model.Description;
            poco.Operation = model.Operation;
            poco.ResultCode = model.ResultCode;
            poco.ServerSelection = model.ServerSelection;
            // The explicit null test keeps a missing service identifier as null; interpolating
            // null on its own would produce an empty string instead.
            poco.ServiceID = model.ServiceIdentifier == null ? null : $"{model.ServiceIdentifier}";
            poco.SupportUrl = model.SupportUrl?.OriginalString;
            poco.Title = model.Title;
            poco.ErrorCode = model.ErrorCode;
            poco.ErrorMessage = model.ErrorMessage;
            poco.Category = model.Category;
        }
    }
}
