using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Commands;
using SharedLib.Dispatcher;
using System;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Reflection;
using static TransformLib.Transformation;
using CoreLib;
using Gizmo.Shared;
using System.Security.Claims;
using System.Security.Permissions;
using System.Collections;

namespace ServerService.Operations.Manager
{
	/// <summary>
	/// Every manager operation derives from this class, so the Manager claim demand applies to all
	/// of them through inheritance.
	/// </summary>
	[ClaimsPrincipalPermission(SecurityAction.Demand, Resource = "Manager", Operation = "*")]
	abstract class ManagerOpBase : ServiceOpBase
	{
		protected ManagerOpBase(IDispatcherCommand cmd) : base(cmd) { }

		/// <summary>
		/// Plain results are turned into a serialised byte form here, so subclasses can pass entity
		/// collections directly to RaiseCompletedWithParam.
		/// </summary>
		public override void RaiseOperationStateChangeWithParam(OperationState state, object param)
		{
			// Object arrays and byte arrays are sent as they are. A null param is never serialised
			// and goes to the base as null.
			if (param != null && !(param is object[]) && !(param is byte[]))
			{
				// Serialisation happens only when the concrete class carries
				// ProtoSerializeAttribute. Classes without it send the raw object.
				var atr = System.Attribute.GetCustomAttribute(GetType(), typeof(ProtoSerializeAttribute));
				if (atr != null)
				{
					// The replaced param is what the base raises, so the caller receives bytes
					// rather than the entity instance.
					param = ProtoSerialize(param);
				}
			}

			base.RaiseOperationStateChangeWithParam(state, param);
		}
	}
	/// <summary>
	/// Represents base the operation in order to target a manager basically based on host id.
	/// </summary>
	abstract class ManagerHostOpBase : ManagerOpBase
	{
		/// <summary>
		/// For these operations parameter index 0 is the operation code and index 1 is the host id.
		/// </summary>
		protected ManagerHostOpBase(IDispatcherCommand cmd) : base(cmd) { }

		public override void Execute()
		{
			// When index 1 is missing or not an int, the operation reports invalid params naming
			// hostId and the typed Execute is never called.
			if (!TryGetParameterAt(1, out int hostId))
			{
				RaiseInvalidParams("hostId");
				return;
			}

			Execute(hostId);
		}

		/// <summary>
		/// Executes the current operation.
		/// </summary>
		/// <param name="hostId">Host id.</param>
		protected virtual void Execute(int hostId) { }
	}

	/// <summary>
	/// Represents a operation to get the information about the <see cref="PluginLibrary"/> entity.
	/// </summary>
	[ProtoSerialize]
	class PluginLibGetOp : ManagerHostOpBase
	{
		/// <summary>
		/// Constructs a plugin library get operation.
		/// </summary>
		/// <param name="cmd">A <see cref="IDispatcherCommand"/> implementation.</param>
		public PluginLibGetOp(IDispatcherCommand cmd) : base(cmd) { }

		/// <summary>
		/// Inherited.
		/// </summary>
		public override void Execute()
		{
			// This class overrides the parameterless Execute, so the host id check in the base is
			// not run. Index 1 is read as a scope mask instead.
			try
			{
				RaiseStarted();

				// try to get the optional scope mask
				if (!TryGetParameterAt(1, out ModuleScopes modScopes))
				{
					modScopes = ModuleScopes.None;
				}

				// Because of ProtoSerialize, this collection is serialised in
				// RaiseOperationStateChangeWithParam before it is sent.
				IEnumerable<PluginLibrary> plugins = Service.PluginLibGet(modScopes);
				RaiseCompletedWithParam(plugins);
			}
			catch (Exception ex)
			{
				RaiseFailed(ex);
			}
		}
	}

	/// <summary>
	/// Represents a operation to get the files of the <see cref="PluginLibrary"/> entities.
	/// </summary>
	[ProtoSerialize]
	class PluginLibGetFilesOp : ManagerHostOpBase
	{
		/// <summary>
		/// Constructs a plugin library files get operation.
		/// </summary>
		/// <param name="cmd">A <see cref="IDispatcherCommand"/> implementation.</param>
		public PluginLibGetFilesOp(IDispatcherCommand cmd) : base(cmd) { }

