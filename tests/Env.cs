using System;
using System.IO;
using Brarovo.Front.Api.InMemory;
using Brarovo.Front.Api.UseTogglePlugin.Sql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brarovo.Front.Api.UseTogglePlugin.Tests
{
    /// <summary>
    /// One stand-in front for the test run, with its data storage folder and the local store.
    /// </summary>
    static class Env
    {
        public static readonly Terminal Terminal = new Terminal(Path.Combine(Path.GetTempPath(), "backend-tests-" + Guid.NewGuid().ToString("N")));
        public static readonly InMemory.Front Front = new InMemory.Front(Terminal);

        static Env()
        {
            SQLCompact.SQL40.Initialize();
            OrdersData.CreateDB();
        }

        public static OrdersData Store => PluginHelpers.OrdersData;
    }
}
