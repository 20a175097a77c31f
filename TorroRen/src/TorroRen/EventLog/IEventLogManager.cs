/*
 * Disposable contract that keeps a set of event sources, registers new ones, writes single event
 * log entries and loads stored ones back.
 */
using Elnero.Playback.Client.Shared.EventLog.Models;
using System;
using System.Collections.Generic;

namespace TorroRen.EventLog {
  interface IEventLogManager: IDisposable {

    IEnumerable<EventSource> Sources { get; }

    void Initialise();

    void WriteEntry(Elnero.Playback.Client.Shared.EventLog.Models.EventLog log);

    void RegisterSource(EventSource source);

    IEnumerable<Elnero.Playback.Client.Shared.EventLog.Models.EventLog> LoadEventLogs();
  }
}