		/// <summary>
		/// Inherited.
		/// </summary>
		public override void Execute()
		{
			try
			{
				RaiseStarted();

				// try to get the optional scope mask
				if (!TryGetParameterAt(1, out ModuleScopes modScopes))
				{
					modScopes = ModuleScopes.None;
				}

				var plugins = Service.PluginLibGetFiles(modScopes);

				RaiseCompletedWithParam(plugins);
			}
			catch (Exception ex)
			{
				RaiseFailed(ex);
			}
		}
	}

	/// <summary>
	/// Represents an operation to update the information about the <see cref="PluginLibrary"/> entity.
	/// </summary>
	class PluginLibUpdateOp : ManagerHostOpBase
	{
		/// <summary>
		/// Constructs a plugin library update operation.
		/// </summary>
		/// <param name="cmd">A <see cref="IDispatcherCommand"/> implementation.</param>
		public PluginLibUpdateOp(IDispatcherCommand cmd) : base(cmd) { }

		/// <summary>
		/// Inherited.
		/// </summary>
		public override void Execute()
		{
			// This operation has no try block, so a bad parameter or a service exception
			// propagates out of Execute after the started state has been raised.
			RaiseStarted();
			PluginLibrary item = GetParameterAt<PluginLibrary>(1);
			Service.PluginLibUpdate(item);
			RaiseCompleted();
		}
	}

	/// <summary>
	/// Represents a operation to get the information about the <see cref="Variable"/> entity.
	/// </summary>
	[ProtoSerialize]
	class VariableGetOp : ManagerHostOpBase
	{
		/// <summary>
		/// Represents a variable get operuation.
		/// </summary>
		/// <param name="cmd">A <see cref="IDispatcherCommand"/> implementation.</param>
		public VariableGetOp(IDispatcherCommand cmd) : base(cmd) { }

		/// <summary>
		/// Inherited.
		/// </summary>
		public override void Execute()
		{
			try
			{
				RaiseStarted();

				// try to get the optional scope mask
				if (!TryGetParameterAt(1, out ModuleScopes modScopes))
				{
					modScopes = ModuleScopes.None;
				}

				IEnumerable<Variable> vars = Service.VariableGet(modScopes);
				RaiseCompletedWithParam(vars);
			}
			catch (Exception ex)
			{
				RaiseFailed(ex);
			}
		}
	}
	/// <summary>
	/// Represents a operation to add a new information about the <see cref="Variable"/> entity.
	/// </summary>
	class VariableAddOp : ManagerHostOpBase
	{
		/// <summary>
		/// Represents a variable add operuation.
		/// </summary>
		/// <param name="cmd">A <see cref="IDispatcherCommand"/> implementation.</param>
		public VariableAddOp(IDispatcherCommand cmd) : base(cmd) { }

		/// <summary>
		/// Inherited.
		/// </summary>
		public override void Execute()
		{
			// No catch is used here, so failures surface to the caller after the started state has
			// been raised.
			RaiseStarted();
			Variable item = GetParameterAt<Variable>(1);
			Service.VariableAdd(item);
			// The id is read after VariableAdd and returned to the caller. This relies on the
			// service filling Id on the passed instance.
			RaiseCompleted(item.Id);
		}
	}

	/// <summary>
	/// Represents a operation to update the information about the <see cref="Variable"/> entity.
	/// </summary>
	class VariableUpdateOp : ManagerHostOpBase
	{
		/// <summary>
		/// Represents a variable update operuation.
		/// </summary>
		/// <param name="cmd">A <see cref="IDispatcherCommand"/> implementation.</param>
		public VariableUpdateOp(IDispatcherCommand cmd) : base(cmd) { }

