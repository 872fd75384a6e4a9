// The worker host's part, and no more: creates the worker, hands it a callback, initialises it
// and runs one task on one order.
// Command line: ORDER_ID TASK_NAME; prints what DoTask returned.
using System;
using RpSummaryPrintWorker;
using RpWorkerWrapper;

namespace RpSummaryPrintHost
{
    public class HostCallback : IWorkerCB3
    {
        public bool ShouldRefreshRecipe;

        public void SetShouldRefreshRecipe(bool shouldRefresh)
        {
            ShouldRefreshRecipe = shouldRefresh;
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            int orderId;
            if (args.Length != 2 || !int.TryParse(args[0], out orderId))
            {
                Console.Error.WriteLine("usage: RpSummaryPrintHost ORDER_ID TASK_NAME");
                return 2;
            }

            SummaryPrintWorker worker = new SummaryPrintWorker();
            worker.WorkerWrapperCallback = new HostCallback();
            worker.InitComponent("");

            bool workingAsync;
            bool success;
            int reason;
            worker.DoTask(orderId, args[1], out workingAsync, out success, out reason);
            Console.WriteLine("DoTask({0}, \"{1}\"): success={2} workingAsync={3} reason={4}", orderId, args[1], success, workingAsync, reason);
            return success ? 0 : 1;
        }
    }
}
