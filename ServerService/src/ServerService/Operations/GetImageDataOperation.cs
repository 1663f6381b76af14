/*
 * Holds two operations that return image bytes for applications, application executables or
 * products: one returns the image data and the other returns its hash. Both read an image type at
 * index 1 and an id at index 2, choose the lookup by type, and send the resulting byte array as
 * the completion parameter. Unknown types raise invalid parameters, and exceptions become
 * failures. They use the Service member of their base rather than Service.Current.
 */
using System;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations
{
    public class GetImageDataOperation : ServiceOpBase, IOperation
    {
        public GetImageDataOperation(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                if (HasOpParametersCount(2))
                {
                    var imageType = GetParameterAt<int>(1);
                    var imageId = GetParameterAt<int>(2);
                    byte[] data;
                    // Type 0 selects an application image, 1 an application executable image and 2
                    // a product image; for example, type 1 with id 7 reads the executable image
                    // for id 7.
                    if (imageType == 0)
                    {
                        data = Service.AppGetImageArray(imageId);
                    }
                    else if (imageType == 1)
                    {
                        data = Service.AppExeGetImageArray(imageId);
                    }
                    else if (imageType == 2)
                    {
                        data = Service.ProductImageArrayGet(imageId);
                    }
                    else
                    {
                        RaiseInvalidParams();
                        // Returning here stops completion from being raised after the
                        // invalid-parameters report, and data is never used unassigned.
                        return;
                    }
                    RaiseCompletedWithParam(data);
                }
                else
                {
                    RaiseInvalidParams();
                }
            }
            catch (Exception ex)
            {
                RaiseFailed(ex);
            }
        }
    }

    /// <summary>
    /// Uses the same type codes and flow as GetImageDataOperation, but each branch returns the
    /// image hash instead of the image bytes.
    /// </summary>
    public class GetImageHashOperation : ServiceOpBase, IOperation
    {
        public GetImageHashOperation(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                if (HasOpParametersCount(2))
                {
                    var imageType = GetParameterAt<int>(1);
                    var imageId = GetParameterAt<int>(2);
                    byte[] data;
                    if (imageType == 0)
                    {
                        data = Service.AppImageHashGet(imageId);
                    }
                    else if (imageType == 1)
                    {
                        data = Service.AppExeImageHashGet(imageId);
                    }
                    else if (imageType == 2)
                    {
                        data = Service.ProductImageHashGet(imageId);
                    }
                    else
                    {
                        RaiseInvalidParams();
                        return;
                    }
                    RaiseCompletedWithParam(data);
                }
                else
                {
                    RaiseInvalidParams();
                }
            }
            catch (Exception ex)
            {
                RaiseFailed(ex);
            }
        }
    }
}
