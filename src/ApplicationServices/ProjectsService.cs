/*
 * Manages project documents in MongoDB: creating a project with its owner and a default
 * department, listing and reading projects, and updating or deleting them. Each method builds an
 * ApiResponse whose statusCode carries the outcome, and a few also write an audit entry.
 * Operating-hour updates are validated day by day before the single UpdateOne that stores them.
 * Deletion removes the project and then every department and group holding its id, as separate
 * calls, so a failure partway leaves the earlier deletions in place.
 */
using AspNet.Identity.MongoDB;
using BackEndTemplate.App_Start;
using BackEndTemplate.Logger;
using BackEndTemplate.Models;
using Microsoft.AspNet.Identity;
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BackEndTemplate.ApplicationServices
{
    public class ProjectsService
    {
        /// <summary>
        /// Each service instance opens its own BackEndDB, and every method here reads and writes
        /// through it.
        /// </summary>
        public BackEndDB _db = new BackEndDB();
        private InstallerConfigService _installerConfigService = new InstallerConfigService();

        /// <summary>
        /// The user must exist in the "Mongo" identity store or an exception is thrown before
        /// anything is written; the creator becomes the project's only user, with the role string
        /// "owner".
        /// </summary>
        public async Task<ApiResponse> AddProject(AddProjectModel Addproject)
        {
            var mystore = new UserStore<ApplicationUser>("Mongo");
            var userMgr = new ApplicationUserManager(mystore);
            var Owner = await userMgr.FindByIdAsync(Addproject.userId);
            if (Owner == null)
            {
                throw new Exception("User Not Found");
            }

            ProjectUser owner = new ProjectUser
            {
                id_user = Addproject.userId,
                role = Enum.GetName(typeof(ProjectRoles), ProjectRoles.owner),
                createdAt = DateTime.Now,
                updatedAt = DateTime.Now
            };

            List<ProjectUser> UsersList = new List<ProjectUser>();
            UsersList.Add(owner);

            Project _project = new Project
            {
                name = Addproject.name,           
                createdAt = DateTime.Now,
                updatedAt = DateTime.Now,
                createdBy = Owner.EmailAddress,
                activeOperatingHours = false,
                operatingHours = new List<BackEndTemplate.Models.OperatingHour>(),
                users = UsersList,
                minUnservedQueue = 100,
            };

            // The project is inserted before the department because the department's projectId is
            // read from _project._id after this insert.
            _db.ProjectsCollection.InsertOne(_project);

            // Every new project gets exactly one department, flagged Default, with a single
            // English name.
            _db.DepartmentsCollection.InsertOne(new Department
            {
                createdAt = DateTime.Now,
                updatedAt = DateTime.Now,
                createdByID = Owner.Id,
                createdByEmail = Owner.EmailAddress,
                createdByName = Owner.UserName,
                names = new List<DepartmentName> { new DepartmentName
                                     {
                                       lang = "En",
                                       value = "default department"
                                     }},
                Default = true,
                projectId = _project._id
            });



            LogHelper.Log(LogTarget.MongoDB,
                  new AuditLog()
                  {
                      eventType = "Add Project",
                      date = DateTime.UtcNow,
                      userId = Owner.EmailAddress,
                      userIP = "",
                  });
            ApiResponse responseObj = new ApiResponse
            {
                statusCode = Status.Success,
                output = new { _project }
            };
            return responseObj;
        }
        public async Task<ApiResponse> GetUserProjects(string userId)

        {
            var UserManager =
                 new UserManager<ApplicationUser>(new AspNet.Identity.MongoDB.UserStore<ApplicationUser>("Mongo"));
           
            // Takes the user's first Identity role, or null when the user has none; this one value
            // is later reported as the role for every returned project.
            var role = UserManager.GetRoles(userId).FirstOrDefault();

            List<Project> _projects;
             
                // Both branches match projects whose users list contains an entry for this userId.
                if(role == "owner")
                 _projects = _db.ProjectsCollection.Find(x => x.users.Any(projectUser => projectUser.id_user == userId)).ToList();
                else 
                 _projects = _db.ProjectsCollection.Find(x => x.users.Any(projectUser => projectUser.id_user == userId)).ToList();
                 
       

            // Shapes each project for the client, exposing tzname as timezone and adding the role
            // read above.
            var result = _projects.Select(project => new { _id = project._id, updatedAt = project.updatedAt, createdAt = project.createdAt, name = project.name,
                activeOperatingHours=project.activeOperatingHours,operatingHours=project.operatingHours,timezone=project.tzname,createdBy=project.createdBy,
                isActiveSubscription = project.isActiveSubscription,role=role,users=project.users,minUnservedQueue = project.minUnservedQueue});

            ApiResponse responseObj = new ApiResponse
            {
                statusCode = Status.Success,
                output = new { result }
            };
            return responseObj;
        }
        public async Task<ApiResponse> GetProject(string projectId)

        {
            // FirstOrDefault yields null for an unknown id, and the response still reports Success
            // with a null project.
            Project _project =
                  _db.ProjectsCollection.Find(x => x._id == projectId).FirstOrDefault();
            ApiResponse responseObj = new ApiResponse
            {
                statusCode = Status.Success,
                output = new { _project }
            };
            return responseObj;
        }


        public async Task<ApiResponse> UpdateProjectSettings(
            string projectId,
            string name,
            bool enableSocialMediaManagement)

        {
            var filter = Builders<Project>.Filter;
            var update = Builders<Project>.Update;
            // Only the name field is set; a filter that matches nothing changes no document and
            // the method still reports success.
            _db.ProjectsCollection.UpdateOne(
                filter.Eq(x => x._id, projectId),
                update.Set(x => x.name, name));
              
          

            LogHelper.Log(LogTarget.MongoDB,
                  new AuditLog()
                  {
                      eventType = "Update Project",
                      date = DateTime.UtcNow,
                      userId = "",
                      userIP = "",
                  });
            ApiResponse responseObj = new ApiResponse
            {
                statusCode = Status.Success,
                message = " updated project name successfully ...!"
             
            };
            return responseObj;
        }

      
        public async Task<ApiResponse> DeleteProject(string projectId)

        {
            // The project is deleted first, then departments and groups linked by the same id, so
            // child records go even if no project matched.
            _db.ProjectsCollection.DeleteOne(x => x._id == projectId);
            _db.DepartmentsCollection.DeleteMany(d => d.projectId == projectId);
            _db.GroupsCollection.DeleteMany(g => g.id_project == projectId);

            ApiResponse responseObj = new ApiResponse
            {
                statusCode = Status.Success,
                message = "Project Deleted"
            };
            return responseObj;
        }
        public async Task<ApiResponse> OperatingHours(string projectId)
        {
            // Projects just the three operating-hour fields; result is null when the id matches
            // nothing.
            var result = _db.ProjectsCollection.Find(p => p._id == projectId).Project(p => new { p.operatingHours, p.activeOperatingHours, p.tzname }).FirstOrDefault();

            ApiResponse responseObj = new ApiResponse
            {
                statusCode = Status.Success,
                output = new { result }
            };
            return responseObj;

        }

        public async Task<ApiResponse> UpdateProjectOperatingHours(string projectId, bool isActiveOperatingHours, string tzname, List<OperatingHour> hours)
        {
            // Validation runs only when hours are being activated; otherwise the list is stored as
            // given.
            if (isActiveOperatingHours)
            {
                for (int i = 0; i < hours.Count; i++)
                {
                    var OperatingHourPerDay = hours[i];
                    // A day is checked only when it is open in both the morning and the afternoon;
                    // days missing either flag are stored unchecked.
                    if (OperatingHourPerDay.isOpen && OperatingHourPerDay.isOpenPM)
                    {
                        if (string.IsNullOrEmpty(OperatingHourPerDay.operatingHoursAmStart) ||
                          string.IsNullOrEmpty(OperatingHourPerDay.operatingHoursAmEnd) ||
                          string.IsNullOrEmpty(OperatingHourPerDay.operatingHoursPmStart) ||
                          string.IsNullOrEmpty(OperatingHourPerDay.operatingHoursPmEnd)
                    )
                        {
                            return new ApiResponse
                            {
                                statusCode = Status.Failed,
                                message = "OperatingHour is empty ..."
                            };
                        }

                        // Times must be 24-hour "H:mm", such as "9:00" or "17:30"; any other form
                        // makes ParseExact throw, and that exception leaves the method before
                        // anything is saved.
                        var operatingHoursAmStartDate = DateTime.ParseExact(OperatingHourPerDay.operatingHoursAmStart, "H:mm", null);
                        var operatingHoursAmEndDate = DateTime.ParseExact(OperatingHourPerDay.operatingHoursAmEnd, "H:mm", null);
                        var operatingHoursPmStartDate = DateTime.ParseExact(OperatingHourPerDay.operatingHoursPmStart, "H:mm", null);
                        var operatingHoursPmEndDate = DateTime.ParseExact(OperatingHourPerDay.operatingHoursPmEnd, "H:mm", null);
                        // A range whose start equals its end, such as 9:00 to 9:00, is rejected
                        // along with reversed ranges.
                        if (DateTime.Compare(operatingHoursAmStartDate, operatingHoursAmEndDate) >= 0)
                            return new ApiResponse { statusCode = Status.Failed, message = "OperatingHour start must be before its end ..." };

                        if (DateTime.Compare(operatingHoursPmStartDate, operatingHoursPmEndDate) >= 0)

                            return new ApiResponse { statusCode = Status.Failed, message = "OperatingHour start must be before its end ..." };

                        // Two ranges overlap when each starts before the other ends: morning 9:00
                        // to 12:30 and afternoon 12:00 to 17:00 overlap, while a morning ending at
                        // 12:00 and an afternoon starting at 12:00 do not.
                        bool overlap =
                        DateTime.Compare(operatingHoursAmStartDate, operatingHoursPmEndDate) < 0
                        && DateTime.Compare(operatingHoursPmStartDate, operatingHoursAmEndDate) < 0;

                        if (overlap)
                        {
                            // The first invalid day stops the loop and returns Failed, so later
                            // days are not checked.
                            return new ApiResponse
                            {
                                statusCode = Status.Failed,
                                message = "Kindly check OperatingHour they overlaped each other.."
                            };
                        }
                    }
                }
            }

            var filter = Builders<Project>.Filter;
            var update = Builders<Project>.Update;
            // The active flag, the whole hours list and the time zone name are replaced together
            // in one update.
            _db.ProjectsCollection.UpdateOne(
                filter.Eq(x => x._id, projectId),
                update.Set(p => p.activeOperatingHours, isActiveOperatingHours).Set(p => p.operatingHours, hours).Set(p => p.tzname, tzname));
            var responseObj = new ApiResponse
            {
                statusCode = Status.Success,
                message = "updateed successfully"
            };
            return responseObj;
        }

        public async Task<ApiResponse> UpdateProjectMinUnservedQueue(string projectId, int MinUnservedQueue)
        {

            // The project is read first only to tell a missing id apart; it then returns Error,
            // not Failed.
            var project = _db.ProjectsCollection.Find(x => x._id == projectId).FirstOrDefault();

            if (project==null)
            {
                return new ApiResponse
                {
                    statusCode = Status.Error,
                    message = "project Not Found  "
                };

            }
            var filter = Builders<Project>.Filter;
            var update = Builders<Project>.Update;
                // Overwrites the value that AddProject initialises to 100.
                _db.ProjectsCollection.UpdateOne(filter.Eq(x => x._id, projectId), update.Set(x => x.minUnservedQueue, MinUnservedQueue));
                var response = new ApiResponse
                {
                    statusCode = Status.Success,
                    message = "MinUnservedQueue updated successfully ...!  "
                };
                return response;
            
        }



    }
}
