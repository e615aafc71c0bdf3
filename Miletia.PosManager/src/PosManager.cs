/*
 * Finds the point-of-service peripherals known to POS for .NET and builds a PointOfServiceModel
 * for each one, for an inventory list. GetPosPeripherals creates an instance of every device the
 * explorer reports, then passes each to ProcessPosDevice. That method opens, claims and enables
 * the device, reads its statistics and runs a health check, recording which stage failed as an
 * error type on the model. LoadStatsinPointOfServiceModel copies the Equipment section of the
 * statistics XML into the model. Errors are logged rather than thrown, so the caller always gets a
 * list, possibly empty.
 */
namespace Miletia.PosManager
{
	using Microsoft.PointOfService;

	using System;
	using System.Collections.Generic;
	using System.Xml;
    using Miletia.Common.Logging;
	using Miletia.Common.Models;
	using Miletia.Common.Agent;
	using Miletia.Common.Models.Inventory;

	public class PosManager
	{
		/// <summary>
		/// Returns one model for each created device that is a PosCommon; devices whose instance
		/// creation failed do not appear in the list at all.
		/// </summary>
		public IModelList<HardwareModel> GetPosPeripherals()
		{
			IModelList<HardwareModel> resultList = new ModelList<HardwareModel>();

			try
			{
				PosExplorer posExplorer = new PosExplorer();
				DeviceCollection deviceCollection = posExplorer.GetDevices();
				List<PosDevice> posDevices = new List<PosDevice>();
				bool opened = false;

				// All instances are created before any device is opened; a device whose
				// CreateInstance throws is logged and skipped.
				foreach (DeviceInfo deviceInfo in deviceCollection)
				{
					try
					{
						posDevices.Add(posExplorer.CreateInstance(deviceInfo));
					}
					catch (Exception ex)
					{
						Logger.GetLogger().Error("exception: {0} - {1}", ex.Message, ex.GetType().Name);
					}
				}

				foreach (PosDevice posDevice in posDevices)
				{
					PosCommon commonPos = null;
					PointOfServiceModel model = new PointOfServiceModel();
					opened = false;
					// By default Nothing >> Not Found
					model.ErrorType = PosErrorType.NOTFOUND;
					try
					{
						// If the cast yields null, ProcessPosDevice does nothing and the finally
						// block adds no model for this device.
						commonPos = posDevice as PosCommon;
						// An exception from Open escapes ProcessPosDevice, leaving opened false
						// and the model marked INSTANTIATION; errors from later stages are
						// recorded inside that method instead.
						opened = this.ProcessPosDevice(commonPos, model);
					}
					catch (PosControlException ex)
					{
						model.ErrorCode = ex.ErrorCode.ToString();
						model.ErrorCodeExtended = ex.ErrorCodeExtended.ToString();
						model.ErrorType = PosErrorType.INSTANTIATION;
						Logger.GetLogger().Error("exception: {0} - {1}", ex.Message, ex.GetType().Name);
					}
					catch (Exception ex)
					{
						model.ErrorType = PosErrorType.INSTANTIATION;
						Logger.GetLogger().Error("exception: {0} - {1}", ex.Message, ex.GetType().Name);
					}
					finally
					{
						if (commonPos != null)
						{
							model.ModelName = commonPos.DeviceName;
							// Close is called whenever Open succeeded, even when the claim or a
							// later step failed.
							if (opened)
							{
								commonPos.Close();
							}

							// Fill DateTime agent (for now DateTime only)
							model.LastConnectionDate = DateTime.UtcNow;
							resultList.Add(model);
						}
					}
				}
			}
			catch (Exception ex)
			{
				// A failure of the explorer itself is logged at debug level, and the method
				// returns whatever models were gathered before it.
				Logger.GetLogger().Debug("Fail To Find Pos Devices Exception Throwed");
				Logger.GetLogger().Debug("exception: {0} - {1}", ex.Message, ex.GetType().Name);
			}

			return resultList;
		}

