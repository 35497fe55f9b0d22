/*
 * Exercises the project controller against the shared database. Each test makes its own user with
 * TestSupport.NewUser and adds a project through AddProject. It then calls a controller action and
 * reads the outcome back, either through GetProject or straight from the BackEndDB and audit log
 * collections. Results are turned into JSON tokens by TestSupport.Json, so assertions index into
 * "output", "statusCode" and "message". Because the tests share collections, every query filters
 * by the ids the test itself created rather than expecting empty collections.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BackEndTemplate.App_Start;
using BackEndTemplate.Controllers;
using BackEndTemplate.Models;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BackEndTemplate.Tests
{
    public class ProjectControllerTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so every test gets a fresh
        /// controller with its own request context and a fresh database handle.
        /// </summary>
        readonly ProjectController controller = TestSupport.Controller<ProjectController>();
        readonly BackEndDB db = new BackEndDB();

        /// <summary>
        /// Returns the new project's id from output._project._id. The default name "Shop" is what
        /// the first test asserts on.
        /// </summary>
        async Task<string> AddProject(ApplicationUser owner, string name = "Shop")
        {
            var json = TestSupport.Json(await controller.AddProject(new AddProjectModel { name = name, userId = owner.Id }));
            return (string)json["output"]["_project"]["_id"];
        }

        /// <summary>
        /// After a deletion this yields a token of type Null rather than throwing, so callers check
        /// its Type before indexing into it.
        /// </summary>
        async Task<JToken> GetProject(string id)
        {
            return TestSupport.Json(await controller.GetProject(id))["output"]["_project"];
        }

        [Fact]
        public async Task AddProjectStoresTheProjectItsDefaultDepartmentAndAnAuditRecord()
        {
            var owner = TestSupport.NewUser();
            var id = await AddProject(owner);

            var project = await GetProject(id);
            Assert.Equal("Shop", (string)project["name"]);
            Assert.Equal(owner.EmailAddress, (string)project["createdBy"]);
            Assert.Equal(owner.Id, (string)project["users"][0]["id_user"]);
            Assert.Equal("owner", (string)project["users"][0]["role"]);
            // The filter on project id, the Default flag and the creator keeps departments made by
            // other tests out of the count, so exactly one is expected.
            Assert.Equal(1, db.DepartmentsCollection.CountDocuments(d => d.projectId == id && d.Default && d.createdByID == owner.Id));
            // The audit record stores the owner's email address in userId, not the user id. A
            // count of one holds because NewUser puts a random suffix into every email.
            Assert.Equal(1, new AuditLogDB().AuditLogCollection.CountDocuments(a => a.eventType == "Add Project" && a.userId == owner.EmailAddress));
        }

        [Fact]
        public async Task AddProjectForAnUnknownUserAnswersTheError()
        {
            // A freshly generated ObjectId matches no stored user, which sends the controller down
            // its not-found branch.
            var json = TestSupport.Json(await controller.AddProject(new AddProjectModel { name = "x", userId = ObjectId.GenerateNewId().ToString() }));
            Assert.Equal((int)Status.Error, (int)json["statusCode"]);
            Assert.Equal("User Not Found", (string)json["message"]);
        }

        [Fact]
        public async Task GetUserProjectsListsOnlyTheUsersProjects()
        {
            var owner = TestSupport.NewUser();
            await AddProject(owner, "One");
            await AddProject(owner, "Two");
            // The third project belongs to another user and must not appear. Names are sorted
            // before comparing because the result order is not asserted.
            await AddProject(TestSupport.NewUser(), "Other");

            var result = TestSupport.Json(await controller.GetUserProjects(owner.Id))["output"]["result"];
            Assert.Equal(new[] { "One", "Two" }, result.Select(p => (string)p["name"]).OrderBy(n => n));
        }

        [Fact]
        public async Task UpdateProjectSettingsRenamesTheProject()
        {
            var id = await AddProject(TestSupport.NewUser());
            await controller.UpdateProjectSettings(id, "Renamed", false);
            Assert.Equal("Renamed", (string)(await GetProject(id))["name"]);
        }

        [Fact]
        public async Task DeleteProjectRemovesItWithItsDepartmentsAndGroups()
        {
            var id = await AddProject(TestSupport.NewUser());
            db.GroupsCollection.InsertOne(new Group { name = "g", id_project = id, members = new List<string>() });

            var json = TestSupport.Json(await controller.DeleteProject(id));
            Assert.Equal("Project Deleted", (string)json["message"]);
            Assert.Equal(JTokenType.Null, (await GetProject(id)).Type);
            Assert.Equal(0, db.DepartmentsCollection.CountDocuments(d => d.projectId == id));
            Assert.Equal(0, db.GroupsCollection.CountDocuments(g => g.id_project == id));
        }

        /// <summary>
        /// Builds an open Sunday with both morning and afternoon sessions. The times are "H:mm"
        /// strings passed to the controller unchanged.
        /// </summary>
        static OperatingHour Day(string amStart, string amEnd, string pmStart, string pmEnd)
        {
            return new OperatingHour { weekday = "Sunday", isOpen = true, isOpenPM = true, operatingHoursAmStart = amStart, operatingHoursAmEnd = amEnd, operatingHoursPmStart = pmStart, operatingHoursPmEnd = pmEnd };
        }

        [Fact]
        public async Task UpdateProjectOperatingHoursIsReadBackByOperatingHours()
        {
            var id = await AddProject(TestSupport.NewUser());
            // 8:00–12:00 and 13:00–17:30 is a valid day: each range runs forward, and the morning
            // ends before the afternoon starts.
            var json = TestSupport.Json(await controller.UpdateProjectOperatingHours(id, true, "Asia/Amman", new List<OperatingHour> { Day("8:00", "12:00", "13:00", "17:30") }));
            Assert.Equal((int)Status.Success, (int)json["statusCode"]);

            var result = TestSupport.Json(await controller.OperatingHours(id))["output"]["result"];
            Assert.True((bool)result["activeOperatingHours"]);
            Assert.Equal("Asia/Amman", (string)result["tzname"]);
            Assert.Equal("17:30", (string)result["operatingHours"][0]["operatingHoursPmEnd"]);
        }

        [Fact]
        public async Task UpdateProjectOperatingHoursRefusesEmptyReversedAndOverlappingRanges()
        {
            var id = await AddProject(TestSupport.NewUser());
            // Unwraps the JsonResult to its ApiResponse, so statusCode and message can be compared
            // as typed values instead of JSON tokens.
            async Task<object> Update(OperatingHour day) => ((System.Web.Mvc.JsonResult)await controller.UpdateProjectOperatingHours(id, true, "UTC", new List<OperatingHour> { day })).Data;

            // Three rejected cases follow: a blank morning end, a reversed morning of 12:00 to
            // 8:00, and a morning ending at 14:00 that runs past the 13:00 afternoon start.
            Assert.Equal("OperatingHour is empty ...", ((ApiResponse)await Update(Day("8:00", "", "13:00", "17:00"))).message);
            Assert.Equal(Status.Failed, ((ApiResponse)await Update(Day("12:00", "8:00", "13:00", "17:00"))).statusCode);
            Assert.Equal("Kindly check OperatingHour they overlaped each other..", ((ApiResponse)await Update(Day("8:00", "14:00", "13:00", "17:00"))).message);
            // The true flag sent with each rejected update was not stored, so the project still
            // reads as inactive.
            Assert.False((bool)TestSupport.Json(await controller.OperatingHours(id))["output"]["result"]["activeOperatingHours"]);
        }

        [Fact]
        public async Task UpdateProjectMinUnservedQueueSetsItOrAnswersProjectNotFound()
        {
            var id = await AddProject(TestSupport.NewUser());
            // Sets the value and reads it back. Afterwards an id matching no project must answer
            // the Error status.
            await controller.UpdateProjectMinUnservedQueue(id, 7);
            Assert.Equal(7, (int)(await GetProject(id))["minUnservedQueue"]);

            var json = TestSupport.Json(await controller.UpdateProjectMinUnservedQueue(ObjectId.GenerateNewId().ToString(), 7));
            Assert.Equal((int)Status.Error, (int)json["statusCode"]);
        }
    }
}