		/// <summary>
		/// Inherited.
		/// </summary>
		public override void Execute()
		{
			RaiseStarted();

			// if the parameter at index one is typed as variable
			if (IsParameterAtEquals<Variable>(1))
			{
				Variable item = GetParameterAt<Variable>(1);
				Service.VariableUpdate(item);
			}
			// otherwise if the parameter at index is a collection of variables
			else if (IsParameterAtEquals<IEnumerable<Variable>>(1))
			{
				IEnumerable<Variable> item = GetParameterAt<IEnumerable<Variable>>(1);
				// The collection form returns the collection itself in the completion, while the
				// single form completes with no value.
				Service.VariableUpdate(item);
				RaiseCompleted(item);
				return;
			}
			else
			{
				// Any other parameter type ends the operation with invalid params, and the service
				// is not called.
				RaiseInvalidParams();
				return;
			}

			RaiseCompleted();
		}
	}

	/// <summary>
	/// Represents an operation in order to remove a given <see cref="Variable"/> object by id.
	/// </summary>
	class VariableRemoveOp : ManagerHostOpBase
	{
		/// <summary>
		/// Represents a variable remove operuation.
		/// </summary>
		/// <param name="cmd">A <see cref="IDispatcherCommand"/> implementation.</param>
		public VariableRemoveOp(IDispatcherCommand cmd) : base(cmd) { }

		/// <summary>
		/// Inherited.
		/// </summary>
		public override void Execute()
		{
			RaiseStarted();
			// GetParameterAt is used without a Try check, so a missing or non-int id fails inside
			// Execute rather than reporting invalid params.
			int id = GetParameterAt<int>(1);
			Service.VariableRemove(id);
			RaiseCompleted();
		}
	}

	/// <summary>
	/// Represents a operation to get the information about the <see cref="Mapping"/> entity.
	/// </summary>
	[ProtoSerialize]
	class MappingGetOp : ManagerHostOpBase
	{
		/// <summary>
		/// Constructs a mapping get operation.
		/// </summary>
		/// <param name="cmd">A <see cref="IDispatcherCommand"/> implementation.</param>
		public MappingGetOp(IDispatcherCommand cmd) : base(cmd) { }

		/// <summary>
		/// Inherited.
		/// </summary>
		public override void Execute()
		{
			try
			{
				RaiseStarted();
				// No parameter is read, so mappings are always returned unfiltered.
				IEnumerable<Mapping> maps = Service.MappingGet();
				RaiseCompletedWithParam(maps);
			}
			catch (Exception ex)
			{
				RaiseFailed(ex);
			}
		}
	}

	/// <summary>
	/// Represents a operation to add a new information about the <see cref="Mapping"/> entity.
	/// </summary>
	class MappingAddOp : ManagerHostOpBase
	{
		/// <summary>
		/// Represents a mapping add operuation.
		/// </summary>
		/// <param name="cmd">A <see cref="IDispatcherCommand"/> implementation.</param>
		public MappingAddOp(IDispatcherCommand cmd) : base(cmd) { }

		/// <summary>
		/// Inherited.
		/// </summary>
		public override void Execute()
		{
			RaiseStarted();
			Mapping item = GetParameterAt<Mapping>(1);
			Service.MappingAdd(item);
			// The returned id is read from the same instance after MappingAdd, so the service must
			// assign it.
			RaiseCompleted(item.Id);
		}
	}

	/// <summary>
	/// Represents a operation to update the information about the <see cref="Mapping"/> entity.
	/// </summary>
	class MappingUpdateOp : ManagerHostOpBase
	{
		/// <summary>
		/// Represents a mapping update operuation.
		/// </summary>
		/// <param name="cmd">A <see cref="IDispatcherCommand"/> implementation.</param>
		public MappingUpdateOp(IDispatcherCommand cmd) : base(cmd) { }

		/// <summary>
		/// Inherited.
		/// </summary>
		public override void Execute()
		{
			RaiseStarted();

			Mapping item = GetParameterAt<Mapping>(1);
			Service.MappingUpdate(item);

			RaiseCompleted();
		}
	}

