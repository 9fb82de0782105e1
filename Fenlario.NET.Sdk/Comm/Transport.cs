/*
 * Bridges the SDK and a device connector process. Start creates and starts the connector, then
 * launches background loops that read events into the DeviceConnectorEvents subject, drain queued
 * actions to the connector, and optionally forward its stderr lines to the logger. WriteAction
 * only enqueues, so actions go out asynchronously in queue order. Read, processing and send
 * failures go through OnFatalError, which raises FatalError and ends the event stream with a
 * DeviceConnectorException unless cancellation was requested. Dispose cancels the shared token
 * before disposing the connector and the subject.
 */
using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Fenlario.NET.Sdk.Core.Types;
using Fenlario.NET.Sdk.DeviceConnection;
using Fenlario.NET.Sdk.DeviceConnector.Protocol;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Actions;
using Fenlario.NET.Sdk.DeviceConnector.Protocol.Events;
using Fenlario.NET.Sdk.ToolsAndHelpers;
using Fenlario.NET.Sdk.Core;
using System.Reactive.Subjects;

namespace Fenlario.NET.Sdk.Comm
{
   internal sealed class Transport : ITransport
   {
      private readonly ILogger                logger;
      private readonly IDeviceConnectorFactory deviceConnectorFactory;

      public IObservable<EventBase> DeviceConnectorEvents => events;
      
      private readonly Subject<EventBase>        events      = new Subject<EventBase>();
      /// <summary>
      /// On an unbounded channel TryWrite never fails for lack of space, so callers of WriteAction
      /// never block.
      /// </summary>
      private readonly Channel<ActionBase>     toDeviceConnector = Channel.CreateUnbounded<ActionBase>();

      private IDeviceConnectorProcess   deviceConnector;
      private CancellationTokenSource transportCancellation;

      public Transport(ILogger logger, IDeviceConnectorFactory deviceConnectorFactory)
      {
         this.logger                       = logger;
         this.deviceConnectorFactory       = deviceConnectorFactory;
      }

      public event EventHandler FatalError;

      public void WriteAction(ActionBase action)
      {
         if (!toDeviceConnector.Writer.TryWrite(action))
         {
            throw new UnexpectedException("Could not pass the '" + action.Action + "' to the device transport layer.");
         }
      }

      public async Task Start()
      {
         try
         {
            // The loops start only after the connector's own Start completes, so they never read
            // from or write to a connector that is not running.
            deviceConnector = deviceConnectorFactory.Create();
            
            await deviceConnector.Start();

            transportCancellation = new CancellationTokenSource();

            BackgroundTaskFactory.Start(EmitEventsFromDeviceConnector, transportCancellation.Token);
            BackgroundTaskFactory.Start(SendActionsToDeviceConnector, transportCancellation.Token);

            if (deviceConnector.HasErrorLog)
               BackgroundTaskFactory.Start(StdErrLogger, transportCancellation.Token);
         }
         catch (FenlarioException e)
         {
            // Only FenlarioException is logged here; it is rethrown so the caller still sees the
            // failure, while other exception types pass through unlogged.
            logger.WriteException(e);
            throw;
         }
      }

      private bool IsStopping => transportCancellation != null && transportCancellation.IsCancellationRequested;

      private async Task EmitEventsFromDeviceConnector()
      {
         while (!IsStopping)
         {
            var evt = await TryReadNextEvent();
            // A null event means TryReadNextEvent has already reported a fatal error, so the loop
            // ends.
            if (evt == null) return;
            if (!TryProcessNextEvent(evt)) return;
         }
      }

      private async Task<EventBase> TryReadNextEvent()
      {
         try
         {
            return await deviceConnector.ReadEvent();
         }
         catch (MissingMessageTagException e)
         {
            OnFatalError("Invalid event received from the device connector: " + e.JsonString);
         }
         catch (OtherEndClosedStreamException e)
         {
            OnFatalError("The Fenlario Device Connector closed the connection", e);
         }
         catch (Exception e)
         {
            OnFatalError("An unexpected error caused the connection to the Fenlario Device Connector to terminate", e);
         }

         return null;
      }

      private bool TryProcessNextEvent(EventBase evt)
      {
         try
         {
            switch (evt)
            {
               // Unknown events are logged as warnings and dropped rather than forwarded to
               // subscribers.
               case EventUnknown _:
                  logger.Write($"Received an unknown event type: {evt.Event}", LogLevel.Warning);
                  break;
                  
               default:
                  // OnNext runs subscribers synchronously on this loop, so an exception thrown by
                  // a subscriber lands in the catch below and stops reading.
                  events.OnNext(evt);
                  break;
            }

            return true;
         }
         catch (Exception e)
         {
            OnFatalError("An unexpected error while processing a " + evt.Event + " Fenlario Device Connector event cause the SDK to terminate", e);
         }

         return false;
      }

      private void OnFatalError(string errorMessage, Exception ex = null)
      {
         // Once cancellation is requested, errors from the loops are ignored, so shutdown neither
         // raises FatalError nor errors the subject.
         if (IsStopping) return;
         
         var detailedError = $"{errorMessage}: {ex}";
         logger.Write(detailedError, LogLevel.Error);
         
         FatalError?.Invoke(this, EventArgs.Empty);
         
         var deviceConnectorException = ex == null 
             ? new DeviceConnectorException(errorMessage) 
             : new DeviceConnectorException(errorMessage, ex);
         
         // OnError terminates the subject, and later notifications reach no subscriber, so one
         // fatal error ends the stream for all observers.
         events.OnError(deviceConnectorException);
      }

      private async Task SendActionsToDeviceConnector()
      {
         try
         {
            while (!IsStopping)
            {
               // ReadAsync waits for the next queued action and throws when the token is
               // cancelled; that exception reaches OnFatalError, where IsStopping suppresses it.
               var action = await toDeviceConnector.Reader.ReadAsync(transportCancellation.Token);
               await deviceConnector.WriteAction(action);
            }
         }
         catch (Exception e)
         {
            OnFatalError("An unexpected error caused the connection to the Fenlario Device Connector to terminate", e);
         }
      }

      private async Task StdErrLogger()
      {
         var logLevel = deviceConnector.StdErrIsDebug ? LogLevel.Debug : LogLevel.Info;

         try
         {
            while (!IsStopping)
            {
               var errorLine = await deviceConnector.ReadErrorAsync();

               if (!string.IsNullOrEmpty(errorLine))
               {
                   logger.Write(errorLine, logLevel, StackLayer.NativeConsole);
               }
            }
         }
         catch (Exception e)
         {
            // Stderr failures are only logged and never treated as fatal.
            logger.Write(e.ToString(), LogLevel.Error);
         }
      }


      public void Dispose()
      {
         // Cancelling first lets loops woken by the connector's disposal see IsStopping and stay
         // silent.
         transportCancellation?.Cancel();
         transportCancellation?.Dispose();
         deviceConnector?.Dispose();
         events.Dispose();
      }
   }
}
