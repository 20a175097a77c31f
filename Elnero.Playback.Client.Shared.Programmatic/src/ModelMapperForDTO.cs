using System;
using System.Linq;
using TorroRen.Common;

using EntityAd = Elnero.Playback.Client.Shared.Programmatic.Models.Ad;
using EntityMediaFile = Elnero.Playback.Client.Shared.Programmatic.Models.MediaFile;
using EntityCandidateCreative = Elnero.Playback.Client.Shared.Programmatic.Models.CandidateCreative;
using EntityTrackingEvent = Elnero.Playback.Client.Shared.Programmatic.Models.TrackingEvent;
using EntityTrackingEventType = Elnero.Playback.Client.Shared.Programmatic.Enumerations.TrackingEventType;
using EntityForwardAndStoreAttributes = Elnero.Playback.Client.Shared.Programmatic.Models.ForwardAndStoreAttributes;
using EntityPlaybackContext = Elnero.Playback.Client.Shared.Programmatic.Models.PlaybackContext;
using EntityZoneContext = Elnero.Playback.Client.Shared.Programmatic.Models.ZoneContext;

namespace Elnero.Playback.Client.Shared.Programmatic
{
    /// <summary>
    /// Provides static methods to map <see cref="TorroRen.Common"/> DTOs to programmatic entities.
    /// </summary>
    public static class ModelMapperForDTO
    {
        /// <summary>
        /// Converts an <see cref="EntityAd"/> to a <see cref="AdDTO"/>.
        /// </summary>
        /// <param name="ad">Entity</param>
        /// <returns>Data transfer object</returns>
        public static AdDTO ConvertFrom(EntityAd ad)
        {
            return new AdDTO
            {
                Id = ad.Id,
                MediaFiles = ad.MediaFiles.Select(ConvertFrom).ToList(),
                AdProviderName = ad.AdProviderName,
                ImpressionUrls = ad.ImpressionUrls,
                TrackingEvents = ad.TrackingEvents.Select(te => new TrackingEventDTO { Type = ConvertFrom(te.Type), Url = te.Url }).ToList(),
                ForwardAndStore = ConvertFrom(ad.ForwardAndStore),
                SelectedMediaFile = ad.SelectedMediaFile == null ? null : ConvertFrom(ad.SelectedMediaFile)
            };
        }

        /// <summary>
        /// Converts a <see cref="AdDTO"/> to a <see cref="EntityAd"/>.
        /// </summary>
        /// <param name="ad">Data transfer object</param>
        /// <returns>Entity</returns>
        public static EntityAd ConvertFrom(AdDTO ad)
        {
            return new EntityAd
            {
                Id = ad.Id,
                MediaFiles = ad.MediaFiles.Select(ConvertFrom).ToList(),
                AdProviderName = ad.AdProviderName,
                ImpressionUrls = ad.ImpressionUrls,
                TrackingEvents = ad.TrackingEvents.Select(te => new EntityTrackingEvent { Type = ConvertFrom(te.Type), Url = te.Url }).ToList(),
                ForwardAndStore = ConvertFrom(ad.ForwardAndStore),
                SelectedMediaFile = ad.SelectedMediaFile == null ? null : ConvertFrom(ad.SelectedMediaFile)
            };
        }

        /// <summary>
        /// Converts an <see cref="MediaFile"/> to a <see cref="MediaFileDTO"/>.
        /// </summary>
        /// <param name="mediaFile">Entity</param>
        /// <returns>Data transfer object</returns>
        public static MediaFileDTO ConvertFrom(EntityMediaFile mediaFile)
        {
            return new MediaFileDTO
            {
                Url = mediaFile.Url,
                FileUrn = mediaFile.FileUrn,
                IsVpaid = mediaFile.IsVpaid,
                Width = mediaFile.Width,
                Height = mediaFile.Height,
                DurationMs = mediaFile.DurationMs,
                BitRate = mediaFile.BitRate,
                MaintainAspectRatio = mediaFile.MaintainAspectRatio,
                ApiFramework = mediaFile.ApiFramework,
                Scalable = mediaFile.Scalable,
                MimeType = mediaFile.MimeType,
                Codec = mediaFile.Codec
            };
        }