		/// <summary>
		/// Returns true as soon as Open succeeds, whatever happens afterwards; exceptions from Open
		/// go to the caller. Claim, statistics and health-check failures each set ErrorType, so a
		/// later failure overwrites the stage recorded by an earlier one.
		/// </summary>
		private bool ProcessPosDevice(PosCommon commonPos, PointOfServiceModel model)
		{
			bool opened = false;
			if (commonPos != null)
			{
				commonPos.Open();
				opened = true;

				try
				{
					Logger.GetLogger().Debug("Try to claim {0}", commonPos.DeviceName);
					// Waits up to 10000 milliseconds (10 seconds) for exclusive access; the device
					// is claimed and enabled before statistics and health checks run.
					commonPos.Claim(10000);
					commonPos.DeviceEnabled = true;

					try
					{
                        var stats = commonPos.RetrieveStatistics(StatisticCategories.All);

						this.LoadStatsinPointOfServiceModel(stats, model);
					}
					catch (PosControlException ex)
					{
						model.ErrorCode = ex.ErrorCode.ToString();
						model.ErrorCodeExtended = ex.ErrorCodeExtended.ToString();
						model.ErrorType = PosErrorType.RETRIEVE_STATISTICS;
						Logger.GetLogger().Error(
							"Error during RetrieveStatistics execution of {1}: {0}",
							ex.Message,
							commonPos.DeviceName);
					}
					catch (Exception ex)
					{
						model.ErrorType = PosErrorType.RETRIEVE_STATISTICS;
						Logger.GetLogger().Error(
							"Error during RetrieveStatistics execution of {1}: {0}",
							ex.Message,
							commonPos.DeviceName);
					}

					try
					{
						// The text of the internal health check is stored only if the check does
						// not throw.
						commonPos.CheckHealth(HealthCheckLevel.Internal);
						model.CheckHealthState = commonPos.CheckHealthText;
					}
					catch (PosControlException ex)
					{
						model.ErrorCode = ex.ErrorCode.ToString();
						model.ErrorCodeExtended = ex.ErrorCodeExtended.ToString();
						model.ErrorType = PosErrorType.HEALTHCHECK;
						Logger.GetLogger().Debug("Failed To check PosDevice HEalth");
						Logger.GetLogger().Debug(ex);
					}
					catch (Exception ex)
					{
						model.ErrorType = PosErrorType.HEALTHCHECK;
						Logger.GetLogger().Debug("Failed To check PosDevice HEalth");
						Logger.GetLogger().Debug(ex);
					}
				}
				catch (PosControlException ex)
				{
					model.ErrorCode = ex.ErrorCode.ToString();
					model.ErrorCodeExtended = ex.ErrorCodeExtended.ToString();
					model.ErrorType = PosErrorType.CLAIM;
					Logger.GetLogger().Error("Error during claim execution of {1}: {0}", ex.Message, commonPos.DeviceName);
				}
				catch (Exception ex)
				{
					model.ErrorType = PosErrorType.CLAIM;
					Logger.GetLogger().Error("Error during claim execution of {1}: {0}", ex.Message, commonPos.DeviceName);
				}
			}

			return opened;
		}

		/// <summary>
		/// An empty string leaves the model unchanged, while malformed XML throws into the caller's
		/// statistics handler, which marks RETRIEVE_STATISTICS.
		/// </summary>
		private void LoadStatsinPointOfServiceModel(
			string xmlStats,
			PointOfServiceModel model)
		{
			XmlDocument stat = new XmlDocument();
			// With no resolver, external references in the statistics XML are not fetched.
			stat.XmlResolver = null;

			string xmlStatistic = xmlStats ;

			if (xmlStatistic.Length > 0)
			{
				stat.LoadXml(xmlStatistic);
				if (stat.DocumentElement != null)
				{
					foreach (XmlNode cat in stat.DocumentElement.ChildNodes)
					{
						// Only the Equipment category is read; all other statistic categories are
						// ignored.
						if (cat.Name == "Equipment")
						{
							foreach (XmlElement se in cat.ChildNodes)
							{
								switch (se.Name)
								{
									case "DeviceCategory":
										// The device category comes from the element's UPOS
										// attribute, while every other field uses the element's
										// inner text.
										model.DeviceCategory = se.GetAttribute("UPOS");
										break;
									case "ManufacturerName":
										model.ManufacturerName = se.InnerText;
										break;
									case "SerialNumber":
										model.SerialNumber = se.InnerText;
										break;
									case "FirmwareRevision":
										model.FirmwareRevision = se.InnerText;
										break;
									case "Interface":
										model.Interface = se.InnerText;
										break;
									case "InstallationDate":
										model.InstallationDate = se.InnerText;
										break;
								}
							}
						}
					}
				}
			}
		}
	}
}
