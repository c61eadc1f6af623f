/*
 * Tests of the Module base. A module's log line must reach the Logger's LogEvent pins as a
 * Notification on another thread. A worker must end its module after one pass that throws, fails
 * silently or disables it. Stop and SetEnabled must end and restart every worker. Modules get GUID
 * names because logging is shared across tests and events are matched by name.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using log4net.Appender;
using log4net.Core;
using LPRCore;
using Xunit;

namespace LPRCoreTests
{
    public class ModuleTests
    {
        /// <summary>
        /// Fails the test after 10 s instead of waiting forever.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            Assert.True(SpinWait.SpinUntil(condition, 10000), "timed out");
        }

        [Fact]
        public void LogReachesLoggerPinAsNotificationFromAnotherThread()
        {
            var logger = new Logger();
            var got = new BlockingCollection<Tuple<Notification, int>>();
            // Connected first: a pin that cannot take a Notification must be skipped, not end the delivery.
            logger.OutputPins["LogEvent"].Connect(new InputPin((Action<int>)(i => { })));
            logger.OutputPins["LogEvent"].Connect(new InputPin((Logger.OnLog)(n => got.Add(Tuple.Create(n, Thread.CurrentThread.ManagedThreadId)))));
            var source = new ProbeModule { Name = "Source" + Guid.NewGuid() };

            // The control character must come out as a space in the description.
            source.Log("a\u0001b", EventTypeEnum.Warning);

            Tuple<Notification, int> item;
            // Notifications from other modules may arrive first, so items are taken until one from
            // this module appears.
            do
            {
                Assert.True(got.TryTake(out item, 10000), "no notification");
            } while (item.Item1.Source != source.Name);
            Assert.Equal(EventTypeEnum.Warning, item.Item1.Level);
            Assert.Equal("a b", item.Item1.Description);
            Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, item.Item2);
        }

        /// <summary>
        /// Throw and silent both leave Error, but only throw logs boom at Error; disable leaves
        /// Stopped.
        /// </summary>
        [Theory]
        [InlineData("throw", Module.States.Error)]
        [InlineData("silent", Module.States.Error)]
        [InlineData("disable", Module.States.Stopped)]
        public void WorkerEndsItsModuleAfterOnePass(string how, Module.States expected)
        {
            var events = new MemoryAppender();
            // Captures log4net events from the root logger until the module reaches its final
            // state.
            Log4NetUtils.AddAppender(Log4NetUtils.GetRootLogger(), events);
            int runs = 0;
            var module = new ProbeModule { Name = "Probe" + Guid.NewGuid() };
            module.Work = () =>
            {
                Interlocked.Increment(ref runs);
                if (how == "throw") throw new InvalidOperationException("boom");
                if (how == "silent") module.SilentHandleExceptionAsync();
                if (how == "disable") module.SetEnabled(false);
            };

            module.Start();
            WaitFor(() => module.State == expected);
            Log4NetUtils.GetRootLogger().RemoveAppender(events);

            Assert.Equal(1, runs);
            Assert.All(module.Threads, t => Assert.False(t.IsAlive));
            var errors = events.GetEvents().Where(e => e.LoggerName == module.Name && e.Level == Level.Error);
            Assert.Equal(how == "throw", errors.Any(e => e.RenderedMessage.Contains("boom")));
        }

        [Fact]
        public void StopEndsEveryWorkerAndSetEnabledStartsAgain()
        {
            var module = new ProbeModule { Name = "Probe" + Guid.NewGuid(), Workers = 3 };
            module.Start();
            // Threads is locked while counted, since the module may still be adding to it.
            WaitFor(() => { lock (module.Threads) return module.Threads.Count == 3; });

            module.Stop();

            Assert.Equal(Module.States.Stopped, module.State);
            Assert.All(module.Threads, t => Assert.False(t.IsAlive));

            // SetEnabled(true) makes the state Running at once, while the three workers appear
            // later.
            module.SetEnabled(true);
            Assert.Equal(Module.States.Running, module.State);
            WaitFor(() => { lock (module.Threads) return module.Threads.Count(t => t.IsAlive) == 3; });
            module.Stop();
            Assert.All(module.Threads, t => Assert.False(t.IsAlive));
        }
    }
}
