using System;
using System.Collections.Generic;
using System.Web.Mvc;
using Miletia.Common.Agent;
using Miletia.Common.Command;
using Miletia.Common.Commands.ApplicationConfiguration;
using Miletia.Common.Commands.Common;
using Miletia.Common.Commands.DeviceSecurity;
using Miletia.Common.Commands.GeneralConfiguration;
using Miletia.Common.Commands.Imaging;
using Miletia.Common.Commands.UserExperience;
using Miletia.Common.Commands.WriteFilter;
using Miletia.Common.Models;
using Miletia.Common.Utils;
using Miletia.Common.Web;
using Miletia.Controllers.Web.AgentConfiguration.Controllers;
using Miletia.Controllers.Web.ApplicationConfiguration.Controllers;
using Miletia.Controllers.Web.DeviceSecurity.Controllers;
using Miletia.Controllers.Web.GeneralConfiguration.Controllers;
using Miletia.Controllers.Web.Imaging.Controllers;
using Miletia.Controllers.Web.Inventory.Controllers;
using Miletia.Controllers.Web.UserExperience.Controllers;
using Miletia.Controllers.Web.WriteFilter.Controllers;
using Miletia.Dao;
using Miletia.Dao.Repository.Common;
using Miletia.Manager.Common.Domain.Config;
using Miletia.Manager.Common.Domain.Inventory.System;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Manager.Common.Grid;
using Miletia.Manager.Engine;
using Newtonsoft.Json;
using Xunit;

namespace Miletia.Controllers.Web.Tests
{
	/// <summary>
	/// The running web application the controllers take their engines from (none registered here).
	/// </summary>
	public class TestApplication : GlobalCommon
	{
		public override string DownloadUrl => string.Empty;

		public override string GetServerUrl() => string.Empty;

		public override void AddAgent(AgentInfo agentInfo)
		{
		}

		public override void SynchronizeAgent(Guid agentIdentifier)
		{
		}

		public override void AddCommand(ICommand<IModelCommand> command, bool notify)
		{
		}
	}

	/// <summary>
	/// The agents table as the controller reads it, and the winget catalog's answer.
	/// </summary>
	public class KnownAgents : DaoFactory, ApplicationConfiguration.IWingetUtilsWrapper
	{
		public List<AgentPoco> Agents = new List<AgentPoco>();
		public string Manifest;

		public override DaoAgent CreateDaoAgent(DaoTransaction transaction) => new Table(this.Agents);

		public object GetManifest(string packageIdentifier, string packageVersion) => JsonConvert.DeserializeObject(this.Manifest);

		private class Table : DaoAgent
		{
			private readonly List<AgentPoco> agents;

			public Table(List<AgentPoco> agents) : base(null)
			{
				this.agents = agents;
			}

			public override IList<AgentPoco> Get(ICollection<Guid> guids) => this.agents.FindAll(a => guids.Contains(a.AgentIdentifier));
		}
	}

	public class ControllerTests
	{
		static ControllerTests()
		{
			new TestApplication();
			// The engine scans the loaded assemblies: load every controller part first.
			foreach (var type in new[] { typeof(WriteFilterController), typeof(DeviceAccountsController), typeof(GeneralConfigurationController), typeof(AgentConfigurationController), typeof(ImagingController), typeof(ApplicationConfigurationController), typeof(UserExperienceController) })
			{
				type.Assembly.GetTypes();
			}
		}

		/// <summary>
		/// Binds the action's parameter "command" from a posted form, as MVC's default binder does.
		/// </summary>
		private static T Posted<T>(params string[] fields)
		{
			var form = new FormCollection();
			for (int i = 0; i < fields.Length; i += 2)
			{
				form.Add("command." + fields[i], fields[i + 1]);
			}
			var context = new ModelBindingContext
			{
				ModelMetadata = ModelMetadataProviders.Current.GetMetadataForType(null, typeof(T)),
				ModelName = "command",
				ValueProvider = form
			};
			return (T)new DefaultModelBinder().BindModel(new ControllerContext(), context);
		}

		private static T Created<T>() where T : IController
		{
			// MVC's default controller activator creates controllers this way.
			return (T)Activator.CreateInstance(typeof(T));
		}

		[Fact]
		public void WriteFilterAlertFormOpensTheUwfMemoryAlertModule()
		{
			var command = Posted<WriteFilterUWFCommand>("Model.ActionExtended", "Alert", "Model.LowMemoryWarning", "80");

			Assert.Equal("/WriteFilter/UWFMemoryAlertModule", ControllerEngine.Instance.GetView(command));
			var view = (PartialViewResult)Created<WriteFilterController>().WriteFilterUWFModuleView(command);
			Assert.Equal(true, view.ViewData["UWFMemoryOrFilter"]);
			Assert.Same(command, view.Model);
		}

		[Fact]
		public void DeviceAccountPasswordGetsTheDeviceMacDigitsWhenTheEngineChecksTheCommand()
		{
			var command = Posted<DeviceAccountCommand>("Model.UserAccount", "kiosk", "Model.Password", "pass", "Model.PasswordGeneration", "Front", "Model.NumberDigits", "4");
			var response = new CommandResponsePoco
			{
				Command = new CommandPoco { BinaryCommand = command },
				TaskAssigned = new TaskAssignedPoco(new AgentPoco { MacAddress = "00:1A:2B:3C:4D:5E" }, new TaskPoco())
			};

			ControllerEngine.Instance.CheckCommand(command, command.WebGuid, response);

			Assert.Equal("pass4D5E", command.Model.Password);
		}