	/// <summary>
	/// Represents an operation in order to remove a given <see cref="Mapping"/> object by id.
	/// </summary>
	class MappingRemoveOp : ManagerHostOpBase
	{
		/// <summary>
		/// Represents a mapping remove operuation.
		/// </summary>
		/// <param name="cmd">A <see cref="IDispatcherCommand"/> implementation.</param>
		public MappingRemoveOp(IDispatcherCommand cmd) : base(cmd) { }

		/// <summary>
		/// Inherited.
		/// </summary>
		public override void Execute()
		{
			RaiseStarted();
			int id = GetParameterAt<int>(1);
			Service.MappingRemove(id);
			RaiseCompleted();
		}
	}

	/// <summary>
	/// Represents a operation to get the information about the <see cref="Icon"/> entity.
	/// </summary>
	[ProtoSerialize]
	class IconGetOp : ManagerHostOpBase
	{
		/// <summary>
		/// Represents a icon get operuation.
		/// </summary>
		/// <param name="cmd">A <see cref="IDispatcherCommand"/> implementation.</param>
		public IconGetOp(IDispatcherCommand cmd) : base(cmd) { }

		/// <summary>
		/// Inherited.
		/// </summary>
		public override void Execute()
		{
			try
			{
				RaiseStarted();

				// A filter collection at index 1 narrows the query. Any other value at that index,
				// or no value, falls back to returning every icon.
				if (TryGetParameterAt(1, out IEnumerable<Filter> filters))
				{
					// if a filter collection is input as a parameter we perform a 
					// search by filters...
					IEnumerable<Icon> icons = Service.IconGet(filters);
					RaiseCompletedWithParam(icons);
				}
				else
				{
					// if not we return all available icons...
					IEnumerable<Icon> icons = Service.IconGet();
					RaiseCompletedWithParam(icons);
				}
			}
			catch (Exception ex)
			{
				RaiseFailed(ex);
			}
		}
	}

	/// <summary>
	/// Represents a operation to add a new information about the <see cref="Icon"/> entity.
	/// </summary>
	class IconAddOp : ManagerHostOpBase
	{
		/// <summary>
		/// Represents a icon add operuation.
		/// </summary>
		/// <param name="cmd">A <see cref="IDispatcherCommand"/> implementation.</param>
		public IconAddOp(IDispatcherCommand cmd) : base(cmd) { }

		/// <summary>
		/// Inherited.
		/// </summary>
		public override void Execute()
		{
			RaiseStarted();
			Icon item = GetParameterAt<Icon>(1);
			Service.IconAdd(item);
			// Returns the id taken from the instance after IconAdd has run.
			RaiseCompleted(item.Id);
		}
	}

	/// <summary>
	/// Represents a operation to update the information about the <see cref="Icon"/> entity.
	/// </summary>
	class IconUpdateOp : ManagerHostOpBase
	{
		/// <summary>
		/// Represents a icon update operuation.
		/// </summary>
		/// <param name="cmd">A <see cref="IDispatcherCommand"/> implementation.</param>
		public IconUpdateOp(IDispatcherCommand cmd) : base(cmd) { }

		/// <summary>
		/// Inherited.
		/// </summary>
		public override void Execute()
		{
			RaiseStarted();
			Icon item = GetParameterAt<Icon>(1);
			Service.IconUpdate(item);
			RaiseCompleted();
		}
	}

	/// <summary>
	/// Represents an operation in order to remove a given <see cref="Icon"/> object by id.
	/// </summary>
	class IconRemoveOp : ManagerHostOpBase
	{
		/// <summary>
		/// Represents a icon remove operuation.
		/// </summary>
		/// <param name="cmd">A <see cref="IDispatcherCommand"/> implementation.</param>
		public IconRemoveOp(IDispatcherCommand cmd) : base(cmd) { }

		/// <summary>
		/// Inherited.
		/// </summary>
		public override void Execute()
		{
			RaiseStarted();
			int id = GetParameterAt<int>(1);
			Service.IconRemove(id);
			RaiseCompleted();
		}
	}

