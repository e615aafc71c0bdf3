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

			public ActionResult Preprocessed;

			protected override ActionResult PreprocessAction(Miletia.Dao.DaoTransaction daoTransaction)
			{
				return Preprocessed ?? throw new IOException("disk");
			}
		}

		// No System.Web HttpContext: under Mono, building one swaps the configuration system for the web one, and the
		// settings that AuthenticatorTests reads from App.config are gone for the rest of the run.
		private class Http : HttpContextBase
		{
			private readonly HttpResponseBase response = new Response();
			public override HttpResponseBase Response => response;
		}

		private class Response : HttpResponseBase
		{
			public override int StatusCode { get; set; }
			public override void Clear() { }
			public override void AddHeader(string name, string value) { }
		}

		private static ExceptionContext Fail(System.Exception exception, out HttpContextBase http)
		{
			http = new Http();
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

		[Fact]
		public void APreprocessedOrFailedPreprocessingTakesThePlaceOfTheAction()
		{
			var preprocessing = typeof(WebController).GetMethod("ExecuteActionPreprocessing", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
			var notFound = new HttpNotFoundResult();
			ActionExecutingContext answered = new ActionExecutingContext(), failed = new ActionExecutingContext();

			preprocessing.Invoke(new PageController { Preprocessed = notFound }, new object[] { answered });
			preprocessing.Invoke(new PageController(), new object[] { failed });

			// A result set on the context is what keeps MVC from running the action.
			Assert.Same(notFound, answered.Result);
			Assert.Equal(500, Assert.IsType<HttpStatusCodeResult>(failed.Result).StatusCode);
		}
	}
}
