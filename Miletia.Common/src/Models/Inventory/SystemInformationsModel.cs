using System;
using Miletia.Common.Models.Monitor;

namespace Miletia.Common.Models.Inventory
{
    /// <summary>
    /// System part of the inventory.
    /// </summary>
    [Serializable]
    public class SystemInformationsModel : IModelCommand
    {
        public int MessageNumber { get; set; }

        public string[] MessageParams { get; set; }

        public string Message { get; set; }

        public ProcessorModel Processor { get; set; }

        public NetworkInterfaceModel Network { get; set; }

        public ComputerSystemInformationsModel ComputerSystem { get; set; }

        public IModelList<ApplicationsModel> ApplicationsModels { get; set; }

        public OperatingSystemInformationsModel OperatingSystem { get; set; }

        public IModelList<ServiceModel> Services { get; set; }

        public IModelList<QfeModel> QfeModels { get; set; }
    }
}
