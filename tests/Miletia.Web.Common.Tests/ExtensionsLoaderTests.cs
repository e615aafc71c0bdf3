using System;
using System.Collections.Generic;
using System.Web.Routing;
using Miletia.Web.Manager.Extension;
using Xunit;

namespace Miletia.Web.Common.Tests
{
	public class ExtensionsLoaderTests
	{
		private class RecordingExtension : IExtensionConfigurable, IExtensionRoutable, IExtensionStartable
		{
			public readonly List<string> Calls = new List<string>();
			public bool FailConfigure;

			public IManager Manager => null;

			public void Configure()
			{
				Calls.Add("configure");
				if (FailConfigure)
				{
					throw new InvalidOperationException("configuration failed");
				}
			}

			public void AddRoutes(RouteCollection routes)
			{
				Calls.Add("routes");
				routes.Add("ExtensionsLoaderTests" + GetHashCode(), new Route("ext/" + GetHashCode(), new StopRoutingHandler()));
			}

			public void Start()
			{
				Calls.Add("start");
			}
		}

		[Fact]
		public void ExtensionsAreConfiguredRoutedAndStartedOnceEvenWhenAnotherFails()
		{
			var failing = new RecordingExtension { FailConfigure = true };
			var extension = new RecordingExtension();
			ExtensionsLoader.Instance.AddExtension(failing);
			ExtensionsLoader.Instance.AddExtension(extension);
			ExtensionsLoader.Instance.AddExtension(extension);

			ExtensionsLoader.Instance.InitializeExtensions();

			Assert.Equal(new[] { "configure", "routes", "start" }, extension.Calls);
			Assert.Equal(new[] { "configure", "routes", "start" }, failing.Calls);
			Assert.NotNull(RouteTable.Routes["ExtensionsLoaderTests" + extension.GetHashCode()]);
			Assert.Same(failing, ExtensionsLoader.Instance.GetExtension<RecordingExtension>());
		}
	}
}
