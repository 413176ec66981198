using System;
using System.Collections.Generic;

namespace RecordLinkingFramework
{
    /// <summary>
    /// Provides ability for the components to save
    /// and return statistics on their performance.
    /// </summary>
    public interface RecordLinkingComponent : IDisposable
    {
        void GetStatistics(List<ComponentStatistic> statistics);
    }
}