        /// <summary>
        /// Converts an <see cref="MediaFileDTO"/> to a <see cref="MediaFile"/>.
        /// </summary>
        /// <param name="mediaFile">Data transfer object</param>
        /// <returns>Entity</returns>
        public static EntityMediaFile ConvertFrom(MediaFileDTO mediaFile)
        {
            return new EntityMediaFile
            {
                Url = mediaFile.Url,
                FileUrn = mediaFile.FileUrn,
                IsVpaid = mediaFile.IsVpaid,
                Width = mediaFile.Width,
                Height = mediaFile.Height,
                DurationMs = mediaFile.DurationMs,
                BitRate = mediaFile.BitRate,
                MaintainAspectRatio = mediaFile.MaintainAspectRatio,
                ApiFramework = mediaFile.ApiFramework,
                Scalable = mediaFile.Scalable,
                MimeType = mediaFile.MimeType,
                Codec = mediaFile.Codec
            };
        }

        /// <summary>
        /// Converts an <see cref="CandidateCreative"/> to a <see cref="CandidateCreativeDTO"/>.
        /// </summary>
        /// <param name="creative">Entity</param>
        /// <returns>Data transfer object</returns>
        public static CandidateCreativeDTO ConvertFrom(EntityCandidateCreative creative)
        {
            return new CandidateCreativeDTO
            {
                MediaUrl = creative.MediaUrl,
                ForwardAndStore = ConvertFrom(creative.ForwardAndStore)
            };
        }

        /// <summary>
        /// Converts an <see cref="CandidateCreativeDTO"/> to a <see cref="CandidateCreative"/>.
        /// </summary>
        /// <param name="creative">Data transfer object</param>
        /// <returns>Entity</returns>
        public static EntityCandidateCreative ConvertFrom(CandidateCreativeDTO creative)
        {
            return new EntityCandidateCreative
            {
                MediaUrl = creative.MediaUrl,
                ForwardAndStore = ConvertFrom(creative.ForwardAndStore)
            };
        }

        /// <summary>
        /// Converts an <see cref="ForwardAndStoreAttributesDTO"/> to a <see cref="ForwardAndStoreAttributes"/>.
        /// </summary>
        /// <param name="forwardAndStore">Data transfer object</param>
        /// <returns>Entity</returns>
        public static EntityForwardAndStoreAttributes ConvertFrom(ForwardAndStoreAttributesDTO forwardAndStore)
        {
            if (forwardAndStore == null) { return null; }

            return new EntityForwardAndStoreAttributes
            {
                FtpServerUrl = forwardAndStore.FtpServerUrl,
                FtpUsername = forwardAndStore.FtpUsername,
                FtpPassword = forwardAndStore.FtpPassword,
                FtpFolder = forwardAndStore.FtpFolder,
                LocalFolder = forwardAndStore.LocalFolder
            };
        }

        /// <summary>
        /// Converts an <see cref="ForwardAndStoreAttributes"/> to a <see cref="ForwardAndStoreAttributesDTO"/>.
        /// </summary>
        /// <param name="forwardAndStore">Entity</param>
        /// <returns>Data transfer object</returns>
        public static ForwardAndStoreAttributesDTO ConvertFrom(EntityForwardAndStoreAttributes forwardAndStore)
        {
            if (forwardAndStore == null) { return null; }

            return new ForwardAndStoreAttributesDTO
            {
                FtpServerUrl = forwardAndStore.FtpServerUrl,
                FtpUsername = forwardAndStore.FtpUsername,
                FtpPassword = forwardAndStore.FtpPassword,
                FtpFolder = forwardAndStore.FtpFolder,
                LocalFolder = forwardAndStore.LocalFolder
            };
        }

        /// <summary>
        /// Converts an <see cref="PlaybackContextDTO"/> to a <see cref="PlaybackContext"/>.
        /// </summary>
        /// <param name="context">Data transfer object</param>
        /// <returns>Entity</returns>
        public static EntityPlaybackContext ConvertFrom(PlaybackContextDTO context)
        {
            return new EntityPlaybackContext
            {
                Zone = ConvertFrom(context.Zone),
                DisplayDateTime = context.DisplayDateTime,
                SpotMaxDuration = context.SpotMaxDuration
            };
        }

