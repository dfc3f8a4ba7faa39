/*
 * A remote contract that takes a batch of AbstractInfo records and reports a memory queue length.
 */
using System.Collections.Generic;
using AppInfoCenter.Common.Entity;

namespace AppInfoCenter.Common.Interface
{
    public interface IRemoteService
    {
        void ProcessException(List<AbstractInfo> infoList);
        int GetMemoryQueueLength();
    }
}
