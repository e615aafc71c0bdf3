/*
 * Handles the agent custom field actions of the library: defining a custom field and its group
 * scope, and reading a value for one agent, either its own or one inherited from a group. It also
 * assigns values to one or many agents, deletes those assignments, and keeps track of the file
 * records that file-type values point to. Each action checks the logged user's scope on the custom
 * field and on the agents involved. It then works through DAOs created on the controller's shared
 * Transaction, and most actions register a TransactionCommitted callback that refreshes the async
 * engine's custom field and device lists. Several agents can share one CustomFieldFilePoco, and
 * when its last agent reference is dropped, RemoveCustomFieldFile deletes both the physical file
 * and its record.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Mvc;
using System.Xml;
using NHibernate;
using Miletia.Common.Logging;
using Miletia.Common.Manager;
using Miletia.Common.Manager.UserDataCache;
using Miletia.Common.Utils;
using Miletia.Common.Web;
using Miletia.Controllers.Web.Common;
using Miletia.Dao;
using Miletia.Dao.Interceptors;
using Miletia.Dao.Repository;
using Miletia.Dao.Repository.Common;
using Miletia.Dao.Repository.File;
using Miletia.Dao.Repository.Groups;
using Miletia.Dao.Repository.Inventory;
using Miletia.FileTransfer.Utils;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.File;
using Miletia.Manager.Common.Domain.Groups;
using Miletia.Manager.Common.Domain.Inventory.CustomField;
using Miletia.Manager.Common.Utils;
using Miletia.Manager.Conformity;
using Miletia.ReportingEngine;
using Miletia.ReportingEngine.Builders;

namespace Miletia.Web.Manager.Controllers
{
	public partial class LibraryController : WebController
	{
		/// <summary>
		/// Deletes the listed agents' own values for one custom field, detaching each from any file
		/// it references, and returns nothing to the client.
		/// </summary>
		[HttpPost, Authorize(Roles = "resources_right"), OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
		public void DeleteSelectedAgentCustomField(int id, string agentIds)
		{
			// Every DAO below is created on this Transaction, so the deletions and file updates
			// belong to the same unit of work.
			Transaction.Begin(true);
			CustomFieldPoco customField = daoFactory.CreateDaoCustomField(Transaction).Get(id);

			if (customField == null)
			{
				throw new ObjectNotFoundException(id, typeof(CustomFieldPoco));
			}
			if (!ScopeUtils.IsGrantedToCustomField(LoggedUser, customField))
			{
				throw new LocalizedException("Form_Grantable_out_of_scope");
			}

			// agentIds arrives as a JSON-like array such as ["3","7","x"]. Stripping brackets and
			// quotes gives 3,7,x, and the split and TryParse then yield {3, 7}; non-numeric
			// entries are dropped silently.
			agentIds = agentIds.Replace("[", "").Replace("]", "");
			agentIds = agentIds.Replace("\"", "").Replace("\"", "");
			IList<int> agentIdsList = agentIds.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => { int r; return !Int32.TryParse(x, out r) ? ((int?)null) : r; }).Where(x => x.HasValue).Select(x => x.Value).ToList();

			DaoCustomFieldFile daoCustomFieldFile = daoFactory.CreateDaoCustomFieldFile(Transaction);
			DaoAgentCustomField daoAgentCustomField = daoFactory.CreateDaoAgentCustomField(Transaction);
			// Agents without their own value produce no row, so this list can be shorter than
			// agentIdsList.
			IList<CustomFieldAgentPoco> customFieldAgentList = daoAgentCustomField.GetCustomFieldForAgents(customField, agentIdsList).Where(x => x != null).ToList();
			// With nothing to delete, the method returns before the compliance interceptor and the
			// refresh callback are registered.
			if (customFieldAgentList.Count == 0)
			{
				return;
			}
			// Scope is checked for every row before any deletion, so one out-of-scope agent aborts
			// the whole request and nothing is removed.
			if (customFieldAgentList.Any(x => !ScopeUtils.IsGrantedToAgent(LoggedUser, x.Agent)))
			{
				throw new LocalizedException("Form_Device_out_of_scope");
			}
			foreach (CustomFieldAgentPoco customFieldAgent in customFieldAgentList)
			{
				CustomFieldFilePoco fileRef = customFieldAgent.File;
				if (fileRef != null)
				{
					// A file record is shared by every agent value that references it, so only
					// this agent's link is removed here.
					fileRef.CustomFieldsAgent.Remove(customFieldAgent);
					// Check if this file is no longer used
					if (fileRef.CustomFieldsAgent.Count == 0)
					{
						RemoveCustomFieldFile(fileRef, daoCustomFieldFile);
					}
					else
					{
						daoCustomFieldFile.Update(fileRef);
					}
				}
				// The value row is deleted only after its file link has been handled.
				daoAgentCustomField.Delete(customFieldAgent);
			}
			// The interceptor receives the full parsed id list, including agents that had no value
			// to delete.
			IInterceptorAction interceptorComplianceCF = new ComplianceCustomFieldInterceptorAction("DeleteCustomField", id, agentIdsList);
			Transaction.Interceptor.AddInterceptorAction(interceptorComplianceCF);
			// The refresh runs only once the transaction has committed, so the async engine
			// reloads the state after the deletion.
			Transaction.TransactionCommitted += () =>
			{
				_asyncEngine.RefreshCustomFieldList();
				_asyncEngine.RefreshDevicesList();
			};
		}

		/// <summary>
		/// Creates a custom field when id is zero or negative, otherwise renames and redescribes
		/// the existing one; the type is set only on creation.
		/// </summary>
		[HttpPost, Authorize(Roles = "resources_right"), OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
		public void SaveCustomField(int id, string customFieldName, int customFieldType, string description, string treeScope)
		{
			Transaction.Begin(true);
			if (string.IsNullOrEmpty(customFieldName))
			{
				throw new LocalizedException("no name"); // do not catch this error
			}
			CustomFieldType customType;
			// Enum.TryParse on a numeric string succeeds for any integer, so IsDefined is what
			// rejects a value such as 99.
			if (!Enum.TryParse(customFieldType.ToString(), out customType) || !Enum.IsDefined(typeof(CustomFieldType), customType))
			{
				throw new LocalizedException("no valid type"); // do not catch this error
			}

			// treeScope is a bare comma-separated list. For example, "4,9" becomes "[4,9]" and
			// then {4, 9}, while an empty string becomes "[]", gives length 0, and raises the
			// empty-scope error.
			int[] treeIds = Newtonsoft.Json.JsonConvert.DeserializeObject<int[]>("[" + treeScope + "]");
			if (treeIds.Length == 0)
			{
				throw new LocalizedException("TaskTemplatesLibrary_Error_ScopeEmpty");
			}

			// Add QueryBuilderInterceptor
			QueryBuilderInterceptorAction interceptorQueryBuilder = new QueryBuilderInterceptorAction("SaveCustomField", QueryBuilderCustomField.CustomFieldColumns, _asyncEngine);
			Transaction.Interceptor.AddInterceptorAction(interceptorQueryBuilder);

			DaoGroupManual daoManualGroup = daoFactory.CreateDaoGroupManual(Transaction);
			// Group ids are passed as strings, and a single group outside the user's scope rejects
			// the whole save.
			if (!ScopeUtils.AreAllGroupsInUserScope(daoManualGroup, LoggedUser, treeIds.Select(x => string.Format("{0}", x)).ToList()))
			{
				throw new LocalizedException("Form_Grantable_out_of_user_scope");
			}

			DaoCustomField daoCustomField = daoFactory.CreateDaoCustomField(Transaction);

			// check if same name already exist
			if (daoCustomField.CheckIfNameAlreadyExists(customFieldName, id))
			{
				throw new LocalizedException("Custom_Field_SameName");
			}
			
			CustomFieldPoco customFieldPoco = id > 0 ? daoCustomField.Get(id) : new CustomFieldPoco();
			customFieldPoco.CustomFieldName = customFieldName;

			// Type and creation date are written only for new fields, so an update leaves the
			// stored type unchanged.
			if(id <= 0)
			{
				customFieldPoco.CustomFieldType = (CustomFieldType) customFieldType;
				customFieldPoco.CreateDate = DateTime.UtcNow;
			}

			customFieldPoco.Description = description;

			// The field's grantable scope is updated from the submitted group ids before saving.
			ApplicationFieldUtils.UpdateGrantableScope(daoManualGroup, LoggedUser, customFieldPoco, treeIds);

			daoCustomField.SaveOrUpdate(customFieldPoco);

			Transaction.TransactionCommitted += () => { _asyncEngine.RefreshCustomFieldList(); _asyncEngine.RefreshDevicesList(); };
		}

		/// <summary>
		/// Looks for a file named only by its guid, with no extension, in the RepositoryFiles
		/// folder under the application root.
		/// </summary>
		private bool IsFileOnServer(Guid fileGuid)
		{
			// The format wraps the folder name in separators, such as \RepositoryFiles\, before
			// MapPath turns it into a physical path.
			string repositoryPath = HttpContext.Server.MapPath(String.Format("{0}{1}{0}", Path.DirectorySeparatorChar, "RepositoryFiles"));
			DirectoryInfo directoryInfo = new DirectoryInfo(repositoryPath);
			FileInfo fi = new FileInfo(Path.Combine(directoryInfo.FullName, fileGuid.ToString()));

			return fi.Exists;
		}

		/// <summary>
		/// Read-only lookup of one agent's value. The agent's own value wins, then a value
		/// inherited through a group; when neither exists, only the ids are returned.
		/// </summary>
		[HttpGet, Authorize(Roles = "resources_right"), OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
		public JsonResult GetCustomFieldAgentInfo(int id, int agentId)
		{
			Transaction.IsReadOnly = true;

			DaoCustomField daoCustomField = daoFactory.CreateDaoCustomField(Transaction);
			var cf = daoCustomField.Get(id);

			if (cf == null)
			{
				throw new ObjectNotFoundException(id, typeof(CustomFieldPoco));
			}
			if (!ScopeUtils.IsGrantedToCustomField(LoggedUser, cf))
			{
				throw new LocalizedException("Form_Grantable_out_of_scope");
			}
			AgentPoco agentPoco = daoFactory.CreateDaoAgent(Transaction).Get(agentId);

			if (agentPoco == null)
			{
				throw new ObjectNotFoundException(agentId, typeof(AgentPoco));
			}

			if (!ScopeUtils.IsGrantedToAgent(LoggedUser, agentPoco))
			{
				throw new LocalizedException("Form_Device_out_of_scope");
			}

			// Get value from agent
			CustomFieldValuePoco customFieldValuePoco;
			CustomFieldAgentPoco customFieldAgent = daoFactory.CreateDaoAgentCustomField(Transaction).Get(cf, agentPoco);
			if (customFieldAgent != null)
			{
				customFieldValuePoco = customFieldAgent;
			}
			else
			{
				// Get inherited value from group
				CustomFieldGroupPoco customFieldGroup = daoCustomField.GetInheritedCustomField(cf, agentPoco);
				if (customFieldGroup != null)
				{
					customFieldValuePoco = customFieldGroup;
				}
				else
				{
					// No value anywhere: the JSON carries id and agentId but no value or reference
					// key.
					return new JsonNetResult(new { id, agentId }, Newtonsoft.Json.Formatting.None);
				}
			}

			switch (cf.CustomFieldType)
			{
				// File values return the file record's guid, size and name instead of the stored
				// text value.
				case CustomFieldType.File:
					var fileRef = customFieldValuePoco.File;
					if (fileRef == null)
					{
						throw new FileNotFoundException();
					}

					// A file-type value with no linked file record throws instead of returning an
					// empty reference.
					return new JsonNetResult(new { id, agentId, reference = fileRef.Guid, fileRef.Size, fileRef.Filename }, Newtonsoft.Json.Formatting.None);
				case CustomFieldType.Boolean:
					// bool1 is a constant true; bool2 comes from bool.Parse, which throws if the
					// stored text is not a boolean literal.
					return new JsonNetResult(new { id, agentId, value = new { bool1 = true, bool2 = bool.Parse(customFieldValuePoco.Value) } }, Newtonsoft.Json.Formatting.None);
				default:
					return new JsonNetResult(new { id, agentId, value = customFieldValuePoco.Value }, Newtonsoft.Json.Formatting.None);
			}
		}

		/// <summary>
		/// Checks only that the custom field is in scope, then echoes the inputs with an empty
		/// value; agentIds is neither parsed nor checked.
		/// </summary>
		[HttpGet, Authorize(Roles = "resources_right"), OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
		public JsonResult GetCustomFieldAgentsInfo(int customFieldId, string agentIds)
		{
			Transaction.IsReadOnly = true;
			DaoCustomField daoCustomField = daoFactory.CreateDaoCustomField(Transaction);

			if (!ScopeUtils.IsCustomFieldInScope(customFieldId, LoggedUser, daoCustomField))
			{
				throw new LocalizedException("Form_Grantable_out_of_scope");
			}

			var result = new
			{
				id = customFieldId,
				agentIds = agentIds,
				value = "" // default result if agent groups do not have any result
			};

			return Json(result, JsonRequestBehavior.AllowGet);
		}

		/// <summary>
		/// Sets the same value on each listed agent, updating existing rows and creating missing
		/// ones, then optionally attaches one uploaded file to all of them.
		/// </summary>
		[HttpPost, Authorize(Roles = "resources_right"), OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
		public JsonResult SaveSelectedCustomFields(int id, string ids, string value, string filename, long size = 0)
		{
			Transaction.Begin(true);
			Guid fileGuid = Guid.Empty;

			CustomFieldPoco customField = daoFactory.CreateDaoCustomField(Transaction).Get(id);

			if (customField == null)
			{
				throw new ObjectNotFoundException(id, typeof(CustomFieldPoco));
			}
			if (!ScopeUtils.IsGrantedToCustomField(LoggedUser, customField))
			{
				throw new LocalizedException("Form_Grantable_out_of_scope");
			}

			var listCustomFields = new List<CustomFieldAgentPoco>();
			ids = ids.Replace("[", "").Replace("]", "");
			ids = ids.Replace("\"", "").Replace("\"", "");
			// Parsed the same way as in DeleteSelectedAgentCustomField, so ["5","x"] yields {5}.
			IList<int> listAgentIds = ids.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => { int r; return !Int32.TryParse(x, out r) ? ((int?)null) : r; }).Where(x => x.HasValue).Select(x => x.Value).ToList();

			DaoAgentCustomField daoAgentCustomField = daoFactory.CreateDaoAgentCustomField(Transaction);
			IList<CustomFieldAgentPoco> customFieldAgentList = daoAgentCustomField.GetCustomFieldForAgents(customField, listAgentIds);
			foreach (int agentId in listAgentIds)
			{
				// SingleOrDefault throws if the lookup returned more than one row for the same
				// agent.
				CustomFieldAgentPoco customFieldAgent = customFieldAgentList.SingleOrDefault(x => x.Agent.Id == agentId);
				if (customFieldAgent == null)
				{
					// NHibernate's Load can return an uninitialized proxy, so an unknown id
					// surfaces as an error when the proxy is first read rather than as a null
					// here.
					AgentPoco agent = Transaction.Session.Load<AgentPoco>(agentId);
					if (!ScopeUtils.IsGrantedToAgent(LoggedUser, agent))
					{
						throw new LocalizedException("Form_Device_out_of_scope");
					}

					customFieldAgent = new CustomFieldAgentPoco
					{
						Agent = agent,
						CustomField = customField,
						Value = value
					};

					daoAgentCustomField.Save(customFieldAgent);
				}
				else
				{
					customFieldAgent.Value = value;
					daoAgentCustomField.Update(customFieldAgent);
				}

				// Every saved or updated row is collected so that the file step can link all of
				// them to the same file record.
				listCustomFields.Add(customFieldAgent);
			}

			IInterceptorAction interceptorComplianceCF = new ComplianceCustomFieldInterceptorAction("SaveCustomField", id, listAgentIds);
			Transaction.Interceptor.AddInterceptorAction(interceptorComplianceCF);

			// When a file is given, SaveFileForAgentCustomField overwrites each row's Value with
			// the file name.
			if (!string.IsNullOrEmpty(filename))
			{
				fileGuid = SaveFileForAgentCustomField(Transaction, filename, listCustomFields, size);
			}

			// reference stays Guid.Empty when no file name was sent.
			var result = new
			{
				reference = fileGuid,
				filename = filename,
				size = size,
				customFieldId = id
			};
			Transaction.TransactionCommitted += () => { _asyncEngine.RefreshCustomFieldList(); _asyncEngine.RefreshDevicesList(); };
			return Json(result, JsonRequestBehavior.DenyGet);
		}

		/// <summary>
		/// Checks the extension and the declared size, allocates one new guid, then links every
		/// given row to the file record for that guid, releasing each row's previous file. It
		/// returns the new guid.
		/// </summary>
		private Guid SaveFileForAgentCustomField(DaoTransaction daoTransaction, string filename, IList<CustomFieldAgentPoco> customFields, long size = 0)
		{
			String extension;
			if (!FileTransferUtils.CheckFileExtension(filename, out extension))
			{
				throw new LocalizedException("FileLibrary_UnauthorizedExtension", extension);
			}

			// Check file size for custom field file type
			long maxFileSize = 10485760;
			if (size > maxFileSize)
			{
				throw new LocalizedException("Upload_CustomField_Size_Too_Big");
			}

			string fileExtension = new FileInfo(filename).Extension;

			DaoAgentCustomField daoAgentCustomField = daoFactory.CreateDaoAgentCustomField(daoTransaction);
			DaoCustomFieldFile daoCustomFieldFile = daoFactory.CreateDaoCustomFieldFile(daoTransaction);
			// One guid is used for all rows, so several agents end up sharing one file record.
			Guid newFileGuid = DaoFileBase<FileBasePoco, int>.GetNewGuidForFile();

			foreach (CustomFieldAgentPoco customFieldAgent in customFields)
			{
				if (customFieldAgent != null)
				{
					CustomFieldFilePoco oldFileRef = customFieldAgent.File;
					// The cases by old and new record are as follows. With no old file and no
					// record yet, a record is created; with no old file and a record found, the
					// row is added to it. With an old file and no record, the row leaves the old
					// file and a record is created; with an old file and a different record found,
					// the row moves across in the first block. If old and new are the same record,
					// nothing changes.
					CustomFieldFilePoco newFileRef = daoCustomFieldFile.GetCustomFieldFile(newFileGuid);


					customFieldAgent.Value = filename;
					daoAgentCustomField.Update(customFieldAgent);

					// This compares entity references, so an agent already linked to the found
					// record skips the move.
					if (oldFileRef != null && oldFileRef != newFileRef)
					{
						if (newFileRef == null)
						{
							oldFileRef.CustomFieldsAgent.Remove(customFieldAgent);
						}
						else
						{
							oldFileRef.CustomFieldsAgent.Remove(customFieldAgent);
							newFileRef.CustomFieldsAgent.Add(customFieldAgent);
							daoCustomFieldFile.Update(newFileRef);
						}

						// Check if this file is no longer used
						if (oldFileRef.CustomFieldsAgent.Count == 0)
						{
							RemoveCustomFieldFile(oldFileRef, daoCustomFieldFile);
						}
						else
						{
							daoCustomFieldFile.Update(oldFileRef);
						}
					}

					if (oldFileRef == null || newFileRef == null)
					{
						if (newFileRef == null)
						{
							// The new record starts with this row as its only reference; later
							// rows are added through the found-record branch.
							var fileRef = new CustomFieldFilePoco
							{
								Guid = newFileGuid,
								Filename = filename,
								DateCreated = DateTime.Now,
								TotalSize = size,
								Type = fileExtension,
								CustomFieldsAgent = new List<CustomFieldAgentPoco> { customFieldAgent }
							};
							daoCustomFieldFile.Save(fileRef);
						}
						else
						{
							newFileRef.CustomFieldsAgent.Add(customFieldAgent);
							daoCustomFieldFile.Update(newFileRef);
						}
					}
				}
			}

			// Callers also register the same refresh, so both lists may be refreshed twice after
			// commit.
			daoTransaction.TransactionCommitted += () => { _asyncEngine.RefreshCustomFieldList(); _asyncEngine.RefreshDevicesList(); };


			return newFileGuid;
		}

		/// <summary>
		/// Deletes the physical file first and then its record. An exception from either step is
		/// logged as a warning and swallowed, so a failed file deletion leaves the record in place
		/// without failing the request.
		/// </summary>
		private void RemoveCustomFieldFile(CustomFieldFilePoco customFieldFile, DaoCustomFieldFile daoCustomFieldFile = null)
		{
			// A null record throws before the try block, so it is not swallowed like the deletion
			// errors.
			if (customFieldFile == null) throw new ArgumentNullException("customFieldFile");

			FileInfo fileToDelete = new FileInfo(DaoFileBase<FileBasePoco, int>.GetPhysicalFilePath(customFieldFile));
			// When no DAO is passed, one is created on the controller's Transaction.
			try
			{
				if (fileToDelete.Exists) { fileToDelete.Delete(); }
				(daoCustomFieldFile ?? daoFactory.CreateDaoCustomFieldFile(Transaction)).Delete(customFieldFile);
			}
			catch (Exception)
			{
				Logger.GetLogger(this).Warn("File in use, impossible to delete");
			}
		}

		/// <summary>
		/// Single-agent version of SaveSelectedCustomFields. It checks the custom field and the
		/// agent separately, upserts one row, and optionally links an uploaded file.
		/// </summary>
		[HttpPost, Authorize(Roles = "resources_right"), OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
		public JsonResult SaveAgentCustomField(int id, int agentId, string value, string filename, long size = 0)
		{
			Guid fileGuid = Guid.Empty;

			// A non-blank file name replaces the submitted value. A whitespace-only name leaves
			// the value as given, yet still reaches the file step, which tests only IsNullOrEmpty.
			if (!string.IsNullOrWhiteSpace(filename))
				value = filename;

			CustomFieldPoco customField = daoFactory.CreateDaoCustomField(Transaction).Get(id);

			if (customField == null)
			{
				throw new ObjectNotFoundException(id, typeof(CustomFieldPoco));
			}
			if (!ScopeUtils.IsGrantedToCustomField(LoggedUser, customField))
			{
				throw new LocalizedException("Form_Grantable_out_of_scope");
			}
			AgentPoco agentPoco = daoFactory.CreateDaoAgent(Transaction).Get(agentId);

			if (agentPoco == null)
			{
				throw new ObjectNotFoundException(agentId, typeof(AgentPoco));
			}

			if (!ScopeUtils.IsGrantedToAgent(LoggedUser, agentPoco))
			{
				throw new LocalizedException("Form_Device_out_of_scope");
			}

			DaoAgentCustomField daoAgentCustomField = daoFactory.CreateDaoAgentCustomField(Transaction);
			// An existing row for this field and agent is updated in place; otherwise a new row is
			// created.
			CustomFieldAgentPoco customFieldAgent = daoAgentCustomField.Get(customField, agentPoco);

			if (customFieldAgent == null)
			{
				customFieldAgent = new CustomFieldAgentPoco
				{
					Agent = agentPoco,
					CustomField = customField,
					Value = value
				};

				daoAgentCustomField.Save(customFieldAgent);
			}
			else
			{
				customFieldAgent.Value = value;
				daoAgentCustomField.Update(customFieldAgent);
			}

			if (!string.IsNullOrEmpty(filename))
			{
				fileGuid = SaveFileForAgentCustomField(Transaction, filename, new List<CustomFieldAgentPoco> { customFieldAgent }, size);
			}

			var result = new
			{
				reference = fileGuid,
				filename = filename,
				size = size,
				customFieldId = id
			};
			// The refresh callback runs only after the transaction commits.
			Transaction.TransactionCommitted += () => { _asyncEngine.RefreshCustomFieldList(); _asyncEngine.RefreshDevicesList(); };

			return Json(result, JsonRequestBehavior.DenyGet);
		}
	}
}