	/// <summary>
	/// Represents a operation to get the information about the <see cref="Host"/> entity.
	/// </summary>
	[ProtoSerialize]
	class HostGetOp : ManagerOpBase
	{
		/// <summary>
		/// Represents a host get operuation.
		/// </summary>
		/// <param name="cmd">A <see cref="IDispatcherCommand"/> implementation.</param>
		public HostGetOp(IDispatcherCommand cmd) : base(cmd) { }

		/// <summary>
		/// Inherited.
		/// </summary>
		public override void Execute()
		{
			// Neither RaiseStarted nor a try block is used, so only the completed state is raised
			// and exceptions propagate.
			var hosts = Service.HostGet();
			RaiseCompletedWithParam(hosts);
		}
	}

	/// <summary>
	/// Represents a operation to add a new information about the <see cref="Host"/> entity.
	/// </summary>
	class HostAddOp : ManagerOpBase
	{
		/// <summary>
		/// Represents a host add operuation.
		/// </summary>
		/// <param name="cmd">A <see cref="IDispatcherCommand"/> implementation.</param>
		public HostAddOp(IDispatcherCommand cmd) : base(cmd) { }

		/// <summary>
		/// Inherited.
		/// </summary>
		public override void Execute()
		{
			RaiseStarted();
			Host data = GetParameterAt<Host>(1);
			Service.HostAdd(data);
			// The id is read from the same Host instance after HostAdd has run.
			RaiseCompleted(data.Id);
		}
	}

	/// <summary>
	/// Represents a operation to update the information about the <see cref="Host"/> entity.
	/// </summary>
	class HostUpdateOp : ManagerOpBase
	{
		/// <summary>
		/// Represents a host update operuation.
		/// </summary>
		/// <param name="cmd">A <see cref="IDispatcherCommand"/> implementation.</param>
		public HostUpdateOp(IDispatcherCommand cmd) : base(cmd) { }

		/// <summary>
		/// Inherited.
		/// </summary>
		public override void Execute()
		{
			RaiseStarted();
			Host data = GetParameterAt<Host>(1);
			// The second argument is passed as a constant true for every update coming from this
			// operation.
			Service.HostUpdate(data, true);

			RaiseCompleted();
		}
	}

	/// <summary>
	/// Represents the remove host operation by host id.
	/// </summary>
	class HostRemoveOp : ManagerHostOpBase
	{
		/// <summary>
		/// Represents the removal operation of a given host based on id.
		/// </summary>
		/// <param name="cmd">A <see cref="IDispatcherCommand"/> implementation.</param>
		public HostRemoveOp(IDispatcherCommand cmd) : base(cmd) { }

		/// <summary>
		/// Inherited.
		/// </summary>
		/// <param name="hostId">Host id.</param>
		protected override void Execute(int hostId)
		{
			// The host id comes from the base class check, so this runs only with a valid int at
			// index 1.
			RaiseStarted();
			Service.HostRemove(hostId);
			RaiseCompleted();
		}
	}

	/// <summary>
	/// Represents an operation in order to query the managers host state.
	/// </summary>
	class HostPropertiesGetOp : ManagerOpBase
	{
		/// <summary>
		/// Represents a host properties get operuation.
		/// </summary>
		/// <param name="cmd">A <see cref="IDispatcherCommand"/> implementation.</param>
		public HostPropertiesGetOp(IDispatcherCommand cmd) : base(cmd) { }

		/// <summary>
		/// Inherited.
		/// </summary>
		public override void Execute()
		{
			RaiseStarted();

			object res;
			// An int at index 1 selects a specific host, and anything else queries the server
			// instance itself.
			if (IsParameterAtEquals<int>(1))
			{
				// we are querying information about a host slave...
				var id = GetParameterAt<int>(1);
				// When a host id is given, index 2 must hold the set of property types to fetch.
				// It is read without a check, so it throws when absent.
				var propertyTypes = GetParameterAt<HashSet<SharedLib.HostPropertyType>>(2);

				res = Service.HostGetProperties(id, propertyTypes);
			}
			else
			{
				// we are querying information about the instance server...
				res = Service.HostGetProperties();
			}

			// RaiseCompleted is used rather than RaiseCompletedWithParam, although the result
			// still passes through the serialisation override in ManagerOpBase.
			RaiseCompleted(res);
			return;
		}
	}

