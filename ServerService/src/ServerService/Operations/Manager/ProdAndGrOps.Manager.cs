/*
 * Manager operations for product groups, bill profiles and products. Each reads positional
 * arguments from the dispatcher command, calls one Service method and raises completed, and any
 * exception inside Execute is sent to RaiseFailed. The group and bill-profile operations derive
 * from ManagerHostOpBase, while the product operations derive from ManagerOpBase. Results differ:
 * product group add returns only the Id, whereas bill profile and product add and update return
 * the whole instance after the service call. Product reads accept either an int id or a filter
 * list.
 */
using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Commands;
using SharedLib.Dispatcher;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace ServerService.Operations.Manager
{
    /// <summary>
    /// Reads no arguments and returns every group that ProductGroupGet yields.
    /// </summary>
    [ProtoSerialize]
    class ProductGroupGetOp : ManagerHostOpBase
    {
        public ProductGroupGetOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                RaiseStarted();
                var groups = Service.ProductGroupGet();
                RaiseCompletedWithParam(groups);
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }
    class ProductGroupAddOp : ManagerHostOpBase
    {
        public ProductGroupAddOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                RaiseStarted();

                var value = GetParameterAt<ProductGroup>(1);

                Service.ProductGroupAdd(value);

                // Id is read after ProductGroupAdd returns, so the caller receives the Id held by
                // the instance after the call. A null value ends in RaiseFailed.
                RaiseCompleted(value.Id);
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }
    class ProductGroupUpdateOp : ManagerHostOpBase
    {
        public ProductGroupUpdateOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                RaiseStarted();

                var value = GetParameterAt<ProductGroup>(1);

                Service.ProductGroupUpdate(value);

                // Unlike the bill profile and product updates, this completion carries no value.
                RaiseCompleted();
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }
    class ProductGroupRemoveOp : ManagerHostOpBase
    {
        public ProductGroupRemoveOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                RaiseStarted();

                var id = GetParameterAt<int>(1);

                Service.ProductGroupRemove(id);

                RaiseCompleted();
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }
    [ProtoSerialize]
    class BillProfileGetOp : ManagerHostOpBase
    {
        public BillProfileGetOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                RaiseStarted();
                var profiles = Service.BillProfileGet();
                RaiseCompletedWithParam(profiles);
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }
    class BillProfileAddOp : ManagerHostOpBase
    {
        public BillProfileAddOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                RaiseStarted();

                var value = GetParameterAt<BillProfile>(1);

                Service.BillProfileAdd(value);

                // The same instance passed to BillProfileAdd is returned, so any fields the call
                // sets on it reach the caller.
                RaiseCompleted(value);
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }
    class BillProfileUpdateOp : ManagerHostOpBase
    {
        public BillProfileUpdateOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                RaiseStarted();

                var value = GetParameterAt<BillProfile>(1);

                Service.BillProfileUpdate(value);

                // The updated BillProfile instance is echoed back rather than an id or nothing.
                RaiseCompleted(value);
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }
    class BillProfileRemoveOp : ManagerHostOpBase
    {
        public BillProfileRemoveOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                RaiseStarted();

                var id = GetParameterAt<int>(1);

                Service.BillProfileRemove(id);

                RaiseCompleted();
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }
    /// <summary>
    /// Returns basic product data filtered by the list at index 2, with Filter.Default as the
    /// fallback. Index 1 is not read.
    /// </summary>
    [ProtoSerialize]
    class ProductGetBasicOp : ManagerOpBase
    {
        public ProductGetBasicOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                RaiseStarted();
                var filters = GetParameterAt<IEnumerable<Filter>>(2, Filter.Default);
                var products = Service.ProductGetBasic(filters);
                RaiseCompletedWithParam(products);
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }
    [ProtoSerialize]
    class ProductGetOp : ManagerOpBase
    {
        public ProductGetOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                RaiseStarted();
                object product = null;
                // An int at index 1 selects the single-product overload. Otherwise the filter list
                // is taken from index 2, with Filter.Default as the fallback.
                if (TryGetParameterAt<int>(1, out var id))
                {
                    product = Service.ProductGet(id);
                }
                else
                {
                    var filters = GetParameterAt<IEnumerable<Filter>>(2, Filter.Default);
                    product = Service.ProductGet(filters);
                }
                RaiseCompletedWithParam(product);
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }
    class ProductAddOp : ManagerOpBase
    {
        public ProductAddOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                RaiseStarted();

                var value = GetParameterAt<ProductBase>(1);

                Service.ProductAdd(value);

                // The ProductBase instance is returned after ProductAdd, carrying whatever the
                // call set on it.
                RaiseCompleted(value);
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }
    /// <summary>
    /// Takes the same argument and returns the instance just as ProductUpdateBasicOp does. The two
    /// differ only in calling ProductUpdate rather than ProductUpdateBasic.
    /// </summary>
    class ProductUpdateOp : ManagerOpBase
    {
        public ProductUpdateOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                RaiseStarted();

                var value = GetParameterAt<ProductBase>(1);

                Service.ProductUpdate(value);

                RaiseCompleted(value);
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }
    class ProductUpdateBasicOp : ManagerOpBase
    {
        public ProductUpdateBasicOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                RaiseStarted();

                var value = GetParameterAt<ProductBase>(1);

                Service.ProductUpdateBasic(value);

                RaiseCompleted(value);
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }
    class ProductPrioritySetOp : ManagerOpBase
    {
        public ProductPrioritySetOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                RaiseStarted();

                // The whole int-to-int dictionary goes to the service in one call. Being a
                // Dictionary, it holds each key at most once.
                var priorityOptionIdAndPriorities = GetParameterAt<Dictionary<int,int>>(1);

                Service.ProductPrioritySet(priorityOptionIdAndPriorities);

                RaiseCompleted();
            }
            catch (Exception e)
            {
                RaiseFailed(e);
            }
        }
    }
}
