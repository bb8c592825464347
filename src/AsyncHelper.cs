/*
 * Runs asynchronous delegates to completion from synchronous code by starting each one on the
 * thread pool, unwrapping the task it returns and blocking the caller until that inner task
 * finishes.
 */
namespace SalesforceConnector
{
    using Salesforce.Common.Models;

    using System;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using System.Threading.Tasks;

    internal class AsyncHelper
    {        

        private static readonly TaskFactory m_TaskFactory = new TaskFactory(CancellationToken.None, TaskCreationOptions.None, TaskContinuationOptions.None, TaskScheduler.Default);
        
        public static TResult RunSync<TResult>(Func<Task<TResult>> func)
        {
            // Inside a thread-pool task no synchronization context is captured, so the delegate's
            // awaits do not try to resume on the blocked caller. GetResult rethrows the original
            // exception rather than an AggregateException.
            return m_TaskFactory.StartNew(func).Unwrap().GetAwaiter().GetResult();
        }

        public static void RunSync(Func<Task> func)
        {
            m_TaskFactory.StartNew(func).Unwrap().GetAwaiter().GetResult();
        }
    }
}