		[Fact]
		public void QueuedFirewallStateCommandOpensItsModule()
		{
			Assert.Equal("/DeviceSecurity/FirewallStateModule", ControllerEngine.Instance.GetView(new FirewallCommand()));
		}

		[Fact]
		public void InventoryPluginGridListsThePluginsOfTheDevice()
		{
			var grid = (Grid)Created<InventoryController>().CreatePluginTable(true).Data;

			Assert.Equal("/Plugins/GetPluginsFromAgentIncluded", grid.Options.Url);
			Assert.Equal(GridFormatter.agentPluginStateFormatter, grid.JsonColumns[grid.JsonColumns.Count - 1].formatter);
		}

		[Fact]
		public void FileDeployFormIsEscapedForItsModuleAndAnEmptyRemoteServicesPostIsRefused()
		{
			var command = Posted<FileDeployCommand>("Model.Path", @"C:\Files\a.txt", "Model.TargetPath", @"D:\In");
			var controller = Created<GeneralConfigurationController>();

			Assert.Equal("/GeneralConfiguration/FileDeployModule", ControllerEngine.Instance.GetView(command));
			Assert.Equal(string.Empty, ControllerEngine.Instance.GetView(new UploadFileCommand()));
			controller.FileDeployModuleView(command);
			Assert.Equal(@"C:\\Files\\a.txt", command.Model.Path);
			Assert.Equal("command", Assert.Throws<ArgumentNullException>(() => controller.RemoteServicesModule(null)).ParamName);
		}

		[Fact]
		public void OnlyTheArchiveCommandOpensTheFileArchiveModule()
		{
			Assert.Equal("/GeneralConfiguration/FileArchiveModule", ControllerEngine.Instance.GetView(new FileArchiveCommand()));
			Assert.Equal(string.Empty, ControllerEngine.Instance.GetView(new DownloadFileCommand()));
		}

		[Fact]
		public void AgentConfigurationFormIsShownInItsModule()
		{
			var command = Posted<AgentConfigurationCommand>("Model.SynchronisationPort", "7271", "Model.InventoryEnabled", "false");

			Assert.Equal("/AgentConfiguration/AgentConfigurationModule", ControllerEngine.Instance.GetView(command));
			var view = (PartialViewResult)Created<AgentConfigurationController>().AgentConfigurationModuleView(command);
			Assert.Equal("AgentConfigurationModule", view.ViewName);
			Assert.Equal(7271, ((AgentConfigurationCommand)view.Model).Model.SynchronisationPort);
		}

		[Fact]
		public void ImagingViewShowsTheStoredSysprepPathWithSingleBackslashes()
		{
			var command = Posted<ImagingCommand>("Model.Sysprepset", @"C:\\Sysprep\\unattend.xml");

			Assert.Equal("/Imaging/ImagingModule", ControllerEngine.Instance.GetView(command));
			Created<ImagingController>().ImagingModuleView(command);
			Assert.Equal(@"C:\Sysprep\unattend.xml", command.Model.Sysprepset);
		}

		[Fact]
		public void ApplicationFormOpensItsModuleAndAnInventoryDeploymentWithoutPackageIsRefused()
		{
			var command = Posted<ManageApplicationCommand>("Model.Path", "https://example.invalid/app.msi", "Model.Type", "Msi");
			var dto = new ManageApplicationFromInventoryDto { AgentIds = new List<Guid> { Guid.NewGuid() } };

			Assert.Equal("/ApplicationConfiguration/ManageApplicationModule", ControllerEngine.Instance.GetView(command));
			var error = Assert.Throws<LocalizedException>(() => Created<ApplicationConfigurationController>().ManageApplicationFromInventory(dto));
			Assert.Equal("ApplicationConfiguration_PackageAndDevicesRequired", error.LocalizationKey);
		}

		[Fact]
		public void InventoryDeploymentSkipsTheDevicesNoInstallerOfThePackageSuits()
		{
			var device = new AgentPoco { AgentIdentifier = Guid.NewGuid(), MachineName = "pc-32", OsLanguage = "en-US" };
			device.Inventory.OperatingSystem = new OperatingSystemPoco { Architecture = OsArchitecture._32_Bit };
			var data = new KnownAgents
			{
				Agents = { device },
				Manifest = "[{'installerType':'msi','installers':[{'architecture':'x64','installerLocale':'en-US','installerUrl':'https://example.invalid/app.msi'}]}]"
			};
			var controller = new ApplicationConfigurationController(new ApplicationConfigurationControllerConfiguration { DaoFactory = data, WingetUtils = data });

			var result = controller.ManageApplicationFromInventory(new ManageApplicationFromInventoryDto { PackageIdentifier = "Vendor.App", PackageVersion = "1.0", AgentIds = new List<Guid> { device.AgentIdentifier } });

			Assert.Equal(new[] { "pc-32" }, (List<string>)result.Data);
		}

		[Fact]
		public void WallpaperFormIsShownInItsModule()
		{
			var command = Posted<ConfigurationWallpaperCommand>("Model.Path", "wall.png");

			Assert.Equal("/UserExperience/ConfigurationWallpaperModule", ControllerEngine.Instance.GetView(command));
			var view = (PartialViewResult)Created<UserExperienceController>().ConfigurationWallpaperModuleView(command);
			Assert.Equal("ConfigurationWallpaperModule", view.ViewName);
		}
	}
}
