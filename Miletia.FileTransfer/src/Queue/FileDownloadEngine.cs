/*
 * Keeps an in-memory queue of pending direct downloads that authorises an agent to fetch one file.
 * CheckEntry finds an element by its Guid identifier and can create one with a random task id of
 * zero or below. CheckDownload later accepts a download only when an element with that id holds
 * the same file and agent. TerminateProcess removes an element, and a timer-driven CleanQueue
 * drops elements older than the validity time. The engine is a lazily created singleton, and queue
 * storage, locking and timers come from BaseCustomTaskEngine.
 */
using System;
using Miletia.Common.Manager.CustomTaskEngine;
using Miletia.Dao;
using Miletia.Manager.Common.Domain.Config;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace Miletia.FileTransfer.Queue
{
	public class FileDownloadEngine : BaseCustomTaskEngine<FileDownloadEngine, FileDownloadEngineSettings>
	{
		/// <summary>
		/// Instance de <see cref="FileDownloadEngine"/>
		/// </summary>
		public static FileDownloadEngine Instance =>
			LazyInitializer.EnsureInitialized(ref _fileDownloadEngineInstance, () => new FileDownloadEngine());

		/// <summary>
		/// Instance de <see cref="FileDownloadEngine"/>
		/// </summary>
		private static FileDownloadEngine _fileDownloadEngineInstance;

		/// <summary>
		/// Créé une instance de <see cref="FileDownloadEngine"/>
		/// </summary>
		private FileDownloadEngine() : base(new FileDownloadEngineSettings())
		{
		}

		/// <summary>
		/// Génère un id de tache non prévisible
		/// </summary>
		private static int NextTaskId()
		{
			// Four bytes from a cryptographic generator keep task ids from being predicted from
			// earlier ones.
			var bytes = new byte[4];
			using (var rng = RandomNumberGenerator.Create())
				rng.GetBytes(bytes);
			// Masking clears the sign bit, giving 0 to int.MaxValue; bytes that read as -5
			// (0xFFFFFFFB) become 2147483643.
			return BitConverter.ToInt32(bytes, 0) & int.MaxValue;
		}

		/// <summary>
		/// Vérifie si l'élément est présent dans la queue du moteur. <br/>
		/// Si l'élement n'est pas trouvé, le moteur peut le créer et l'ajouter à sa queue
		/// </summary>
		public override ICustomTaskEngineElement CheckEntry(IDaoContext context, CustomTaskEngineIdentifier queueIdentifier, bool allowCreation = false)
		{
			LogDebug(queueIdentifier.Id.ToString(), "check the FileDownloadQueue");
			// This lookup uses the Guid identifier, not the numeric task id.
			var fileDownloadElement = Get(queueIdentifier.Identifier) as FileDownloadElement;
			var fileDownloadElementExists = fileDownloadElement != null;

			if (!fileDownloadElementExists && allowCreation)
			{
				// Negating the random value gives ids from -int.MaxValue to 0, which never collide
				// with positive task ids and match the non-positive taskId that
				// DownloadHandlerBase passes to CheckDownload.
				var newFileDownloadElement = new FileDownloadElement
				{
					Id = 0 - NextTaskId(),
					QueueTime = DateTime.Now,
					AgentId = queueIdentifier.Id,
					FileId = queueIdentifier.FileIdentifier,
					Identifier = queueIdentifier.Identifier
				};

				LogInfo(queueIdentifier.Id.ToString(), "element is created successfuly with TaskId", newFileDownloadElement.Id.ToString());
				Add(newFileDownloadElement);

				fileDownloadElement = newFileDownloadElement;
			}
			else if (fileDownloadElementExists)
			{
				LogDebug(queueIdentifier.Id.ToString(), "element was found");
			}
			else if (!allowCreation)
			{
				LogDebug(queueIdentifier.Id.ToString(), "element was not found and can't be created");
			}

			return fileDownloadElement;
		}

		/// <summary>
		/// Termine le process – renvoie un succès
		/// </summary>
		public override bool TerminateProcess(IDaoContext context, Guid identifier)
		{
			var success = false;
			var fileDownload = Get(identifier);

			if (fileDownload != null)
			{
				// Count is logged before removal, so the logged size includes the element being
				// removed.
				LogInfo(identifier.ToString(), "element is removed from the queue, queueSize", Count().ToString());
				// The result is whatever Remove reports, so an element that is found but not
				// removed still yields false.
				success = Remove(fileDownload);
			}
			else
				LogWarn("TerminateProcess", "No item were removed from the FileDownloadQueue");

			return success;
		}

		/// <summary>
		/// Utilisé par Extension.cs pour l'autorisation de download
		/// </summary>
		public bool CheckDownload(int taskId, int fileId, int agentId)
		{
			LogDebug(agentId.ToString(), "check the download for this agent");
			// Get is called here with the int task id, unlike the Guid lookup in CheckEntry. The
			// id, file and agent must all match, so a queued id used by another agent or for
			// another file is rejected.
			return Get(taskId) is FileDownloadElement fileDownload &&
			       fileDownload.Id == taskId &&
			       fileDownload.FileId == fileId &&
			       fileDownload.AgentId == agentId;
		}

		/// <summary>
		/// Nettoyage periódique suite aux expirations des éléments
		/// </summary>
		protected override void CleanQueue(object source, System.Timers.ElapsedEventArgs e)
		{
			LogDebug("UpdateEngine", "FileDownloadQueue clean launched.");
			// lockInstance is held for the whole pass.
			lock (lockInstance)
			{
				try
				{
					// The loop runs over a snapshot because Remove changes the queue while it
					// iterates.
					var queueCopy = Queue.ToArray();
					foreach (var engineElement in queueCopy)
					{
						// With a validity of 45 minutes, an element queued 46 minutes ago is
						// removed and one queued 30 minutes ago stays.
						if (engineElement.QueueTime.AddMinutes(Settings.QueueItemValidityTime) < DateTime.Now)
						{
							LogWarn(engineElement.Id.ToString(), "An item is being cleaned from the FileDownloadQueue");
							Remove(engineElement);
						}
					}
				}
				catch (Exception exception)
				{
					// Errors are logged, not rethrown.
					LogError("An error occured while cleaning the queue of the FileDownloadQueue", exception);
				}
			}
		}

		/// <summary>
		/// Rien à faire ici.
		/// </summary>
		public override void SwitchEnabledState(bool enabled, OSFamily osFamily) =>
			LogWarn("FileDownloadEngine", "SwitchEnabledState was called");
	}

	/// <summary>
	/// A queue entry that ties a random task id of zero or below to one agent and one file, with
	/// the time it was queued, which drives its expiry.
	/// </summary>
	public class FileDownloadElement : ICustomTaskEngineElement
	{
		public int Id { get; set; }
		public DateTime QueueTime { get; set; }
		public Guid Identifier { get; set; }
		public int FileId { get; set; }
		public int AgentId { get; set; }

		public Guid FileIdentifier { get; }
	}

	/// <summary>
	/// Fixed values: at most 50 elements, a clean every 15 minutes and 45 minutes of validity. An
	/// expired element can therefore remain up to about 15 more minutes, roughly 60 in total.
	/// </summary>
	public class FileDownloadEngineSettings : ICustomTaskEngineSettings
	{
		/// <summary>
		/// Taille max de la queue
		/// </summary>
		public int QueueSize => 50;

		/// <summary>
		/// Protéger de <see cref="BaseCustomTaskEngine{TImplementation,TSettings}.CleanQueue" />, 0 pour désactiver, sinon expiration en minutes
		/// </summary>
		public int CleanQueueTiming => 15;

		/// <summary>
		/// Durée de validité d'un élément dans la queue en minutes
		/// </summary>
		public int QueueItemValidityTime => 45;
	}
}
