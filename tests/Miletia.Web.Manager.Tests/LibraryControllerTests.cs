using System.Security.Principal;
using System.Web.Mvc;
using Miletia.Controllers.Web.Common;
using Miletia.Dao;
using Miletia.Dao.Repository.Groups;
using Miletia.Manager.Common.Domain.Tasks;
using Miletia.Web.Manager.Controllers;
using Miletia.Web.Manager.Models.Library;
using Xunit;

namespace Miletia.Web.Manager.Tests
{
    /// <summary>
    /// The task templates library: the task being built is saved as a template and listed.
    /// </summary>
    [Collection("WebManager")]
    public class LibraryControllerTests
    {
        private readonly WebManagerFixture _manager;

        public LibraryControllerTests(WebManagerFixture manager)
        {
            _manager = manager;
            _manager.SetConfig("2fa_required", "false");
        }

        [Fact]
        public void TemplateSavedIsListedAndItsNameIsTakenInItsCategory()
        {
            var data = TasksControllerTests.SignIn(_manager, "ctrl2-library", out var sessionId);
            data.CurrentTaskWeb = new TaskPoco { Commands = new System.Collections.Generic.List<CommandPoco>() };
            string root;
            using (var context = DaoContext.Create())
            {
                root = context.Create<DaoGroupManual>().GetRootGroup().Id.ToString();
            }
            var user = new GenericPrincipal(new GenericIdentity("ctrl2-library", "Forms"), new[] { "template_right_all", "template_right_load" });
            ActionResult Save() => MvcCall.Invoke(_manager.Application, new LibraryController(), "Library", "SaveTaskTemplateAs", "POST", user, sessionId,
                "name", "ctrl2-template", "category", "0", "description", "saved by the test", "scope", root);

            Save();
            var listed = (System.Collections.Generic.List<TaskTemplate>)Assert.IsType<JsonResult>(
                MvcCall.Invoke(_manager.Application, new LibraryController(), "Library", "GetTaskTemplates", "POST", user, sessionId)).Data;

            Assert.Contains(listed, x => x.Name == "ctrl2-template" && x.Description == "saved by the test");
            // A second template of the same name in the same category is refused.
            Assert.Equal("TaskTemplatesLibrary_Error_TaskTemplateAlreadyInTargetCategory", Assert.IsType<ExceptionResult>(Assert.IsType<JsonResult>(Save()).Data).LocalizationKey);
        }

        [Fact]
        public void RuleRemovalIsAPostWithThePageToken()
        {
            var remove = typeof(LibraryController).GetMethod("RemoveAgentFromRule");

            Assert.True(remove.IsDefined(typeof(HttpPostAttribute), true));
            Assert.False(remove.IsDefined(typeof(HttpGetAttribute), true));
            Assert.True(remove.IsDefined(typeof(ValidateAntiForgeryTokenAttribute), true));
        }
    }
}
