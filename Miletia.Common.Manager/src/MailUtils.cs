/*
 * Builds and sends notification mails over SMTP. GetMailFromTemplate loads a subject, body and
 * sender name from a theme's XML template and packs the format arguments into a MailSendModel.
 * SendMail then resolves the SMTP settings and sender, builds one MailMessage with
 * CreateMailMessage, and sends it separately to each recipient. After sending, attachments are
 * disposed and, when asked and every send succeeded, their files and stored records are removed by
 * DeleteAttachments. Failures are gathered and raised as one localised exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Mime;
using System.Text;
using System.Web.Hosting;
using System.Xml;
using Miletia.Async;
using Miletia.BaseConfiguration;
using Miletia.BaseConfiguration.Models;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Utils;
using Miletia.Dao;

namespace Miletia.Common.Manager
{
	public static class MailUtils
	{
		private static readonly ILogger _logger = Logger.GetLogger(typeof(MailUtils));

		private const string MAILS_TEMPLATE_FOLDER = "~/Content/themes/{0}/MailsTemplate/";

		/// <summary>
		/// Uses the configured sender address with the given display name, or the product name when
		/// none is given; a blank sender address throws.
		/// </summary>
		private static MailAddress GetMailSender(SmtpConfiguration smtpConfig, string displayName = null)
		{
			if (string.IsNullOrWhiteSpace(displayName))
			{
				displayName = OemConfiguration.ProductName;
			}

			if (string.IsNullOrWhiteSpace(smtpConfig.Sender))
			{
				throw new LocalizedException(22020116);
			}
			else
			{
				return new MailAddress(smtpConfig.Sender, displayName);
			}
		}

		/// <summary>
		/// The theme's template folder. Mails built off a request (the policies' threads) have no
		/// request to map it with; the folder is then taken under the application's root.
		/// </summary>
		private static string MapTemplatesPath(string theme)
		{
			var folder = string.Format(MAILS_TEMPLATE_FOLDER, theme);
			return HostingEnvironment.MapPath(folder) ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder.TrimStart('~', '/'));
		}

		/// <summary>
		/// Returns null when no template file is found in the theme or default folders, when the
		/// root has no children, or when subject or body is blank; only the missing-file case is
		/// logged.
		/// </summary>
		public static MailSendModel GetMailFromTemplate(string templateName, string managerName, string managerAddress, params string[] bodyArgs)
		{
			MailSendModel model = null;

			// Read mail template from custom theme model
			string templatesPath = MapTemplatesPath(OemConfiguration.Theme);
			string templateFilePath = templatesPath != null ? Path.Combine(templatesPath, templateName + ".xml") : null;

			// The default folder is tried only for a non-default theme whose template file is
			// missing.
			if (OemConfiguration.Theme != "default")
			{
				// Couldn't read mail template from custom theme model, fallback to default theme model then
				if (templateFilePath == null || !File.Exists(templateFilePath))
				{
					templatesPath = MapTemplatesPath("default");
					templateFilePath = templatesPath != null ? Path.Combine(templatesPath, templateName + ".xml") : null;
				}
			}

			if (templateFilePath != null && File.Exists(templateFilePath))
			{
				var xmlDoc = new XmlDocument();

				xmlDoc.Load(templateFilePath);

				// Only the first child node of the document is read as the mail element.
				var xmlMail = xmlDoc.HasChildNodes ? xmlDoc.ChildNodes[0] : null;

				if (xmlMail != null && xmlMail.HasChildNodes)
				{
					string subject = null;
					string body = null;
					string displayName = null;

					foreach (XmlNode node in xmlMail.ChildNodes)
					{
						switch (node.Name)
						{
							case "subject":
								subject = node.InnerText;
								break;
							case "body":
								// InnerXml keeps the body's HTML markup, while the subject takes
								// plain text.
								body = node.InnerXml;
								break;
							case "display-name":
								displayName = node.InnerXml;
								break;
						}
					}

					if (!string.IsNullOrWhiteSpace(subject) && !string.IsNullOrWhiteSpace(body))
					{
						// Placeholders are shared: {0} is the manager name, {1} the manager
						// address and {2} onward the body arguments, e.g. two body arguments give
						// four slots, filling {2} and {3}.
						var args = new object[2 + bodyArgs.Length];

						args[0] = managerName;
						args[1] = managerAddress;

						for (int i = 0; i < bodyArgs.Length; i++)
						{
							args[i + 2] = bodyArgs[i];
						}

						// The display name is formatted now; subject and body keep their
						// placeholders until CreateMailMessage formats them with BodyArgs. Without
						// a display-name element the manager name is used.
						displayName = displayName != null ? string.Format(displayName, args) : managerName;

						model = new MailSendModel
								{
									Subject = subject,
									Body = body,
									DisplayName = displayName,
									BodyArgs = args,
									Html = true
								};
					}
				}
			}
			else
			{
				_logger.Error("Unable to read mail template: {0}", templateFilePath);
			}

			return model;
		}

		public static void SendMail(MailSendModel model, SmtpConfiguration smtpConfig = null)
		{
			if (model == null)
			{
				throw new ArgumentNullException("model");
			}

			if (smtpConfig == null)
			{
				smtpConfig = ConfigurationManager.GetSmtpConfiguration();
			}
			// Same host and port checks as IsValid.
			if (smtpConfig == null || string.IsNullOrWhiteSpace(smtpConfig.Host) || smtpConfig.Port <= 0)
			{
				throw new LocalizedException(22020117);
			}

			var sender = GetMailSender(smtpConfig, model.DisplayName);

			// Blank addresses are dropped; a null or fully blank list throws.
			var recipients = model.To?.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
			if (recipients == null || recipients.Length == 0)
			{
				throw new LocalizedException(22020114);
			}

			var mail = CreateMailMessage(sender, model);

			var errors = new StringBuilder();

			var success = true;

			var errorCount = 0;

			// One message is reused: each recipient is added, sent to alone, and cleared in
			// finally, so a failed address does not carry into the next send and a failure does
			// not stop the loop.
			foreach (var recipient in recipients)
			{
				try
				{
					mail.To.Add(recipient);
					SendMail(smtpConfig, mail);
				}
				catch (Exception ex)
				{
					errors.AppendLine(string.Format("{0} - Unable to send mail to `{1}`: {2}", ++errorCount, recipient, ex.Message));

					// Any attachment over 100000 bytes adds a hint about the timeout to the error
					// text.
					if (mail.Attachments.Any(f => f.ContentStream.Length > 100000L))
					{
						errors.AppendLine("-> This may be caused by attachment size, you can try to extend timeout value in notification settings.");
					}

					success = false;
				}
				finally
				{
					mail.To.Clear();
				}
			}

			var attachmentsToDelete = new List<string>();

			// Attachments are disposed whatever the outcome; file paths are kept for deletion only
			// when DeleteAttachments is set and every send succeeded, and only for
			// FileStream-backed attachments, so byte-array ones are never deleted.
			foreach (var attachment in mail.Attachments)
			{
				if (model.DeleteAttachments && success)
				{
					var filestream = attachment.ContentStream as FileStream;
					if (filestream != null)
					{
						attachmentsToDelete.Add(filestream.Name);
					}
				}

				attachment.Dispose();
			}

			if (attachmentsToDelete.Any())
			{
				DeleteAttachments(attachmentsToDelete);
			}

			// One failure and several failures raise different localised messages, both carrying
			// the numbered error lines.
			switch (errorCount)
			{
				case 0:
					return;
				case 1:
					throw new LocalizedException(22020113, errors.ToString().Trim());
				default:
					throw new LocalizedException(22020115, errors.ToString().Trim());
			}
		}

		private static MailMessage CreateMailMessage(MailAddress sender, MailSendModel mailModel)
		{
			if (sender == null)
			{
				throw new ArgumentNullException("sender");
			}

			if (mailModel == null)
			{
				throw new ArgumentNullException("mailModel");
			}

			string subject, content;
			// Subject and body go through string.Format only when there are arguments, so braces
			// in text without arguments are left as written.
			if (mailModel.BodyArgs == null || mailModel.BodyArgs.Length == 0)
			{
				subject = !string.IsNullOrWhiteSpace(mailModel.Subject) ? mailModel.Subject : string.Empty;
				content = !string.IsNullOrWhiteSpace(mailModel.Body) ? mailModel.Body : string.Empty;
			}
			else
			{
				subject = !string.IsNullOrWhiteSpace(mailModel.Subject) ? string.Format(mailModel.Subject, mailModel.BodyArgs) : string.Empty;
				content = !string.IsNullOrWhiteSpace(mailModel.Body) ? string.Format(mailModel.Body, mailModel.BodyArgs) : string.Empty;
			}

			var mail = new MailMessage
					   {
						   From = sender,
						   SubjectEncoding = Encoding.UTF8,
						   Subject = subject,
						   IsBodyHtml = mailModel.Html,
						   BodyEncoding = Encoding.UTF8,
						   DeliveryNotificationOptions = DeliveryNotificationOptions.OnFailure
					   };

			// With pictures and non-empty content, the body goes into a text/html alternate view
			// carrying the pictures as linked resources; otherwise it is set as the plain Body.
			if (!string.IsNullOrWhiteSpace(content) && mailModel.Pictures != null && mailModel.Pictures.Count > 0)
			{
				var view = AlternateView.CreateAlternateViewFromString(content, null, "text/html");

				AddPicturesToView(view, mailModel.Pictures);

				mail.AlternateViews.Add(view);
			}
			else
			{
				mail.Body = content;
			}

			mail.Attachments.Add(mailModel.FilesToAttach);

			return mail;
		}

		/// <summary>
		/// Each entry's key becomes the attachment name; a string value is opened as a file path
		/// and a byte array is wrapped in a memory stream, while values of other types are logged
		/// and skipped. A null or empty dictionary adds nothing.
		/// </summary>
		private static void Add(this AttachmentCollection attachments, IDictionary<string, object> filesToAttach)
		{
			if (filesToAttach == null || filesToAttach.Count == 0)
			{
				return;
			}

			foreach (var fileKey in filesToAttach.Keys)
			{
				object attachment;
				if (!string.IsNullOrWhiteSpace(fileKey) && filesToAttach.TryGetValue(fileKey, out attachment))
				{
					Attachment file;
					var filePath = attachment as string;
					if (filePath != null)
					{
						file = new Attachment(new FileStream(filePath, FileMode.Open), fileKey);
					}
					else
					{
						var fileBytes = attachment as byte[];
						if (fileBytes != null)
						{
							file = new Attachment(new MemoryStream(fileBytes), fileKey, "application/octet-stream");
						}
						else
						{
							_logger.Warn(string.Format("Unsupported attachment type for key '{0}': {1}", fileKey, attachment.GetType()));
							continue;
						}
					}

					attachments.Add(file);
				}
			}
		}

		/// <summary>
		/// A string value is a path appended to the application base directory, and its file name
		/// without extension becomes the content id, e.g. a path ending logo.png gives logo. Byte
		/// arrays use the key as content id. Blank keys, null values and other types are skipped.
		/// </summary>
		private static void AddPicturesToView(AlternateView view, IDictionary<string, object> pictures)
		{
			foreach (var picKey in pictures.Keys)
			{
				object image;
				if (string.IsNullOrWhiteSpace(picKey) || !pictures.TryGetValue(picKey, out image) || image == null)
				{
					continue;
				}

				LinkedResource pic;

				var imageRelPath = image as string;
				if (imageRelPath != null)
				{
					var imagePath = AppDomain.CurrentDomain.BaseDirectory + imageRelPath;
					pic = new LinkedResource(imagePath) { ContentId = Path.GetFileNameWithoutExtension(imagePath) };
				}
				else
				{
					var imageBytes = image as byte[];
					if (imageBytes == null)
					{
						continue;
					}

					pic = new LinkedResource(new MemoryStream(imageBytes)) { ContentType = new ContentType("application/octet-stream"), TransferEncoding = TransferEncoding.Base64, ContentId = picKey };
				}

				view.LinkedResources.Add(pic);
			}
		}

		/// <summary>
		/// Deletes the files and their stored records in one transaction, then refreshes the
		/// downloads list once it commits. Errors are logged as warnings and not rethrown, and the
		/// session is closed in every case.
		/// </summary>
		private static void DeleteAttachments(IList<string> attachmentsToDelete)
		{
			var daoFactory = new DaoFactory();
			var daoTransaction = daoFactory.CreateDaoTransaction();
			daoTransaction.Begin(false);
			try
			{
				var daoFileBase = daoFactory.CreateDaoFileBase(daoTransaction);

				foreach (var f in attachmentsToDelete)
				{
					// The file name after the last backslash must parse as a Guid, the record key;
					// otherwise Guid.Parse throws and the catch below logs it.
					var filePocoKey = Guid.Parse(f.Split('\\').Last());
					var filePoco = daoFileBase.Get(filePocoKey);

					var fileinfo = new FileInfo(f);

					if (fileinfo.Exists)
					{
						fileinfo.Delete();
					}

					daoFileBase.Delete(filePoco);
				}
				// Subscribed before Commit so the refresh runs on the commit made just below.
				daoTransaction.TransactionCommitted += () =>
				{
					AsyncRequestEngine.Instance.RefreshDownloadsList();
				};
				daoTransaction.Commit();
			}
			catch (Exception ex)
			{
				_logger.Warn("An error occurred while deleting mail attachments: " + ex.Message);
			}
			finally
			{
				daoTransaction.CloseSession();
			}
		}

		private static void SendMail(SmtpConfiguration smtpConfig, MailMessage mail)
		{
			// Called once per recipient, building a new client each time after requesting TLS 1.2.
			Utils.Utils.EnsureSecurityProtocol(SecurityProtocolType.Tls12);

			// Without a login the mail goes without explicit credentials; Mono's client refuses
			// default (Windows) credentials, so they are only asked for on .NET Framework.
			var anonymous = string.IsNullOrWhiteSpace(smtpConfig.Login) && string.IsNullOrWhiteSpace(smtpConfig.EncryptedPassword);
			var smtp = new SmtpClient
				{
					Host = smtpConfig.Host,
					Port = smtpConfig.Port,
					Timeout = (int)smtpConfig.Timeout,
					DeliveryMethod = SmtpDeliveryMethod.Network,
					EnableSsl = smtpConfig.UseSsl,
					UseDefaultCredentials = anonymous && Type.GetType("Mono.Runtime") == null
				};

			// With a login or password set, the stored password must decrypt; if it does not, the
			// send fails with a localised exception before connecting.
			if (!anonymous)
			{
				string smtpPassword;
				if (!Utils.Utils.TryDecryptPassword(smtpConfig.EncryptedPassword, out smtpPassword))
				{
					throw new LocalizedException(22020118);
				}

				smtp.Credentials = new NetworkCredential(smtpConfig.Login, smtpPassword);
			}

			smtp.Send(mail);
		}

		/// <summary>
		/// True only for a non-null configuration with a non-blank host and a positive port; sender
		/// and credentials are not checked.
		/// </summary>
		public static bool IsValid(this SmtpConfiguration smtpConfig)
		{
			if (smtpConfig == null)
			{
				return false;
			}

			if (string.IsNullOrWhiteSpace(smtpConfig.Host) || smtpConfig.Port <= 0)
			{
				return false;
			}

			return true;
		}
	}
}
