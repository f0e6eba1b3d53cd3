// Stand-in for the agent's common library, which can't be had: logging, the telemetry provider
// contract and the base class of trusted-device plugins.
using System;
using System.Collections.Generic;
using System.Threading;
using Torritix.Client.Framework.Agent;
using Torritix.Client.Framework.Common;
using Torritix.TrustedDevice.Common.DataAggregator;

namespace Torritix.TrustedDevice.Common
{
   public interface ILogHelper
   {
      void LogTrace(string message);
      void LogDebug(string message);
      void LogInfo(string message);
      void LogError(string message);
      void LogException(string message, Exception exception);
   }

   /// <summary>
   /// Writes each line to the console behind the plugin's log id.
   /// </summary>
   public class ConsoleLogHelper : ILogHelper
   {
      private readonly string _logId;

      public ConsoleLogHelper(string logId)
      {
         _logId = logId;
      }

      public void LogTrace(string message) => Write("TRACE", message);
      public void LogDebug(string message) => Write("DEBUG", message);
      public void LogInfo(string message) => Write("INFO", message);
      public void LogError(string message) => Write("ERROR", message);
      public void LogException(string message, Exception exception) => Write("ERROR", $"{message}: {exception}");

      private void Write(string level, string message)
      {
         Console.WriteLine($"[{_logId}] {level} {message}");
      }
   }

   public interface ITelemetryDataProvider
   {
      IEnumerable<object> GetTelemetryData(int startIndex = 0, int numberOfItems = Int32.MaxValue);
   }

   /// <summary>
   /// Base of the agent's plugins: their state, logging, the agent's services and a worker thread.
   /// </summary>
   public abstract class TrustedDevicePluginBase
   {
      private readonly IAgent _agent;
      private Timer _delayedStartTimer;
      private Thread _thread;

      protected TrustedDevicePluginBase(IAgent agent, Guid pluginGuid, ILogHelper log, string logId, object securityContext)
      {
         _agent = agent;
         PluginGuid = pluginGuid;
         LogHelper = log ?? new ConsoleLogHelper(logId);
      }

      public ILogHelper LogHelper { get; }
      public AgentPluginInfo PluginInfo { get; protected set; }
      public Guid PluginGuid { get; protected set; }
      public bool IsPluginInitialized { get; protected set; }
      public bool IsPluginStopped { get; protected set; }
      public ManagerState CurrentManagerState { get; private set; }

      public abstract void InitializePlugin();
      public abstract void DelayedStartupNotification();
      public abstract void StopPlugin();

      protected void InvokeFunction(Action action)
      {
         action();
      }

      protected void InvokeFunction(Action action, Action then)
      {
         action();
         then();
      }

      protected T InvokeFunction<T>(Func<T> function)
      {
         return function();
      }

      protected void SetManagerState(ManagerState state)
      {
         CurrentManagerState = state;
         LogHelper.LogInfo($"Manager state: {state}");
      }

      protected PolicyProxy GetPolicyProxy() => _agent?.PolicyProxy;
      protected DataSourceAggregator GetDataAggregator() => _agent?.DataAggregator;
      protected DataCollector GetDataCollector() => _agent?.DataCollector;

      protected void AddSource(DataSource source) => GetDataAggregator().AddSource(source);
      protected void RemoveSource(DataSource source) => GetDataAggregator().RemoveSource(source);

      /// <summary>
      /// Calls DelayedStartupNotification once, that long after.
      /// </summary>
      protected void SetDelayedStartNotification(TimeSpan delay)
      {
         _delayedStartTimer = new Timer(_ => DelayedStartupNotification(), null, delay, Timeout.InfiniteTimeSpan);
      }

      protected bool ThreadAborting { get; private set; }

      /// <summary>
      /// Names the current thread.
      /// </summary>
      protected string ThreadName
      {
         get => Thread.CurrentThread.Name;
         set => Thread.CurrentThread.Name = value;
      }

      protected void StartThread(Action work)
      {
         _thread = new Thread(() => work()) { IsBackground = true };
         _thread.Start();
      }

      protected void StopThread()
      {
         ThreadAborting = true;
         _thread?.Join();
      }
   }
}
