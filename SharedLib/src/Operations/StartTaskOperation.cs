/*
 * Runs the task passed as the second command parameter, raising started before it and completed
 * after it. It raises invalid params when that parameter is not a task, and raises failed with any
 * exception thrown.
 */
namespace SharedLib.Operations
{
	using System;

	using SharedLib.Commands;
	using SharedLib.Dispatcher;
	using SharedLib.Tasks;

	public class StartTaskOperation : IOperationBase
	{
		public StartTaskOperation(IDispatcherCommand cmd) : base(cmd) 
		{
		}

		public override void Execute()
		{
			try
			{
				if (HasParamsCount(2))
				{
					Task task = Command.ParamsArray[1] as Task;
					if (task == null)
					{
						RaiseInvalidParams();
					}
					else
					{
						RaiseStarted();
						task.Execute();
						RaiseCompleted();
					}
				}
			}
			catch (Exception ex)
			{
				RaiseFailed(new object[] {ex});
			}
		}
    }
}
