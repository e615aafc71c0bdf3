/*
 * Copies agent settings and disk figures between persisted entities and API or agent models at the
 * 1.6.0 adapter level. LoadEntity overloads write a model's values onto a poco. ExtractModel
 * overloads read a poco back into a model passed by ref, and they create that model when it
 * arrives null. Several overloads call the base adapter first and then add or replace fields, so
 * the base class's mapping runs before this level's. Most overloads return false when an input is
 * null, and the agent-setting LoadEntity overloads also log which input was missing.
 */
using Miletia.Common;
using Miletia.Common.Agent;
using Miletia.Common.Models.Common;
using Miletia.Common.Models.DeviceConfiguration;
using Miletia.Common.Models.Inventory;
using Miletia.Common.Models.Monitor;
using Miletia.Manager.Common;
using Miletia.Manager.Common.Domain.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Inventory.Drive;
using Miletia.Manager.Common.Domain.Inventory.System;
using Miletia.Web.Api.Models;
using Miletia.Web.Server.Administration;

namespace Miletia.Dao.Adapter.Manager
{
    public class ManagerAdapter_1_6_0 : ManagerAdapter_1_4_0
    {
        /// <summary>
        /// Passes a null transaction to the transactional constructor.
        /// </summary>
        public ManagerAdapter_1_6_0() : this((DaoTransaction)null) { }

        public ManagerAdapter_1_6_0(DaoTransaction transaction)
            : base(transaction)
        {
            // The constructors in this chain reassign MinVersion and Parser after the base
            // constructor has run, so the most derived class's values are the ones left on the
            // instance.
            MinVersion = new System.Version(1, 6, 0);
            // The parser is given this adapter instance.
            Parser = new WrapParserV1(this);
        }


        /// <summary>
        /// Copies the enabled flag and the name list onto the poco. Returns true only when both
        /// arguments are non-null; otherwise it logs which one was null and leaves the poco
        /// unchanged.
        /// </summary>
        protected virtual bool LoadEntity(AgentPoco agentPoco, ConfigurationNTPModel ntpDto)
        {
            bool res = false;
            if (agentPoco != null && ntpDto != null)
            {
                agentPoco.NTPEnabled = ntpDto.NtpEnabled;
                agentPoco.NTPNames = ntpDto.NtpNames;
                res = true;
            }
            else
            {
                _logger.Error("agentPoco is null ? : {0},ntpDto is null ? : {1}", agentPoco == null, ntpDto == null);
                res = false;
            }

            return res;
        }

        /// <summary>
        /// A null poco yields false without logging and leaves result as it was passed in. A null
        /// result is replaced by a new model, so callers may pass null and get a filled instance
        /// back.
        /// </summary>
        protected virtual bool ExtractModel(AgentPoco poco, ref ConfigurationNTPModel result)
        {
            bool res = true;
            if (poco == null)
            {
                res = false;
            }
            else
            {
                if (result == null)
                {
                    result = new ConfigurationNTPModel();
                }
                result.NtpNames = poco.NTPNames;
                result.NtpEnabled = poco.NTPEnabled;
            }
            return res;
        }

        /// <summary>
        /// Proxy settings are stored through the base proxy overload. The null check below decides
        /// the final result, whatever the first call returned.
        /// </summary>
        protected virtual bool LoadEntity(AgentPoco agentPoco, ConfigurationProxyModel proxyDto)
        {
            bool res = false;
            res = base.LoadEntity(agentPoco, proxyDto);

            if (agentPoco != null && proxyDto != null)
            {
                base.LoadEntity(agentPoco, proxyDto);
                res = true;
            }
            else
            {
                _logger.Error("agentPoco is null ? : {0},proxyDto is null ? : {1}", agentPoco == null, proxyDto == null);
                res = false;
            }


            return res;
        }