	/// <summary>
	/// Represents an operation in order to update the managers host state.
	/// </summary>
	class HostPropertiesSetOp : ManagerOpBase
	{
		/// <summary>
		/// Represents a host properties set operuation.
		/// </summary>
		/// <param name="cmd">A <see cref="IDispatcherCommand"/> implementation.</param>
		public HostPropertiesSetOp(IDispatcherCommand cmd) : base(cmd) { }

		/// <summary>
		/// Inherited.
		/// </summary>
		public override void Execute()
		{
			RaiseStarted();

			// Index 1 holds the host id and index 2 the properties to set on it.
			var id = GetParameterAt<int>(1);
			var properties = GetParameterAt<Dictionary<SharedLib.HostPropertyType, object>>(2);

			Service.HostSetProperty(id, properties);

			RaiseCompleted();
		}
	}

	/// <summary>
	/// Represents a operation in order to change the hosts machine state.
	/// </summary>
	class HostPowerStateOp : ManagerHostOpBase
	{
		/// <summary>
		/// Represents a host update operation.
		/// </summary>
		/// <param name="cmd">A <see cref="IDispatcherCommand"/> implementation.</param>
		public HostPowerStateOp(IDispatcherCommand cmd) : base(cmd) { }

		/// <summary>
		/// Inherited.
		/// </summary>
		protected override void Execute(int hostId)
		{
			// Index 2 holds the requested power state. Index 1 has already been used as the host
			// id. No started state is raised before the call.
			PowerStates ps = GetParameterAt<PowerStates>(2);
			Service.HostSetPowerState(hostId, ps);
			RaiseCompleted();
		}
	}

	/// <summary>
	/// Represents a operation in order to change the hosts machine security state.
	/// </summary>
	class HostSecurityStateOp : ManagerHostOpBase
	{
		/// <summary>
		/// Represents a host update operation.
		/// </summary>
		/// <param name="cmd">A <see cref="IDispatcherCommand"/> implementation.</param>
		public HostSecurityStateOp(IDispatcherCommand cmd) : base(cmd) { }

		/// <summary>
		/// Inherited.
		/// </summary>
		protected override void Execute(int hostId)
		{
			// Index 2 is the flag to apply. The host id at index 1 was checked by the base, but
			// this value is read unchecked.
			bool enable = GetParameterAt<bool>(2);
			Service.HostSetSecurityState(hostId, enable);
			RaiseCompleted();
		}
	}

	/// <summary>
	/// Represents a operation in order to change the host maintenance state.
	/// </summary>
	class HostMaintenanceStateOp : ManagerHostOpBase
	{
		/// <summary>
		/// Represents a host update operation.
		/// </summary>
		/// <param name="cmd">A <see cref="IDispatcherCommand"/> implementation.</param>
		public HostMaintenanceStateOp(IDispatcherCommand cmd) : base(cmd) { }

		/// <summary>
		/// Inherited.
		/// </summary>
		protected override void Execute(int hostId)
		{
			bool enable = GetParameterAt<bool>(2);
			Service.HostSetMaintenanceState(hostId, enable);
			RaiseCompleted();
		}
	}

	/// <summary>
	/// Represents a operation in order to change the hosts modules state.
	/// </summary>
	class HostModuleStateOp : ManagerHostOpBase
	{
		/// <summary>
		/// Represents a host update operation.
		/// </summary>
		/// <param name="cmd">A <see cref="IDispatcherCommand"/> implementation.</param>
		public HostModuleStateOp(IDispatcherCommand cmd) : base(cmd) { }

		/// <summary>
		/// Inherited.
		/// </summary>
		protected override void Execute(int hostId)
		{
			// Index 2 holds a ModuleManagement value, which is passed to the service as it is.
			ModuleManagement enable = GetParameterAt<ModuleManagement>(2);
			Service.HostSetModuleState(hostId, enable);
			RaiseCompleted();
		}
	}

