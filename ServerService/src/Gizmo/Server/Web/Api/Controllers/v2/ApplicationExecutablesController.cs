/*
 * Serves application executables under api/v2/ApplicationExecutables, together with five child
 * collections: personal files, deployments, tasks, licenses and CD images. It also serves a single
 * image per executable. Every action forwards to a same-named Service method and returns its task
 * unchanged. Child collections follow one pattern. List and create take the parent executable id
 * from the path. Update takes only a body at a fixed segment such as personalfiles. Delete takes
 * both the parent id and the child id from the path.
 */
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;
using ServerService;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Gizmo.Server.Web.Api.Controllers.v2;

[ApiVersion("2.0")]
[Route("api/v{version:apiVersion}/[controller]")]
public class ApplicationExecutablesController : SecuredControllerWithServiceBase, IApplicationExecutablesController
{
    #region Constructor

    /// <summary>
    /// The base class stores the service and exposes it as Service to all the actions below.
    /// </summary>
    public ApplicationExecutablesController(Service service) : base(service)
    {
    }

    #endregion

    #region IApplicationExecutablesController

    /// <summary>
    /// Filter properties bind from query-string parameters, and the service decides how to page and
    /// filter the list.
    /// </summary>
    [HttpGet]
    public Task<PagedList<ApplicationExecutableModel>> Get([FromQuery] ApplicationExecutablesFilter filter)
    {
        return Service.GetApplicationExecutablesAsync(filter);
    }

    [HttpGet]
    [Route("{id:int}")]
    public Task<ApplicationExecutableModel> GetById(int id)
    {
        return Service.GetApplicationExecutableByIdAsync(id);
    }

    [HttpPost]
    public Task<CreateResult> Create([FromBody] ApplicationExecutableModelCreate item)
    {
        return Service.CreateApplicationExecutableAsync(item);
    }

    [HttpPut]
    public Task<UpdateResult> Update([FromBody] ApplicationExecutableModelUpdate item)
    {
        return Service.UpdateApplicationExecutableAsync(item);
    }

    [HttpDelete]
    [Route("{id:int}")]
    public Task<DeleteResult> Delete(int id)
    {
        return Service.DeleteApplicationExecutableAsync(id);
    }

    /// <summary>
    /// The id here is the parent executable, and the service returns that executable's
    /// personal-file entries as a plain collection, not a paged list.
    /// </summary>
    [HttpGet]
    [Route("{id:int}/personalfiles")]
    public Task<IEnumerable<ApplicationExecutablePersonalFileModel>> GetApplicationExecutablePersonalFiles(int id)
    {
        return Service.GetApplicationExecutablePersonalFilesAsync(id);
    }

    /// <summary>
    /// The parent id comes from the path and the new entry comes from the body, so a POST to
    /// 5/personalfiles attaches the body's entry to executable 5.
    /// </summary>
    [HttpPost]
    [Route("{id:int}/personalfiles")]
    public Task<CreateResult> CreateApplicationExecutablePersonalFile(int id, [FromBody] ApplicationExecutablePersonalFileModelCreate personalFile)
    {
        return Service.CreateApplicationExecutablePersonalFileAsync(id, personalFile);
    }


    /// <summary>
    /// The fixed segment personalfiles cannot be taken for an executable id, because {id:int} only
    /// matches integers. With no parent id in the route, the body alone identifies the entry being
    /// updated.
    /// </summary>
    [HttpPut]
    [Route("personalfiles")]
    public Task<UpdateResult> UpdateApplicationExecutablePersonalFile([FromBody] ApplicationExecutablePersonalFileModelUpdate personalFile)
    {
        return Service.UpdateApplicationExecutablePersonalFileAsync(personalFile);
    }

    /// <summary>
    /// Both path values are passed on. For example, DELETE 5/personalfiles/12 calls the service
    /// with id 5 and personalFileId 12.
    /// </summary>
    [HttpDelete]
    [Route("{id:int}/personalfiles/{personalFileId:int}")]
    public Task<DeleteResult> DeleteApplicationExecutablePersonalFile(int id, int personalFileId)
    {
        return Service.DeleteApplicationExecutablePersonalFileAsync(id, personalFileId);
    }

    /// <summary>
    /// Deployments of one executable, keyed by the executable id in the path and returned as an
    /// unpaged collection.
    /// </summary>
    [HttpGet]
    [Route("{id:int}/deployments")]
    public Task<IEnumerable<ApplicationExecutableDeploymentModel>> GetApplicationExecutableDeployments(int id)
    {
        return Service.GetApplicationExecutableDeploymentsAsync(id);
    }

    /// <summary>
    /// The deployment to create is read from the body and attached to the executable named by the
    /// path id.
    /// </summary>
    [HttpPost]
    [Route("{id:int}/deployments")]
    public Task<CreateResult> CreateApplicationExecutableDeployment(int id, [FromBody] ApplicationExecutableDeploymentModelCreate deployment)
    {
        return Service.CreateApplicationExecutableDeploymentAsync(id, deployment);
    }

    /// <summary>
    /// The parent executable is not in the route, so the body model must carry whatever the service
    /// needs to locate the deployment.
    /// </summary>
    [HttpPut]
    [Route("deployments")]
    public Task<UpdateResult> UpdateApplicationExecutableDeployment([FromBody] ApplicationExecutableDeploymentModelUpdate deployment)
    {
        return Service.UpdateApplicationExecutableDeploymentAsync(deployment);
    }