        /// <summary>
        /// Converts an <see cref="PlaybackContext"/> to a <see cref="PlaybackContextDTO"/>.
        /// </summary>
        /// <param name="context">Entity</param>
        /// <returns>Data transfer object</returns>
        public static PlaybackContextDTO ConvertFrom(EntityPlaybackContext context)
        {
            return new PlaybackContextDTO
            {
                Zone = ConvertFrom(context.Zone),
                DisplayDateTime = context.DisplayDateTime,
                SpotMaxDuration = context.SpotMaxDuration
            };
        }

        /// <summary>
        /// Converts an <see cref="ZoneContextDTO"/> to a <see cref="ZoneContext"/>.
        /// </summary>
        /// <param name="context">Data transfer object</param>
        /// <returns>Entity</returns>
        public static EntityZoneContext ConvertFrom(ZoneContextDTO context)
        {
            return new EntityZoneContext
            {
                ZoneID = context.ZoneID,
                Width = context.Width,
                Height = context.Height,
                Latitude = context.Latitude,
                Longitude = context.Longitude,
                SlaveZoneIDs = context.SlaveZoneIDs
            };
        }

        /// <summary>
        /// Converts an <see cref="ZoneContext"/> to a <see cref="ZoneContextDTO"/>.
        /// </summary>
        /// <param name="context">Entity</param>
        /// <returns>Data transfer object</returns>
        public static ZoneContextDTO ConvertFrom(EntityZoneContext context)
        {
            return new ZoneContextDTO
            {
                ZoneID = context.ZoneID,
                Width = context.Width,
                Height = context.Height,
                Latitude = context.Latitude,
                Longitude = context.Longitude,
                SlaveZoneIDs = context.SlaveZoneIDs
            };
        }

        /// <summary>
        /// Converts an <see cref="TrackingEventTypeDTO"/> to a <see cref="TrackingEventType"/>.
        /// </summary>
        /// <param name="trackingEventType">Data transfer object</param>
        /// <returns>Enumeration</returns>
        public static EntityTrackingEventType ConvertFrom(TrackingEventTypeDTO trackingEventType)
        {
            switch (trackingEventType)
            {
                case TrackingEventTypeDTO.Start: return EntityTrackingEventType.Start;
                case TrackingEventTypeDTO.Complete: return EntityTrackingEventType.Complete;
                case TrackingEventTypeDTO.CreativeView: return EntityTrackingEventType.CreativeView;
                case TrackingEventTypeDTO.FirstQuartile: return EntityTrackingEventType.FirstQuartile;
                case TrackingEventTypeDTO.Midpoint: return EntityTrackingEventType.Midpoint;
                case TrackingEventTypeDTO.ThirdQuartile: return EntityTrackingEventType.ThirdQuartile;
                default: return EntityTrackingEventType.Unknown;
            }
        }

        /// <summary>
        /// Converts an <see cref="TrackingEventType"/> to a <see cref="TrackingEventTypeDTO"/>.
        /// </summary>
        /// <param name="trackingEventType">Enumeration</param>
        /// <returns>Data transfer object</returns>
        public static TrackingEventTypeDTO ConvertFrom(EntityTrackingEventType trackingEventType)
        {
            switch (trackingEventType)
            {
                case EntityTrackingEventType.Start: return TrackingEventTypeDTO.Start;
                case EntityTrackingEventType.Complete: return TrackingEventTypeDTO.Complete;
                case EntityTrackingEventType.CreativeView: return TrackingEventTypeDTO.CreativeView;
                case EntityTrackingEventType.FirstQuartile: return TrackingEventTypeDTO.FirstQuartile;
                case EntityTrackingEventType.Midpoint: return TrackingEventTypeDTO.Midpoint;
                case EntityTrackingEventType.ThirdQuartile: return TrackingEventTypeDTO.ThirdQuartile;
                default: return TrackingEventTypeDTO.Unknown;
            }
        }
    }
}
