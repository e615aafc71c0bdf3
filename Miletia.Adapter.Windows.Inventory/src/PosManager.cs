/*
 * Lists the point-of-service peripherals that POS for .NET can see and returns one
 * PointOfServiceModel per device. GetPosPeripherals opens, claims and enables each device, then
 * reads its device statistics and runs an internal health check. The statistics come back as XML,
 * which LoadStatsinPointOfServiceModel parses into the same model. A failure at any stage is
 * recorded in that model's ErrorType and, for PosControlException, in its error codes, so one
 * faulty device does not stop the others. A device that passes every stage keeps the initial
 * DeviceNotFoundAtFirst value.
 */
using System.Collections.Generic;
using Microsoft.PointOfService;
using Miletia.Common.Agent;
using Miletia.Common.Logging;
using Miletia.Common.Models;
using Miletia.Common.Models.Inventory;
using System;
using System.Xml;

namespace Miletia.Adapter.Windows.Inventory
{
    public class PosManager
    {
        public IModelList<HardwareModel> GetPosPeripherals()
        {
            IModelList<HardwareModel> hardwareModels = new ModelList<HardwareModel>();
            try
            {
                PosExplorer posExplorer = new PosExplorer();
                DeviceCollection foundPos = posExplorer.GetDevices();
                List<PosDevice> foundDevices = new List<PosDevice>();

                foreach (DeviceInfo deviceInformation in foundPos)
                {
                    // Every instance is created before any device is opened. If CreateInstance
                    // throws, the outer catch ends the whole scan and an empty list is returned.
                    foundDevices.Add(posExplorer.CreateInstance(deviceInformation));
                }

                foreach (PosDevice currentDevice in foundDevices)
                {
                    bool claimed = false;
                    PosCommon posDevice = null;
                    var model = new PointOfServiceModel();
                    // Each failing stage below overwrites this value. A statistics failure
                    // followed by a health-check failure therefore ends as
                    // DeviceHealthCheckFailed, with the error codes of the last
                    // PosControlException.
                    model.ErrorType = PosErrorType.DeviceNotFoundAtFirst;

                    try
                    {
                        // If the device is not a PosCommon, the as-cast yields null. Open then
                        // throws NullReferenceException, and the finally block leaves this device
                        // out of the result.
                        posDevice = currentDevice as PosCommon;
                        posDevice.Open();
                        // This flag is set only after Open succeeds, so Close in the finally block
                        // runs only on a device that was actually opened.
                        claimed = true;

                        try
                        {
                            Logger.GetLogger().Debug("Try to claim {0}", posDevice.DeviceName);
                            // The claim timeout is in milliseconds: 10 * 1000 waits up to 10
                            // seconds for exclusive access.
                            posDevice.Claim(10 * 1000);
                            posDevice.DeviceEnabled = true;
                            try
                            {
                                // Statistics and the health check have separate handlers, so a
                                // statistics failure still lets the health check run.
                                var xmlStats = posDevice.RetrieveStatistics(StatisticCategories.Device);
                                LoadStatsinPointOfServiceModel(xmlStats, model);
                            }
                            catch (PosControlException ex)
                            {
                                model.ErrorCode = ex.ErrorCode.ToString();
                                model.ErrorCodeExtended = ex.ErrorCodeExtended.ToString();
                                model.ErrorType = PosErrorType.StatisticsNotAvailable;
                                Logger.GetLogger().Error(
                                    "Error during RetrieveStatistics execution of {1}: {0}",
                                    ex.Message,
                                    posDevice.DeviceName);
                            }
                            catch (Exception ex)
                            {
                                model.ErrorType = PosErrorType.StatisticsNotAvailable;
                                Logger.GetLogger().Error(
                                    "Error during RetrieveStatistics execution of {1}: {0}",
                                    ex.Message,
                                    posDevice.DeviceName);
                            }
                            try
                            {
                                posDevice.CheckHealth(HealthCheckLevel.Internal);
                                // CheckHealthText is read only after CheckHealth returns, so a
                                // failed check leaves CheckHealthState unset.
                                model.CheckHealthState = posDevice.CheckHealthText;
                            }
                            catch (PosControlException ex)
                            {
                                model.ErrorCode = ex.ErrorCode.ToString();
                                model.ErrorCodeExtended = ex.ErrorCodeExtended.ToString();
                                model.ErrorType = PosErrorType.DeviceHealthCheckFailed;
                                Logger.GetLogger().Debug("Failed To check PosDevice HEalth");
                                Logger.GetLogger().Debug(ex);
                            }
                            catch (Exception ex)
                            {
                                model.ErrorType = PosErrorType.DeviceHealthCheckFailed;
                                Logger.GetLogger().Debug("Failed To check PosDevice HEalth");
                                Logger.GetLogger().Debug(ex);
                            }
                        }
                        catch (PosControlException ex)
                        {
                            // This handler is reached when Claim or enabling the device throws.
                            // The statistics and health steps catch their own exceptions and do
                            // not reach it.
                            model.ErrorCode = ex.ErrorCode.ToString();
                            model.ErrorCodeExtended = ex.ErrorCodeExtended.ToString();
                            model.ErrorType = PosErrorType.DeviceFoundNotAvailable;
                            Logger.GetLogger().Error(
                                "Error during claim execution of {1}: {0}",
                                ex.Message,
                                posDevice.DeviceName);
                        }
                        catch (Exception ex)
                        {
                            model.ErrorType = PosErrorType.DeviceFoundNotAvailable;
                            Logger.GetLogger().Error(
                                "Error during claim execution of {1}: {0}",
                                ex.Message,
                                posDevice.DeviceName);
                        }
                    }
                    catch (PosControlException ex)
                    {
                        // This handler covers a failed Open and the null-cast case.
                        model.ErrorCode = ex.ErrorCode.ToString();
                        model.ErrorCodeExtended = ex.ErrorCodeExtended.ToString();
                        model.ErrorType = PosErrorType.DeviceInError;
                        Logger.GetLogger().Error("exception: {0} - {1}", ex.Message, ex.GetType().Name);
                    }
                    catch (Exception ex)
                    {
                        model.ErrorType = PosErrorType.DeviceInError;
                        Logger.GetLogger().Error("exception: {0} - {1}", ex.Message, ex.GetType().Name);
                    }
                    finally
                    {
                        // Only devices that were cast successfully are named, timestamped in UTC
                        // and added to the result. An exception from Close is not caught here; the
                        // outer handler then ends the scan, keeping the models already added.
                        if (posDevice != null)
                        {
                            model.ModelName = posDevice.DeviceName;
                            if (claimed)
                            {
                                posDevice.Close();
                            }
                            model.LastConnectionDate = DateTime.UtcNow;
                            hardwareModels.Add(model);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.GetLogger().Debug("Fail To Find Pos Devices Exception Throwed");
                Logger.GetLogger().Debug("exception: {0} - {1}", ex.Message, ex.GetType().Name);
            }
            // On any outer failure, the list holds whatever was gathered before the exception.
            return hardwareModels;
        }

        /// <summary>
        /// An empty string leaves the model unchanged. Null, malformed XML, or a comment inside
        /// Equipment throws. The last case fails because the foreach casts every child to
        /// XmlElement. Any of these is caught by the caller and recorded as StatisticsNotAvailable.
        /// </summary>
        private void LoadStatsinPointOfServiceModel(string xmlStats, PointOfServiceModel model)
        {
            XmlDocument xmlDocument = new XmlDocument();
            // With a null resolver, external entities and DTD references in the statistics XML are
            // not fetched.
            xmlDocument.XmlResolver = null;
            string data = xmlStats;
            if (data.Length > 0)
            {
                xmlDocument.LoadXml(data);
                // Only direct children of the root element named Equipment are examined. Elements
                // at other depths are ignored.
                foreach (XmlNode firstLevelNode in xmlDocument.DocumentElement.ChildNodes)
                {
                    if (firstLevelNode.Name == "Equipment")
                    {
                        foreach (XmlElement childNode in firstLevelNode.ChildNodes)
                        {
                            switch (childNode.Name)
                            {
                                case "DeviceCategory":
                                    // The category comes from the UPOS attribute, not the element
                                    // text; GetAttribute gives an empty string when that attribute
                                    // is missing. Unrecognised element names are skipped, and a
                                    // repeated element overwrites the earlier value.
                                    model.DeviceCategory = childNode.GetAttribute("UPOS");
                                    break;
                                case "ManufacturerName":
                                    model.ManufacturerName = childNode.InnerText;
                                    break;
                                case "SerialNumber":
                                    model.SerialNumber = childNode.InnerText;
                                    break;
                                case "FirmwareRevision":
                                    model.FirmwareRevision = childNode.InnerText;
                                    break;
                                case "Interface":
                                    model.Interface = childNode.InnerText;
                                    break;
                                case "InstallationDate":
                                    model.InstallationDate = childNode.InnerText;
                                    break;
                            }
                        }
                    }
                }
            }
        }
    }
}