    /// <summary>
    /// Takes the executable id and the deployment id, e.g. DELETE 8/deployments/3 passes 8 and 3 to
    /// the service.
    /// </summary>
    [HttpDelete]
    [Route("{id:int}/deployments/{deploymentId:int}")]
    public Task<DeleteResult> DeleteApplicationExecutableDeployment(int id, int deploymentId)
    {
        return Service.DeleteApplicationExecutableDeploymentAsync(id, deploymentId);
    }

    /// <summary>
    /// Tasks follow the same list, create, update and delete layout as the other child collections
    /// of an executable.
    /// </summary>
    [HttpGet]
    [Route("{id:int}/tasks")]
    public Task<IEnumerable<ApplicationExecutableTaskModel>> GetApplicationExecutableTasks(int id)
    {
        return Service.GetApplicationExecutableTasksAsync(id);
    }

    [HttpPost]
    [Route("{id:int}/tasks")]
    public Task<CreateResult> CreateApplicationExecutableTask(int id, [FromBody] ApplicationExecutableTaskModelCreate task)
    {
        return Service.CreateApplicationExecutableTaskAsync(id, task);
    }

    /// <summary>
    /// Update addresses the task only through the body, at the fixed tasks segment.
    /// </summary>
    [HttpPut]
    [Route("tasks")]
    public Task<UpdateResult> UpdateApplicationExecutableTask([FromBody] ApplicationExecutableTaskModelUpdate task)
    {
        return Service.UpdateApplicationExecutableTaskAsync(task);
    }

    [HttpDelete]
    [Route("{id:int}/tasks/{taskId:int}")]
    public Task<DeleteResult> DeleteApplicationExecutableTask(int id, int taskId)
    {
        return Service.DeleteApplicationExecutableTaskAsync(id, taskId);
    }

    /// <summary>
    /// License entries of one executable, listed by the parent id from the path.
    /// </summary>
    [HttpGet]
    [Route("{id:int}/licenses")]
    public Task<IEnumerable<ApplicationExecutableLicenseModel>> GetApplicationExecutableLicenses(int id)
    {
        return Service.GetApplicationExecutableLicensesAsync(id);
    }

    [HttpPost]
    [Route("{id:int}/licenses")]
    public Task<CreateResult> CreateApplicationExecutableLicense(int id, [FromBody] ApplicationExecutableLicenseModelCreate license)
    {
        return Service.CreateApplicationExecutableLicenseAsync(id, license);
    }

    /// <summary>
    /// As with the other child updates, no ids appear in the path for this request.
    /// </summary>
    [HttpPut]
    [Route("licenses")]
    public Task<UpdateResult> UpdateApplicationExecutableLicense([FromBody] ApplicationExecutableLicenseModelUpdate license)
    {
        return Service.UpdateApplicationExecutableLicenseAsync(license);
    }

    [HttpDelete]
    [Route("{id:int}/licenses/{licenseId:int}")]
    public Task<DeleteResult> DeleteApplicationExecutableLicense(int id, int licenseId)
    {
        return Service.DeleteApplicationExecutableLicenseAsync(id, licenseId);
    }

    /// <summary>
    /// CD image entries of one executable. Their routes mirror the license and task routes.
    /// </summary>
    [HttpGet]
    [Route("{id:int}/cdimages")]
    public Task<IEnumerable<ApplicationExecutableCdImageModel>> GetApplicationExecutableCdImages(int id)
    {
        return Service.GetApplicationExecutableCdImagesAsync(id);
    }

    [HttpPost]
    [Route("{id:int}/cdimages")]
    public Task<CreateResult> CreateApplicationExecutableCdImage(int id, [FromBody] ApplicationExecutableCdImageModelCreate cdImage)
    {
        return Service.CreateApplicationExecutableCdImageAsync(id, cdImage);
    }

    [HttpPut]
    [Route("cdimages")]
    public Task<UpdateResult> UpdateApplicationExecutableCdImage([FromBody] ApplicationExecutableCdImageModelUpdate cdImage)
    {
        return Service.UpdateApplicationExecutableCdImageAsync(cdImage);
    }

    /// <summary>
    /// The second path value is bound to cdimageId, matching the {cdimageId:int} placeholder by
    /// name.
    /// </summary>
    [HttpDelete]
    [Route("{id:int}/cdimages/{cdimageId:int}")]
    public Task<DeleteResult> DeleteApplicationExecutableCdImage(int id, int cdimageId)
    {
        return Service.DeleteApplicationExecutableCdImageAsync(id, cdimageId);
    }

    /// <summary>
    /// The image is one value per executable rather than a collection, so it has only a get and a
    /// put, both keyed by the executable id.
    /// </summary>
    [HttpGet]
    [Route("{id:int}/image")]
    public Task<ApplicationExecutableModelImage> GetApplicationExecutableImage(int id)
    {
        return Service.GetApplicationExecutableImageAsync(id);
    }

    /// <summary>
    /// Unlike the other updates, this one takes the target id from the path and only the image data
    /// from the body.
    /// </summary>
    [HttpPut]
    [Route("{id:int}/image")]
    public Task<UpdateResult> UpdateApplicationExecutableImage(int id, [FromBody] ApplicationExecutableModelImage image)
    {
        return Service.UpdateApplicationExecutableImageAsync(id, image);
    }

    #endregion
}
