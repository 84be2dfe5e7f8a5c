/*
 * Contract for code that runs one work unit, given a status notification sink and the results of
 * the units it depends on, and returns its output.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MELVENIX.One.Compute.Core.FlowModel;
using MELVENIX.One.Compute.Core.ServiceContracts;

namespace MELVENIX.One.Compute.Core.Worker
{
    public interface IWorker
    {
        Task<object> ExecuteAsync(IWorkerExecutionStatusNotificationService workerExecutionStatusNotificationService, IWorkUnit workUnit,
            IEnumerable<Result> dependencyResults);
    }
}
