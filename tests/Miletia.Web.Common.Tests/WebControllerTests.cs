using System.IO;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Miletia.Common.Utils;
using Miletia.Controllers.Web.Common;
using Xunit;

namespace Miletia.Web.Common.Tests
{
	public class WebControllerTests
	{
		private class PageController : WebController
		{
			public PageController() : base(new WebControllerConfiguration())
			{
			}

			public void Fail(ExceptionContext context)
			{
				OnException(context);
			}
		}

		private static ExceptionContext Fail(System.Exception exception, out HttpContextBase http)
		{
			http = new HttpContextWrapper(new HttpContext(new HttpRequest("", "http://localhost/Devices/List", ""), new HttpResponse(new StringWriter())));
			var controller = new PageController();
			var context = new ExceptionContext(new ControllerContext(http, new RouteData(), controller), exception);
			controller.Fail(context);
			return context;
		}

		[Fact]
		public void ExceptionsBecomeTheJsonErrorThePagesRead()
		{
			HttpContextBase http;
			var localized = Fail(new LocalizedException("Devices_NotFound"), out http);

			Assert.True(localized.ExceptionHandled);
			var error = Assert.IsType<ExceptionResult>(Assert.IsType<JsonResult>(localized.Result).Data);
			Assert.Equal("Devices_NotFound", error.LocalizationKey);
			Assert.Equal(500, http.Response.StatusCode);

			var redirect = Fail(new RedirectException { Target = "Login", TargetData = 3 }, out http);

			Assert.Equal("{\"target\":\"Login\",\"data\":3}", Assert.IsType<ContentResult>(redirect.Result).Content);
			Assert.Equal(500, http.Response.StatusCode);

			var other = Fail(new IOException("disk"), out http);

			Assert.False(other.ExceptionHandled);
			Assert.IsType<EmptyResult>(other.Result);
		}
	}
}
