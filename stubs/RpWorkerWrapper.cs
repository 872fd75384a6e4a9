// Stand-in for the worker wrapper's interop library (RpWorkerWrapper): the interfaces that a
// worker component implements and that the worker host hands to it as its callback.
namespace RpWorkerWrapper
{
    public interface IWorkerComponent
    {
        object WorkerWrapperCallback { get; set; }

        void InitComponent(string bstrInitString);

        void DoTask(int nOrderID, string bstrTaskName, out bool bWorkingAsync, out bool bSuccess, out int reason);

        void NotifyTaskInfo(int nOrderID, string bstrTaskName, string bstrTaskInfo);

        void QuitTask(int nOrderID, string bstrTaskName, bool bStopImmediately);

        void ChangeOrderPriority(int nOrderID, int nNewPriority);
    }

    public interface IWorkerCB
    {
    }

    public interface IWorkerCB3 : IWorkerCB
    {
        void SetShouldRefreshRecipe(bool shouldRefresh);
    }
}