	/// <summary>
	/// Represents a operation in order to change the hosts device lock state.
	/// </summary>
	class HostLockStateOp : ManagerHostOpBase
	{
		/// <summary>
		/// Represents a host update operation.
		/// </summary>
		/// <param name="cmd">A <see cref="IDispatcherCommand"/> implementation.</param>
		public HostLockStateOp(IDispatcherCommand cmd) : base(cmd) { }

		/// <summary>
		/// Inherited.
		/// </summary>
		protected override void Execute(int hostId)
		{
			bool enable = GetParameterAt<bool>(2);
			Service.HostSetLockState(hostId, enable);
			RaiseCompleted();
		}
	}

	/// <summary>
	/// Represents a operation in order to change the hosts order state.
	/// </summary>
	class HostOrderStateOp : ManagerHostOpBase
	{
		/// <summary>
		/// Represents a host update operation.
		/// </summary>
		/// <param name="cmd">A <see cref="IDispatcherCommand"/> implementation.</param>
		public HostOrderStateOp(IDispatcherCommand cmd) : base(cmd) { }

		/// <summary>
		/// Inherited.
		/// </summary>
		protected override void Execute(int hostId)
		{
			bool enable = GetParameterAt<bool>(2);
			Service.HostSetOrderState(hostId, enable);
			RaiseCompleted();
		}
	}

	/// <summary>
	/// Represents a operation in order to turn off the machines end point.
	/// </summary>
	class HostEndpointTurnOffOp : ManagerHostOpBase
	{
		/// <summary>
		/// Represents a host update operation.
		/// </summary>
		/// <param name="cmd">A <see cref="IDispatcherCommand"/> implementation.</param>
		public HostEndpointTurnOffOp(IDispatcherCommand cmd) : base(cmd) { }

		/// <summary>
		/// Inherited.
		/// </summary>
		protected override void Execute(int hostId)
		{
			try
			{
				// This reads index 1 again, which is the same slot the base class already parsed
				// as hostId, so the endpoint id here equals that value.
				if (!TryGetParameterAt(1, out int id))
				{
					// The error names hostEndpointId. It can be reached only if index 1 stops
					// being an int between the two reads.
					RaiseInvalidParams("hostEndpointId");
					return;
				}

				Service.HostEndpointTurnOff(id);
				RaiseCompleted();
			}
			catch (Exception ex)
			{
				RaiseFailed(ex);
			}
		}
	}

	/// <summary>
	/// Represents a operation in order to turn on the machines end point.
	/// </summary>
	class HostEndpointTurnOnOp : ManagerHostOpBase
	{
		/// <summary>
		/// Represents a host update operation.
		/// </summary>
		/// <param name="cmd">A <see cref="IDispatcherCommand"/> implementation.</param>
		public HostEndpointTurnOnOp(IDispatcherCommand cmd) : base(cmd) { }

		/// <summary>
		/// Inherited.
		/// </summary>
		protected override void Execute(int hostId)
		{
			try
			{
				if (!TryGetParameterAt(1, out int id))
				{
					RaiseInvalidParams("hostEndpointId");
					return;
				}

				Service.HostEndpointTurnOn(id);
				RaiseCompleted();
			}
			catch (Exception ex)
			{
				RaiseFailed(ex);
			}
		}
	}

	/// <summary>
	/// Represents a operation to get the information about the <see cref="UserGroup"/> entity.
	/// </summary>
	[ProtoSerialize]
	class UserGroupGetOp : ManagerOpBase
	{
		/// <summary>
		/// Constructs a user group get operation.
		/// </summary>
		/// <param name="cmd">A <see cref="IDispatcherCommand"/> implementation.</param>
		public UserGroupGetOp(IDispatcherCommand cmd) : base(cmd) { }

		/// <summary>
		/// Inherited.
		/// </summary>
		public override void Execute()
		{
			try
			{
				RaiseStarted();
				// All groups are returned without a filter and then serialised because of
				// ProtoSerialize.
				IEnumerable<UserGroup> groups = Service.UserGroupGet();
				RaiseCompletedWithParam(groups);
			}
			catch (Exception ex)
			{
				RaiseFailed(ex);
			}
		}
	}
}