        /// <summary>
        /// Creates result when it is null and lets the base proxy overload fill it. Returns true
        /// for any non-null agentPoco, whatever the base call returns.
        /// </summary>
        protected virtual bool ExtractModel(AgentPoco agentPoco, ref ConfigurationProxyModel result)
        {
            bool res = true;
            if (agentPoco == null)
            {
                res = false;
            }
            else
            {
                if (result == null)
                {
                    result = new ConfigurationProxyModel();
                }
                base.ExtractModel(agentPoco, ref result);
            }

            return res;
        }

        /// <summary>
        /// Runs the base mapping first, then adds the operating system type and the OS family that
        /// GetOSFamily derives from it. When both arguments are present, the base result is
        /// returned. If either is null, the method logs and returns false, whatever the base call
        /// returned.
        /// </summary>
        protected override bool LoadEntity(AgentPoco agentPoco, AgentInfo agentDto)
        {
            bool res = false;

            res = base.LoadEntity(agentPoco, agentDto);
            if (agentPoco != null && agentDto != null)
            {
                agentPoco.OperatingSystemType = agentDto.OperatingSystemType;
                agentPoco.OSFamily = agentDto.OperatingSystemType.GetOSFamily();
            }
            else
            {
                _logger.Error("agentPoco is null ? : {0},agentDto is null ? : {1}", agentPoco == null, agentDto == null);
                res = false;
            }

            return res;
        }

        /// <summary>
        /// Unlike the NTP overload, res starts true and is cleared only on null input. The poco's
        /// Domain is overwritten with the model's value, even when that value is null.
        /// </summary>
        protected virtual bool LoadEntity(AgentPoco agentPoco, ConfigurationDomainModel domainDto)
        {
            bool res = true;
            if (agentPoco != null && domainDto != null)
            {
                agentPoco.Domain = domainDto.Domain;
            }
            else
            {
                _logger.Error("agentPoco is null ? : {0},domainDto is null ? : {1}", agentPoco == null, domainDto == null);
                res = false;
            }

            return res;
        }

        /// <summary>
        /// Mirrors the domain load. A null poco gives false with result untouched, and a null
        /// result is created before Domain is copied.
        /// </summary>
        protected virtual bool ExtractModel(AgentPoco agentPoco, ref ConfigurationDomainModel result)
        {
            bool res = true;
            if (agentPoco == null)
            {
                res = false;
            }
            else
            {
                if (result == null)
                {
                    result = new ConfigurationDomainModel();
                }
                result.Domain = agentPoco.Domain;
            }

            return res;
        }

        /// <summary>
        /// Parses the model's free and total size strings as longs and scales each by 1024 * 1024.
        /// For example, DiskFree "512" becomes 512 * 1048576 = 536870912. Null arguments return
        /// false without logging, and blank strings log both raw values and return false.
        /// </summary>
        protected virtual bool LoadEntity(DriveDiskPoco poco, DiskDriveInformationsModel model)
        {
            bool res = false;

            if (poco != null && model != null)
            {
                if (!string.IsNullOrWhiteSpace(model.DiskFree) && !string.IsNullOrWhiteSpace(model.DiskSize))
                {
                    try
                    {
                        poco.Free = long.Parse(model.DiskFree) * 1024 * 1024;
                        poco.Size = long.Parse(model.DiskSize) * 1024 * 1024;
                    }
                    catch (System.Exception ex)
                    {
                        // A FormatException or OverflowException from long.Parse is logged by its
                        // message and not rethrown. Because Free is assigned before Size is
                        // parsed, Free may already hold its new value when only DiskSize fails.
                        _logger.Error(ex.Message);
                    }
                    res = true;
                }
                else
                {
                    _logger.Error("Impossible to parse null or empty value for DiskFree ({0}) or DiskSize ({1})", model.DiskFree, model.DiskSize);
                }
            }
            return res;
        }

        protected bool LoadEntity(ApplicationRunningPoco poco, ApplicationModel model)
        {
            return true;
        }

        protected bool LoadEntity(AgentPoco poco, MonitoringRuleModel model)
        {
            return true;
        }
    }
}
