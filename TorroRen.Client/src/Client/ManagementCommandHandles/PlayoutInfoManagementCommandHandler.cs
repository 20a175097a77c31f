/*
 * Answers the "playoutinfo" management command with a snapshot of what every zone is playing.
 * Handle matches the command name ignoring case. On a match it returns a Success status whose
 * Details is the object graph built by GetPlayoutInfo; any other command gets false and a null
 * status. GetPlayoutInfo takes face and zone geometry from the layout service and master zones
 * from the running layout. It takes each zone's current execution from the GUI shell, and per-zone
 * flags from the operating-hours, emergency and library services. Content-type and bundle IDs pass
 * through ContentType.ToString and TranslateBundleID on the way out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elnero.Playback.Client.Shared.Logging;
using Mono.Addins;
using TorroRen.GUI;
using TorroRen.GUI.Views;
using TorroRen.Layout;
using TorroRen.Management;
using TorroRen.Playlist;
using TorroRen.Playlist.Interfaces;
using TorroRen.ServiceStack;
using TorroRen.Library;
using Player.Core.Services.OperatingHours;

namespace TorroRen.Client.ManagementCommandHandles
{
    public class PlayoutInfoManagementCommandHandler : IManagementCommandHandler
    {
        #region Constants
        /// <summary>
        /// Four fixed content-type IDs paired with readable names for the output; IDs outside this
        /// set are still reported, just in raw form.
        /// </summary>
        private static class ContentType
        {
            public static readonly Guid Advertising = new Guid("E1E4C872-9CC0-4ADE-BE9C-B9B92E72DD4E");
            public static readonly Guid Editorial = new Guid("229CD76C-ACDE-418E-A807-87FCADDC0918");
            public static readonly Guid Filler = new Guid("794C4FB2-ED2B-441C-8EA5-6785A7B830A3");
            public static readonly Guid EditorialFiller = new Guid("6C49E34E-9087-4ACD-9EAA-A9FA01E36550");
            /// <summary>
            /// Compares the ID against each known constant in turn and returns that constant's
            /// field name via nameof, so the Editorial ID yields "Editorial"; any unmatched ID
            /// falls through to Guid.ToString(), the hyphenated 36-character form.
            /// </summary>
            public static string ToString(Guid contentTypeId)
            {
                
                if (contentTypeId == Advertising)
                {
                    return nameof(Advertising);
                }

                if (contentTypeId == Editorial)
                {
                    return nameof(Editorial);
                }

                if (contentTypeId == Filler)
                {
                    return nameof(Filler);
                }

                if (contentTypeId == EditorialFiller)
                {
                    return nameof(EditorialFiller);
                }

                return contentTypeId.ToString();
            }
        }
        #endregion
        
        #region IManagementCommandHandler
        /// <summary>
        /// Returns true only when it produced a status for "playoutinfo"; the status is Success
        /// even when GetPlayoutInfo returns null because no layout is available, so Details can be
        /// null.
        /// </summary>
        public bool Handle(string command, string[] data, out ManagementRequestStatus status)
        {
            // The out parameter must be assigned on every path, including the early false return
            // below.
            status = null;

            // OrdinalIgnoreCase makes "PlayoutInfo" and "PLAYOUTINFO" match as well.
            if (!command.Equals("playoutinfo", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            status = new ManagementRequestStatus
            {
                Status = ManagementRequestStatus.RequestStatus.Success,
                Details = GetPlayoutInfo(),
            };

            return true;
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Shared static fallback returned when the GUI has no shell or faces; the only use of the
        /// result is a read through TryGetValue.
        /// </summary>
        private static readonly IDictionary<Guid, IExecution> EmptyExecutions = new Dictionary<Guid, IExecution>();
        /// <summary>
        /// Flattens the zones of every face in the GUI shell into a map from ZoneID to that zone
        /// presenter's CurrentExecution, which may itself be null.
        /// </summary>
        private static IDictionary<Guid, IExecution> GetCurrentExecutions()
        {
            // The null-conditional chain short-circuits to null when Shell or Faces is null, and
            // ?? then substitutes the empty map; ToDictionary throws if two zones share a ZoneID.
            return ServiceManager.Get<GUIService>().Shell?.Faces?.Values.SelectMany(f => f.Zones)
                .ToDictionary(z => z.ZoneID, z => z.Presenter.CurrentExecution) ?? EmptyExecutions;
        }

        /// <summary>
        /// Builds an anonymous object tree of faces, zones and each zone's current execution, or
        /// returns null when there is no layout. Face and zone lists are materialised with ToList,
        /// so their values are read during this call. The nested dynamicContent and mediaFiles
        /// sequences stay lazy and are only enumerated when the result is read.
        /// </summary>
        private static object GetPlayoutInfo()
        {
            // Faces outside operating hours are included here; each zone's closed flag comes from
            // IsOperational further down.
            var layout = ServiceManager.Get<LayoutService>().GetLayoutIncludingFacesOutsideOperatingHours();
            if (layout == null)
            {
                return null;
            }
            // The master/slave state is set on the zones of the running layout, not on the copies read from the database.
            var masters = new HashSet<Guid>(ServiceManager.Get<LayoutService>().GetLayout().Faces.Values.SelectMany(f => f.Zones)
                .Where(z => z.MasterSlaveState == Elnero.Playback.Client.Shared.Enumerations.MasterSlaveState.Master).Select(z => z.ZoneID));
            // Fetched once and reused for every zone's closed flag.
            var operatingHoursService = ServiceManager.Get<OperatingTimesService>();
            // Taken once before the projection; a zone in the layout with no entry in this map
            // gets a null execution, as does one whose entry is null.
            var executions = GetCurrentExecutions();
            // For each zone, closed is the negation of IsOperational. lastPlayTimeUtc is the
            // library's last play time for that zone, converted to UTC and written in round-trip
            // "o" format, or null if the zone has no entry. isMaster needs both membership in
            // masters and EnableSynchronization. Execution durations in seconds are multiplied by
            // 1000 to give milliseconds, e.g. DurationS 15 becomes 15000. The emergency,
            // take-over, design and programmatic-ad blocks are each null when the corresponding
            // object on the execution is null.
            return new
            {
                faces = layout.Faces.Values.Select(x => new
                {
                    id = x.FaceID,
                    x = x.Bounds.X,
                    y = x.Bounds.Y,
                    width = x.Bounds.Width,
                    height = x.Bounds.Height,
                    zones = x.Zones.Select(z => new
                    {
                        id = z.ZoneID,
                        x = z.Bounds.X,
                        y = z.Bounds.Y,
                        width = z.Bounds.Width,
                        height = z.Bounds.Height,
                        closed = !operatingHoursService.IsOperational(z.ZoneID),
                        isOverridingEmergency = ServiceManager.EmergencyMessageService.IsPlayingOverridingEmergencyMessage(z.ZoneID),
                        lastPlayTimeUtc = ServiceManager.LibraryService.GetLastPlayTimes().ContainsKey(z.ZoneID) ? ServiceManager.LibraryService.GetLastPlayTimes().First(p => p.Key == z.ZoneID).Value.ToUniversalTime().ToString("o") : null,
                        isSynchronized = z.EnableSynchronization,
                        isMaster = masters.Contains(z.ZoneID) && z.EnableSynchronization,
                        synchronizationGroupName = z.SynchronizationGroupName,
                        execution = !executions.TryGetValue(z.ZoneID, out var execution) || execution == null ? null : new
                        {
                            bookingId = execution.BookingID,
                            durationInMs = execution.DurationS * 1000L,
                            originalDurationInMsIfTruncated = execution.OriginalDurationIfTruncated * 1000L,
                            adjustedDurationInMs = execution.AdjustedDurationInMs,
                            customParams = execution.CustomParams,
                            interruptSource = execution.InterruptSource,
                            interruptSourceId = execution.InterruptSourceID,
                            appendTakeOverId = execution.AppendTakeOverID,
                            executionPriority = execution.ExecutionPriority,
                            properties = execution.Properties,
                            emergencyMessage = execution.EmergencyMessage == null ? null : new
                            {
                                emergencyMessageId = execution.EmergencyMessage.EmergencyMessageID,
                                appendLoop = execution.EmergencyMessage.AppendLoop,
                                appendLoopStartUtc = execution.EmergencyMessage.AppendLoopStartUTC,
                                appendLoopEndUtc = execution.EmergencyMessage.AppendLoopEndUTC,
                                overrideLoop = execution.EmergencyMessage.OverrideLoop,
                                overrideLoopStartUtc = execution.EmergencyMessage.OverrideLoopStartUTC,
                                overrideLoopEndUtc = execution.EmergencyMessage.OverrideLoopEndUTC,
                                saturation = execution.EmergencyMessage.Saturation,
                                spotLength = execution.EmergencyMessage.SpotLength,
                            },
                            takeOverMessage = execution.TakeOverMessage == null ? null : new
                            {
                                takeOverMessageId = execution.TakeOverMessage.TakeOverMessageID,
                                isOverrideLoop = execution.TakeOverMessage.IsOverrideLoop,
                                startUtc = execution.TakeOverMessage.StartUTC,
                                endUtc = execution.TakeOverMessage.EndUTC,
                            },
                            design = execution.Design == null ? null : new
                            {
                                contentTypeId = execution.Design.ContentTypeID,
                                contentType = ContentType.ToString(execution.Design.ContentTypeID),
                                designId = execution.Design.DesignID,
                                bundleId = TranslateBundleID(execution.Design.BundleID),
                                bundleOrder = execution.Design.BundleOrder,
                                urn = execution.Design.URN,
                                durationMs = execution.Design.DurationMs,
                                minimumDurationMs = execution.Design.MinimumDurationMs,
                                playToEnd = execution.Design.PlayToEnd,
                                width = execution.Design.Width,
                                height = execution.Design.Height,
                                saturation = execution.Design.Saturation,
                                triggeredByBundleId = execution.Design.TriggeredByBundleID,
                                enableExternalAdditionalFiles = execution.Design.EnableExternalAdditionalFiles,
                                playExternalFileAsDesign = execution.Design.PlayExternalFileAsDesign,
                                externalAdditionalFilesFolderName = execution.Design.ExternalAdditionalFilesFolderName,
                                validFromUtc = execution.Design.ValidFromUtc,
                                validUntilUtc = execution.Design.ValidUntilUtc,
                                designGroup = execution.Design.DesignGroup,
                                isPriority = execution.Design.IsPriority,
                                isProgrammaticDesign = execution.Design.IsProgrammaticDesign,
                                attributes = execution.Design.Attributes,
                                dynamicContent = execution.Design.DynamicContent?.Select(dc => new
                                {
                                    dynamicContentId = dc.DynamicContentID,
                                    dynamicContentTypeId = dc.DynamicContentTypeID,
                                    properties = dc.Properties,
                                })
                            },
                            programmaticAd = execution.ProgrammaticAd == null ? null : new
                            {
                                adProviderName = execution.ProgrammaticAd.AdProviderName,
                                id = execution.ProgrammaticAd.Id,
                                mediaFiles = execution.ProgrammaticAd.MediaFiles?.Select(mf => new
                                {
                                    url = mf.Url,
                                    fileUrn = mf.FileUrn,
                                    mimeType = mf.MimeType,
                                }),
                                impressionUrls = execution.ProgrammaticAd.ImpressionUrls,
                            },
                        },
                    }).ToList(),
                }).ToList(),
            };
        }

        /// <summary>
        /// Reports the three special bundle IDs defined on LibraryService as Guid.Empty and returns
        /// every other bundle ID unchanged, so those bundles show an empty bundleId in the output.
        /// </summary>
        private static Guid TranslateBundleID(Guid bundleID)
        {
            if (bundleID == LibraryService.InterruptBundleID)
            {
                return Guid.Empty;
            }
            
            if (bundleID == LibraryService.FallbackBundleID)
            {
                return Guid.Empty;
            }
            
            if (bundleID == LibraryService.UnsynchronizedBundleID)
            {
                return Guid.Empty;
            }

            return bundleID;
        }
        #endregion
    }
}
