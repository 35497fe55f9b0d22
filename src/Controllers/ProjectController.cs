/*
 * Exposes project operations as MVC actions that each forward their bound parameters to a
 * ProjectsService call and return its ApiResponse as JSON. Every action follows the same pattern:
 * it awaits the service, and if that throws, it builds a fresh ApiResponse with Status.Error and
 * the exception message. Clients therefore receive an error payload rather than an HTTP error
 * page. GET actions pass JsonRequestBehavior.AllowGet, which MVC requires before it will serialize
 * JSON for a GET request.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Mvc;
using BackEndTemplate.ApplicationServices;
using BackEndTemplate.Models;
using System.Threading.Tasks;

namespace BackEndTemplate.Controllers
{
    public class ProjectController : Controller
    {
        /// <summary>
        /// Created along with the controller; since MVC builds a controller per request by default,
        /// each request gets its own service instance.
        /// </summary>
        ProjectsService ProjectsService = new ProjectsService();

        [HttpPost]
        public async Task<ActionResult> AddProject(AddProjectModel Addproject)
        {
            // Both the try and the catch assign it before the return, so a response object exists
            // on every path.
            ApiResponse responseObj;
            try
            {
                responseObj = await ProjectsService.AddProject(Addproject);
            }
            catch (Exception ex)
            {
                responseObj = new ApiResponse();
                responseObj.statusCode = Status.Error;
                responseObj.message = ex.Message;
            }
            // Returned without AllowGet, which works only because this action accepts POST; if it
            // became a GET, MVC would refuse to serialize the result.
            return Json(responseObj);
        }

        [HttpGet]
        public async Task<ActionResult> GetProject(string projectId)
        {
            ApiResponse responseObj;
            try
            {
                responseObj = await ProjectsService.GetProject(projectId);
            }
            catch (Exception ex)
            {
                responseObj = new ApiResponse();
                responseObj.statusCode = Status.Error;
                responseObj.message = ex.Message;
            }
            return Json(responseObj, JsonRequestBehavior.AllowGet);
        }


        [HttpGet]
        public async Task<ActionResult> GetUserProjects(string userId)
        {
            ApiResponse responseObj;
            try
            {
                responseObj = await ProjectsService.GetUserProjects(userId);
            }
            catch (Exception ex)
            {
                responseObj = new ApiResponse();
                responseObj.statusCode = Status.Error;
                responseObj.message = ex.Message;
            }
            return Json(responseObj, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        public async Task<ActionResult> UpdateProjectSettings(string projectId, string name, bool enableSocialMediaManagement)
        {
            ApiResponse responseObj;
            try
            {
                responseObj = await ProjectsService.UpdateProjectSettings(projectId, name, enableSocialMediaManagement);
            }
            catch (Exception ex)
            {
                responseObj = new ApiResponse();
                responseObj.statusCode = Status.Error;
                responseObj.message = ex.Message;
            }
            return Json(responseObj, JsonRequestBehavior.AllowGet);
        }


        [HttpPost]
        public async Task<ActionResult> DeleteProject(string projectId)
        {
            ApiResponse responseObj;
            try
            {
                responseObj = await ProjectsService.DeleteProject(projectId);
            }
            catch (Exception ex)
            {
                responseObj = new ApiResponse();
                responseObj.statusCode = Status.Error;
                responseObj.message = ex.Message;
            }
            return Json(responseObj, JsonRequestBehavior.AllowGet);
        }

        [HttpGet]
        public async Task<ActionResult> OperatingHours(string projectId)
        {
            ApiResponse responseObj;
            try
            {
                responseObj = await ProjectsService.OperatingHours(projectId);
            }
            catch (Exception ex)
            {
                responseObj = new ApiResponse();
                responseObj.statusCode = Status.Error;
                responseObj.message = ex.Message;
            }
            return Json(responseObj, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        public async Task<ActionResult> UpdateProjectOperatingHours(string projectId, bool isActiveOperatingHours, string tzname, List<OperatingHour> hours)
        {
            ApiResponse responseObj;
            try
            {
                responseObj = await ProjectsService.UpdateProjectOperatingHours(projectId, isActiveOperatingHours, tzname, hours);
            }
            catch (Exception ex)
            {
                responseObj = new ApiResponse();
                responseObj.statusCode = Status.Error;
                responseObj.message = ex.Message;
            }
            return Json(responseObj, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        public async Task<ActionResult> UpdateProjectMinUnservedQueue(string projectId, int MinUnservedQueue)
        {
            ApiResponse responseObj;
            try
            {
                responseObj = await ProjectsService.UpdateProjectMinUnservedQueue(projectId, MinUnservedQueue);
            }
            catch (Exception ex)
            {
                responseObj = new ApiResponse();
                responseObj.statusCode = Status.Error;
                responseObj.message = ex.Message;
            }
            return Json(responseObj, JsonRequestBehavior.AllowGet);
        }


    }
}
